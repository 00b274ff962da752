namespace Fast.Models.Enums;

/// <summary>
/// Pipeline tariff charge type; the values are the ids of the tariff_type table (PipelineTariffType).
/// AnnualChargeAdjustment (4) is a flat rate read from the tariff row; the others are read from the
/// zone-to-zone seasonal tariff data.
/// </summary>
public enum TariffType
{
    CommodityCharge = 1,
    FuelLoss = 2,
    GatheringCharge = 3,
    AnnualChargeAdjustment = 4,
    HurricaneCharge = 5,
    OtherCharge = 6,
    ElectricPower = 7
}
