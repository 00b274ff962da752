namespace Fast.Models.Enums;

/// <summary>
/// Product categories; the values are the product_category ids that Product.CategoryId holds.
/// Category 3 (hybrid) has no member: the lookups compare with the number. All is no id.
/// </summary>
public enum ProductCategory
{
    All = 0,
    NaturalGasAndLng = 1,
    CrudeOil = 2
}
