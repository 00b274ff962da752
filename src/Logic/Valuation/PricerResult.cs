/*
 * Plain data holders for a pricing result: a nullable overall price with flags, a set of hybrid
 * price parts, and two detail groups, each holding a list of per-index price entries. The nested
 * objects and the list are created on construction, so a fresh result can be filled in without
 * null checks.
 */
namespace Fast.Logic.Valuation
{
    public class PricerResult
    {
        public double? Price { get; set; }
        public bool IsPosted { get; set; }

        public bool IsMonthly { get; set; }

        /// <summary>
        /// Created with the result, so callers can set its parts directly unless the object is
        /// replaced.
        /// </summary>
        public HybridPriceParts PriceParts { get; set; } = new();

        public PriceDetails FirstIndexDetail { get; set; } = new();

        public PriceDetails SecondIndexDetail { get; set; } = new();

    }

    public class HybridPriceParts
    {
        public double? PriceCm { get; set; }
        public double? PricePm { get; set; }
        public double? Price2m { get; set; }
        public double? Price3m { get; set; }
        public double? PriceAg1 { get; set; }
        public double? PriceAg2 { get; set; }
        public int? BD1 { get; set; }
        public int? BD2 { get; set; }
        public int? BDT { get; set; }
    }


    public class PriceDetails
    {
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<PriceDetail> Items { get; set; } = new();

        public string HybridDefinition { get; set; } = "";
    }

    public class PriceDetail
    {

        /// <summary>
        /// Nullable, unlike IndexId, so an entry can exist without a mapped index.
        /// </summary>
        public int? MappedIndexId { get; set; }

        public bool IsPosted { get; set; }
        public int IndexId { get; set; }

        public DateOnly PriceDate { get; set; }

        public double? PriceOriginal { get; set; }

        public double? PriceConverted { get; set; }
        public double? PriceCm { get; set; }

        public double? PricePm { get; set; }

        public double? Price2m { get; set; }

        public double? Price3m { get; set; }

        public double? PriceAg { get; set; }
    }
}
