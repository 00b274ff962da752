using Fast.Logic;
using Fast.Logic.RateControl;
using Fast.Logic.Valuation;
using Fast.Models.Enums;
using Microsoft.EntityFrameworkCore;

namespace Fast.Tests;

/// <summary>
/// Gas path valuation on 2025-06-10 and 06-11 (as of 06-12). Pipeline GULF, zones 1 (meter M1) and
/// 2 (M2, M3, M4); rate schedule 1: commodity Z1→Z2 0.10 Apr–Oct and 0.20 Nov–Mar, Z2→Z2 0.03,
/// ACA 0.0015 flat (0.0012 before 2025), fuel Z1→Z2 2% and Z2→Z2 1%; in June a commodity discount
/// of 0.05 from meter M3; in August a fuel discount of 1.5% from zone 1 to meter M2. Contracts: K1,
/// CR1 (capacity release, 3.00 a month) and CR2 (capacity release, 0.25 a day).
/// Path A: GAS10 (buy 3.00 + 0.10) nominated M1→M2 on K1 straight to GAS20 (sell daily index +
/// 0.05). Path B: GAS30 (buy 2.90 + 0.10) → TFR1 (M1→M3, K1) → TFR2 (M3→M4, CR1) → GAS40 (M4→M2,
/// K1; sell daily index + 0.05), 10000 delivered. Actuals on 06-10 only.
/// </summary>
[Collection("Database")]
public class PathValuationTests
{
    private static readonly DateOnly Day1 = new(2025, 6, 10), Day2 = new(2025, 6, 11);

    private readonly DatabaseFixture fixture;

