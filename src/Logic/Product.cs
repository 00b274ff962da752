namespace Fast.Logic;

/// <summary>
/// A single product, valued on its own; the values are product ids (NaturalGas 1, CrudeOil 3).
/// It is in Fast.Logic, not Fast.Models.Enums, so that it does not clash with the Product entity
/// in files that import both Fast.Models.Enums and Fast.Database.Models.
/// </summary>
public enum Product
{
    NaturalGas = 1,
    CrudeOil = 3,
    Condensate = 4,
    Retrograde = 5
}
