namespace Fast.Database.Models;

/// <summary>
/// market_index_alias.index_alias_type_id. Cmeoptsprdt marks an alias that is a CME product
/// symbol (the Sym of the settlement files), which the CME download maps to its index.
/// </summary>
public enum MarketIndexAliasTypeId
{
    Cmeoptsprdt = 1
}
