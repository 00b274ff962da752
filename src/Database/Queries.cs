namespace Fast.Database.Models;

/// <summary>
/// SQL read through FromSql. Values go in as parameters, and each query stays composable: EF Core
/// wraps it as a subquery and adds the caller's filters.
/// </summary>
public static class Queries
{
    public static class Valuation
    {
        /// <summary>
        /// The crude path rows (functions of 200_paths_crude.sql), in the columns of the keyless
        /// PathValuationResultsCrude set.
        /// </summary>
        public static class Paths
        {
            /// <summary>Supply nominated straight to a market: no transfer deal on either side.</summary>
            public static FormattableString paths_FnGetPackagedCombinedNoms(Fast.Logic.Product product) =>
                $"select * from paths_fn_get_packaged_combined_noms({(int)product})";

            /// <summary>The market-end legs of transfer chains: a transfer received, a market delivered.</summary>
            public static FormattableString paths_FnGetPackagedCombinedDeliveryTransfers(Fast.Logic.Product product) =>
                $"select * from paths_fn_get_packaged_combined_delivery_transfers({(int)product})";

            /// <summary>Every other transfer leg: the delivery side is a transfer deal.</summary>
            public static FormattableString paths_FnGetPackagedCombinedTransfers(Fast.Logic.Product product) =>
                $"select * from paths_fn_get_packaged_combined_transfers({(int)product})";
        }
    }
}