    public PathValuationTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        fixture.Reset();
        using var db = fixture.Db();
        db.Database.ExecuteSqlRaw(Seed);
    }

    private const string Seed = """
        insert into currency_type (id, symbol) values (1, 'USD');
        insert into unit_of_measure (id, symbol) values (1, 'MMBtu');
        insert into unit_price_combination (id, currency_type_id, unit_of_measure_id) values (1, 1, 1);
        insert into product_category (id, name) values (1, 'Natural Gas');
        insert into product (id, name, category_id, unit_price_id) values (1, 'Natural Gas', 1, 1);
        insert into product_expiration (id, product_id, contract_month, benchmark_id, expiration_date) values (1, 1, '2025-06-01', 1, '2025-05-28'), (2, 1, '2025-07-01', 1, '2025-06-26');
        insert into market_index (id, name, index_type_id, is_future_default, product_id, unit_price_id) values (10, 'HSC Daily', 0, false, 1, 1);
        insert into market_price (index_id, market_type_id, price_date, contract_month, price, data_inputer_id, data_input_time) values
            (10, 2, '2025-06-10', '2025-06-01', 3.40, 48, now()), (10, 2, '2025-06-11', '2025-06-01', 3.50, 48, now());
        insert into volume_type (id, name) values (1, 'As Entered');
        insert into counterparty (id, name, short_name) values (1, 'Our Gas Co', 'OUR'), (2, 'Producer Inc', 'PROD'), (3, 'City Utility', 'UTIL');
        insert into b2fgroup (id, name) values (1, 'Supply'), (2, 'Market'), (3, 'Transfer');
        insert into pipeline (id, name, pipe_short) values (1, 'Gulf Pipeline', 'GULF');
        insert into zone (id, name, pipeline_id) values (1, 'Z1', 1), (2, 'Z2', 1);
        insert into meter (id, name, short_name) values (1, 'Meter 1', 'M1'), (2, 'Meter 2', 'M2'), (3, 'Meter 3', 'M3'), (4, 'Meter 4', 'M4');
        insert into meter_product (id, meter_id, product_id, effective_date, source_zone_id) values
            (1, 1, 1, '2025-01-01', 1), (2, 2, 1, '2025-01-01', 2), (3, 3, 1, '2025-01-01', 2), (4, 4, 1, '2025-01-01', 2);
        insert into rate_schedule (id, name, pipeline_id) values (1, 'FT', 1);
        insert into tariff_type (id, name) values (1, 'Commodity'), (2, 'Fuel'), (4, 'ACA');
        insert into pipeline_contract (id, name, product_id, rate_schedule_id, start_date, end_date, is_capacity_release, demand_charge, rate_unit_time_option) values
            (1, 'K1', 1, 1, '2024-01-01', null, false, null, null), (2, 'CR1', 1, 1, '2025-01-01', '2025-12-31', true, 3.00, null),
            (3, 'CR2', 1, 1, '2025-01-01', null, true, 0.25, 1);
        insert into pipeline_tariff (id, rate_schedule_id, tariff_type_id, effective_date, tariff_rate) values
            (1, 1, 1, '2025-01-01', null), (2, 1, 2, '2025-01-01', null), (3, 1, 4, '2025-01-01', 0.0015), (4, 1, 4, '2024-01-01', 0.0012);
        insert into pipeline_tariff_data (id, tariff_id, season_start_month, season_start_day, season_end_month, season_end_day, zone_from_id, zone_to_id, rate) values
            (1, 1, 4, 1, 10, 31, 1, 2, 0.10), (2, 1, 11, 1, 12, 31, 1, 2, 0.20), (3, 1, 1, 1, 3, 31, 1, 2, 0.20), (4, 1, 1, 1, 12, 31, 2, 2, 0.03),
            (5, 2, 1, 1, 12, 31, 1, 2, 0.02), (6, 2, 1, 1, 12, 31, 2, 2, 0.01);
        insert into pipeline_rate_discounted (id, rate_schedule_id, tariff_type_id, effective_date, end_date, rate,
            are_all_from_zones_selected, are_all_from_meters_selected, are_all_to_zones_selected, are_all_to_meters_selected) values
            (1, 1, 1, '2025-06-01', '2025-06-30', 0.05, false, false, true, true), (2, 1, 2, '2025-08-01', '2025-08-31', 0.015, false, true, false, false);
        insert into pipeline_rate_discounted_from_to (id, discounted_rate_id, is_from, zone_id, meter_id) values
            (1, 1, true, null, 3), (2, 2, true, 1, null), (3, 2, false, null, 2);
        insert into meter_ptr (id, meter_id, effective_date, data_date, ptr) values (1, 4, '2025-01-01', '2025-01-01', 0.01), (2, 4, '2025-06-01', '2025-05-20', 0.015);
        insert into meter_ptr_excluded (id, meter_ptr_id, counterparty_id) values (1, 2, 3);
        insert into contract (id, contract_num, their_contract_num) values (1, 'C-100', 'U-9');
        insert into deal (id, ticket_num, transaction_type_id, trading_date, start_date, end_date, buy_button, product_id, counterparty_id, internal_entity_id,
            broker_id, b2fgroup_id, price_index_id, fixed_price_button, fixed_price, unit_fixed_price_id, volume, volume_type_id, premium_or_discount,
            unit_prem_disc_price_id, market_posting_index_id, netting_contract_number) values
            (1, 'GAS10', 1, '2025-05-20', '2025-06-01', '2025-06-30', 1, 1, 2, 1, 0, 1, null, 1, 3.00, 1, 10200, 1, 0.10, 1, 10, null),
            (2, 'GAS20', 1, '2025-05-20', '2025-06-01', '2025-06-30', -1, 1, 3, 1, 0, 2, 10, 0, null, null, 10000, 1, 0.05, 1, 10, 'C-100'),
            (3, 'GAS30', 1, '2025-05-20', '2025-06-01', '2025-06-30', 1, 1, 2, 1, 0, 1, null, 1, 2.90, 1, 10411, 1, 0.10, 1, 10, null),
            (4, 'GAS40', 1, '2025-05-20', '2025-06-01', '2025-06-30', -1, 1, 3, 1, 0, 2, 10, 0, null, null, 10000, 1, 0.05, 1, 10, null),
            (5, 'TFR1', null, null, '2025-06-01', '2025-06-30', null, 1, 1, 1, 0, 3, null, null, null, null, null, null, null, null, null, null),
            (6, 'TFR2', null, null, '2025-06-01', '2025-06-30', null, 1, 1, 1, 0, 3, null, null, null, null, null, null, null, null, null, null);
        insert into gas_supply (id, date, deal_id, transfer_deal_id, meter_id, pipeline_contract_id, ptr) values
            (1, '2025-06-10', 1, null, 1, 1, null), (2, '2025-06-11', 1, null, 1, 1, null), (3, '2025-06-10', 3, null, 1, 1, 0.005), (4, '2025-06-11', 3, null, 1, 1, 0.005),
            (5, '2025-06-10', null, 5, 3, 2, null), (6, '2025-06-11', null, 5, 3, 2, null), (7, '2025-06-10', null, 6, 4, 1, null), (8, '2025-06-11', null, 6, 4, 1, null);
        insert into gas_nomination (id, day, supply_nom_id, market_nom_id, receipt_deal_id, receipt_transfer_deal_id, receipt_pipe_id, receipt_meter_id, receipt_pipe_contract_id,
            receipt_nom_vol, delivery_deal_id, delivery_transfer_deal_id, delivery_pipe_id, delivery_meter_id, delivery_nom_vol)
        select row_number() over (), d::date, s + (d = '2025-06-11')::int, m + (d = '2025-06-11')::int, rd, rt, 1, rm, k, rv, dd, dt, 1, dm, dv
        from (values ('2025-06-10'), ('2025-06-11')) days(d), (values
            (1, 101, 1, null, 1, 1, 10200, 2, null, 2, 10000), (3, 111, 3, null, 1, 1, 10411, 5, 5, 3, 10203),
            (5, 121, 5, 5, 3, 2, 10203, 6, 6, 4, 10101), (7, 201, 6, 6, 4, 1, 10101, 4, null, 2, 10000)
        ) n(s, m, rd, rt, rm, k, rv, dd, dt, dm, dv);
        insert into gas_actual (id, actual_type_id, supply_nom_id, market_nom_id, last_transfer_id, volume, price, adder, transport_rate, is_linked, saved_by, save_date) values
            (1, 1, 1, 101, null, 10150, null, null, null, false, 48, '2025-06-11'), (2, -1, 1, 101, null, 9950, null, null, null, false, 48, '2025-06-11'),
            (3, 1, 3, 201, 6, 9000, null, null, null, false, 48, '2025-06-11'), (4, 1, 3, 201, 6, 10350, null, 0.12, null, false, 48, '2025-06-12'),
            (5, -1, 3, 201, 6, 9900, null, null, null, false, 48, '2025-06-12');
        """;

    private static ValParams Params() => new()
    {
        AsOfDate = new(2025, 6, 12),
        PositionDateRanges = [new DateRange(DateStyle.Unknown, Day1, Day2)],
        CurrencyId = 1,
    };

    [Fact]
    public async Task GetValuationValues_ValuesDirectAndTransferPathsPerDay()
    {
        var rows = await new PathValuaterGas().GetValuationValues(Params());

        // One row a day per path; the transfer legs are not paths of their own.
        Assert.Equal(["GAS10>GAS20 06-10", "GAS10>GAS20 06-11", "GAS30>GAS40 06-10", "GAS30>GAS40 06-11"],
            rows.Select(x => $"{x.ReceiptDeal}>{x.DeliveryDeal} {x.Day:MM-dd}").Order());
        // Path A on 06-10 with actuals 10150 / 9950: 3.00 + 0.10 with no transport (a single leg
        // has no transport legs), 3.40 + 0.05 on the delivery side, the contract of GAS20.
        var a = rows.Single(x => x.ReceiptDeal == "GAS10" && x.Day == Day1);
        Assert.Equal((10200m, 10150m, 3.00m, 0.10m, 0m, 3.10m, 31465m), (a.ReceiptNomVol, a.ReceiptVol, a.ReceiptContractPrice, a.ReceiptPriceAdj, a.ReceiptTransportTotal, a.ReceiptInvoicePrice, a.ReceiptInvoiceAmount));
        Assert.Equal((9950m, 3.40m, 0.05m, 3.45m, 34327.5m, "C-100", "U-9"), (a.DeliveryVol, a.DeliveryContractPrice, a.DeliveryPriceAdj, a.DeliveryInvoicePrice, a.DeliveryInvoiceAmount, a.DeliveryInternalContractNum, a.DeliveryCounterpartyContractNum));
        var a2 = rows.Single(x => x.ReceiptDeal == "GAS10" && x.Day == Day2);
        Assert.Equal((10200m, 31620m, 10000m, 35500m), (a2.ReceiptVol, a2.ReceiptInvoiceAmount, a2.DeliveryVol, a2.DeliveryInvoiceAmount));

        // Path B: walked back from the market leg, fuel grossed up leg by leg from 10000 delivered:
        // M4→M2 K1 0.03 + 0.0015, 1%: 10000 / 0.99 = 10101, fuel 101;
        // M3→M4 CR1 discount 0.05 + 0.0015 + demand 3.00 / 30, 1%: 10101 / 0.99 = 10203, fuel 102;
        // M1→M3 K1 0.10 + 0.0015, 2%: 10203 / 0.98 = 10411, fuel 208.
        var b = rows.Single(x => x.ReceiptDeal == "GAS30" && x.Day == Day1);
        Assert.Equal((3, 201, 6, true), (b.SupplyNomId, b.MarketNomId, b.LastTransferDealId, b.HasTransfers));
        Assert.Equal(("M1", "K1", 10203m, 0.1015m, 1035.6045m, 0.02m, 208m), (b.Leg1Meter, b.Leg1PipeContract, b.Leg1Vol, b.Leg1PipeRate, b.Leg1PipeAmount, b.Leg1FuelRate, b.Leg1FuelAmount));
        Assert.Equal(("M3", "CR1", 10101m, 0.1515m, 1530.3015m, 0.01m, 102m), (b.Leg2Meter, b.Leg2PipeContract, b.Leg2Vol, b.Leg2PipeRate, b.Leg2PipeAmount, b.Leg2FuelRate, b.Leg2FuelAmount));
        Assert.Equal(("M4", "K1", 10000m, 0.0315m, 315m, 0.01m, 101m), (b.Leg3Meter, b.Leg3PipeContract, b.Leg3Vol, b.Leg3PipeRate, b.Leg3PipeAmount, b.Leg3FuelRate, b.Leg3FuelAmount));
        // The newest actual (10350, adder 0.12) wins over the older one; transport per unit of the
        // 10411 nominated: pipe 2880.906 / 10411 plus fuel 411 / 10411 of 2.90 + 0.12.
        Assert.Equal((10411m, 10350m, 2.90m, 0.12m, true), (b.ReceiptNomVol, b.ReceiptVol, b.ReceiptContractPrice, b.ReceiptPriceAdj, b.IsReceiptPriceAdjOverridden));
        var transport = 2880.906m / 10411 + 411m / 10411 * 3.02m;
        Assert.Equal(0.395939m, Math.Round(b.ReceiptTransportTotal, 6));
        Assert.Equal(Math.Round((3.02m - transport) * 10350, 4), Math.Round(b.ReceiptInvoiceAmount, 4));
        Assert.Equal((9900m, 3.45m, 34155m), (b.DeliveryVol, b.DeliveryInvoicePrice, b.DeliveryInvoiceAmount));
        var b2 = rows.Single(x => x.ReceiptDeal == "GAS30" && x.Day == Day2);
        Assert.Equal((10411m, 0.10m, 0.395150m), (b2.ReceiptVol, b2.ReceiptPriceAdj, Math.Round(b2.ReceiptTransportTotal, 6)));
        Assert.Contains("Leg2 -- Vol: 10,101.000000 -- M3 -- Contract: CR1", PathValuaterCommon.GetTransportCalcText(b2));
    }

    [Fact]
    public async Task RateCalculator_GivesTariffDiscountAndPtr()
    {
        var rates = await RateCalculator.GetInstanceAsync(Product.NaturalGas);

        // Commodity 0.10 Z1→Z2 in summer plus ACA 0.0015; M3 has the June discount 0.05.
        Assert.Equal(0.1015, rates.GetTransRate(1, Day1, 1, 3, false, false), 9);
        Assert.Equal((0.02, (double?)null), (rates.GetFuelPercent(1, Day1, 1, 3), rates.GetFuelPercent(1, Day1, 3, 3)));
        Assert.Equal((0.05, 0.03, 0.0015), (rates.GetRate(2, Day1, 3, 4, TariffType.CommodityCharge), rates.GetRate(2, Day1, 4, 2, TariffType.CommodityCharge), rates.GetRate(2, Day1, 3, 4, TariffType.AnnualChargeAdjustment)));
        // A supply's own PTR first, else the meter's newest in force, unless its counterparty is
        // excluded; nothing moves when inlet and outlet are the same meter.
        Assert.Equal(0.005, rates.GetPtrPercent(Day1, 1, 3, 2, 3, null, 1));
        Assert.Equal((0.015, 0.01, (double?)null), (rates.GetPtrPercent(Day1, 4, 2, 2, null, null, null), rates.GetPtrPercent(new(2025, 5, 10), 4, 2, 2, null, null, null), rates.GetPtrPercent(Day1, 4, 2, 3, null, null, null)));
        Assert.Equal((0d, (double?)null), (rates.GetPtrPercent(Day1, 4, 4, 2, null, null, null), rates.GetPtrPercent(Day1, 4, null, 2, null, null, null)));
    }

    [Fact]
    public async Task RateRules_SeasonDiscountWindowsAndDemandCharge()
    {
        using (var db = fixture.Db())
            db.Database.ExecuteSqlRaw("""
                insert into pipeline_tariff (id, rate_schedule_id, tariff_type_id, effective_date) values (5, 1, 1, '2026-01-01');
                insert into pipeline_tariff_data (id, tariff_id, season_start_month, season_start_day, season_end_month, season_end_day, zone_from_id, zone_to_id, rate) values
                    (7, 5, 4, 1, 10, 31, 1, 2, 0.11), (8, 5, 11, 1, 3, 31, 1, 2, 0.21);
                """);
        var rates = await RateCalculator.GetInstanceAsync(Product.NaturalGas);
        double? Commodity(int contract, DateOnly day, int from, int to) => rates.GetRate(contract, day, from, to, TariffType.CommodityCharge);

        // Summer runs Apr 1 to the end of October; the winter rows on either side of the year.
        Assert.Equal([0.20, 0.10, 0.10, 0.20, 0.20], new DateOnly[] { new(2025, 3, 31), new(2025, 4, 1), new(2025, 10, 31), new(2025, 11, 1), new(2025, 1, 15) }.Select(d => Commodity(1, d, 1, 2)));
        // From 2026 one winter row runs Nov 1 over the year end to the end of March.
        Assert.Equal([0.21, 0.21, 0.11, 0.11, 0.21, 0.21], new DateOnly[] { new(2026, 1, 15), new(2026, 3, 31), new(2026, 4, 1), new(2026, 10, 31), new(2026, 11, 1), new(2026, 12, 31) }.Select(d => Commodity(1, d, 1, 2)));
        // The tariff of the newest effective date on or before the day; nothing outside the contract.
        Assert.Equal(0.0012, rates.GetRate(1, new(2024, 6, 10), 1, 2, TariffType.AnnualChargeAdjustment));
        Assert.Null(Commodity(2, new(2026, 1, 10), 3, 4));
        // The meter discount only inside its window.
        Assert.Equal([0.03, 0.05, 0.05, 0.03], new DateOnly[] { new(2025, 5, 31), new(2025, 6, 1), new(2025, 6, 30), new(2025, 7, 1) }.Select(d => Commodity(2, d, 3, 4)));
        // The August fuel discount: from any meter of zone 1, to meter M2 only.
        var aug = new DateOnly(2025, 8, 10);
        Assert.Equal((0.015, 0.02, 0.01), (rates.GetFuelPercent(1, aug, 1, 2), rates.GetFuelPercent(1, aug, 1, 3), rates.GetFuelPercent(1, aug, 3, 2)));
        // Capacity release: a monthly demand charge spread over the month's days, a daily one as is.
        Assert.Equal(0.03 + 0.0015 + 3.00 / 31, rates.GetTransRate(2, new(2025, 7, 10), 4, 2, false, false), 9);
        Assert.Equal(0.03 + 0.0015 + 0.25, rates.GetTransRate(3, Day1, 4, 2, false, false), 9);
        await Assert.ThrowsAsync<NotImplementedException>(() => RateCalculator.GetInstanceAsync((Product)2));
    }

    [Fact]
    public async Task GetValuationValues_SavedTransportRateReplacesTheLegs()
    {
        using (var db = fixture.Db())
            db.Database.ExecuteSqlRaw("insert into gas_actual (id, actual_type_id, supply_nom_id, market_nom_id, last_transfer_id, transport_rate, is_linked, saved_by, save_date) values (6, 1, 4, 202, 6, 0.30, false, 48, '2025-06-12')");

        var b2 = (await new PathValuaterGas().GetValuationValues(Params())).Single(x => x.ReceiptDeal == "GAS30" && x.Day == Day2);

        Assert.Equal((true, 0.30m, 2.70m, 28109.7m), (b2.IsReceiptTransportOverridden, b2.ReceiptTransportTotal, b2.ReceiptInvoicePrice, b2.ReceiptInvoiceAmount));
        Assert.Equal((0m, null), (b2.Leg1PipeAmount, b2.Leg1Meter));
    }
}
