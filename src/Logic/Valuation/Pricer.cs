/*
 * Prices market indexes as of one date for positions that span the given date ranges. Load must be
 * awaited first: on parallel tasks it fills the forward curves, the daily and monthly posted
 * prices, the index metadata, the target unit id and the business-day counts that the lookups
 * read. The public Get methods check a result cache and then either price a plain index from those
 * dictionaries, converting it to the target unit, or send a hybrid index's equation through
 * GetHybridEquationPrice. That method asks a callback supplied by each Get method for every
 * bracketed index and evaluates the resulting text with Flee. Suffixed indexes run averaging SQL
 * per month instead, and the result is cached; a missing price is carried as missingValue
 * throughout.
 */
using Flee.PublicTypes;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;
using System.Linq;
using static Fast.Shared.ProgramShared;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using Fast.Logic.Valuation.Pairs;
using System.Threading.Tasks;
using Microsoft.VisualBasic;

namespace Fast.Logic.Valuation
{
        public partial class Pricer
        {
            /// <summary>
            /// Metadata for one index, built by LoadIndexes and kept in Indexes under the index id.
            /// IsMonthly comes from index type 1 and IsHybrid from type 2. Any other type is
            /// neither, and GetDailyOrMonthlyPrice prices it through the daily path.
            /// </summary>
            public class IndexItem
            {
                public bool IsMonthly { get; set; }
                /// <summary>
                /// The internal index that a published index maps to, or the index's own id when no
                /// mapping row exists. Comparing it with the dictionary key therefore tells whether
                /// the index is mapped.
                /// </summary>
                public int MappedIndexId { get; set; }
                public bool IsHybrid { get; set; }
                public string Name { get; set; } = "";
                /// <summary>
                /// Equation text with bracketed index tokens. GetHybridIndexPrice reads it only
                /// when IsHybrid is set, and an empty definition on a hybrid index makes pricing
                /// throw.
                /// </summary>
                public string HybridIndexDefinition { get; set; } = "";
                /// <summary>
                /// Product of the index. Suffix prices use it to find the product's contract
                /// expirations, and it is part of the suffix cache key.
                /// </summary>
                public int ProductId { get; set; }
            }

            /// <summary>
            /// Business-day counts for one contract month. GetHybridEquationPrice substitutes them
            /// for the [BD1], [BD2] and [BDT] tokens of a hybrid equation and copies them into
            /// PriceParts.
            /// </summary>
            private class BusinessDayNums
            {
                public int BD1 { get; set; }
                public int BD2 { get; set; }
                public int BDT { get; set; }
            }

            /// <summary>
            /// Row shape for the raw query in LoadExpirationBusinessDayCounts. The query's column
            /// aliases carry these property names so that SqlQuery can map the columns onto them.
            /// </summary>
            private class ExpirationBusinessDayCount
            {
                public int ProductID { get; set; }
                public DateOnly ContractMonth { get; set; }
                public int BD1 { get; set; }
                public int BD2 { get; set; }
                public int BDT { get; set; }
            }

            /// <summary>
            /// Row shape shared by the daily and monthly loaders. IndexId is nullable to match the
            /// price rows, and a null id becomes index 0 when the dictionaries are keyed.
            /// </summary>
            private class PriceItem
            {
                public int? IndexId;
                public DateOnly PriceDate;
                public DateOnly ContractMonth;
                public double Price;
            }

            /// <summary>
            /// Separator inside a bracket token between the index id and a suffix. "[12•CMAD]"
            /// parses as index 12 with suffix CMAD, and "[12]" has no suffix.
            /// </summary>
            private const string bulletSymbol = "•";

            /// <summary>
            /// Unit price combination of each index's quotes, keyed by index id. It is filled from
            /// the same rows as Indexes, so every id in Indexes has an entry. A null unit makes
            /// ConvertPrice return the price unchanged. Lookups use the indexer, so an id absent
            /// here throws KeyNotFoundException.
            /// </summary>
            private Dictionary<int, int?> indexPriceUnits = new Dictionary<int, int?>();

            /// <summary>
            /// Keyed by product id and contract month start and filled by
            /// LoadExpirationBusinessDayCounts. GetHybridEquationPrice reads the Product.CrudeOil
            /// entry for the month of the priced date.
            /// </summary>
            private Dictionary<IntegerDatePair, BusinessDayNums> ExpirationBusinessDayCounts = new Dictionary<IntegerDatePair, BusinessDayNums>();

            /// <summary>
            /// Cache for GetIndexWithSuffixPrice, with one entry per index, suffix, product, month
            /// start and conversion flag. The cached PriceDetail instance itself is returned, so
            /// any field a caller sets on it afterwards, such as IndexId or MappedIndexId, is
            /// stored in the cache too.
            /// </summary>
            private readonly Dictionary<IndexWithSuffixKey, PriceDetail> IndexWithSuffixPriceDetails = new Dictionary<IndexWithSuffixKey, PriceDetail>();

            /// <summary>
            /// Latest forward curve price per index and contract month start, paired with the date
            /// of the curve it came from. GetForwardCurvePrice looks it up by the first day of the
            /// requested month.
            /// </summary>
            public Dictionary<IndexDatePair, DoubleDatePair> ForwardPrices { get; set; } = new Dictionary<IndexDatePair, DoubleDatePair>();

            /// <summary>
            /// Posted daily prices keyed by index and exact price date. LoadDailyPrices keeps only
            /// the nearest contract month, so each index and date holds one price.
            /// </summary>
            public Dictionary<IndexDatePair, double> DailyPrices { get; set; } = new Dictionary<IndexDatePair, double>();

            /// <summary>
            /// Posted monthly prices keyed by index and price date. GetMonthlyPrice searches with
            /// the first day of the month, so its exact lookup finds only rows dated on the 1st.
            /// </summary>
            public Dictionary<IndexDatePair, double> MonthlyPrices { get; set; } = new Dictionary<IndexDatePair, double>();

            /// <summary>
            /// Maps a product id to the id of the index flagged as the futures default for that
            /// product. Two flagged indexes for one product make ToDictionary throw during Load.
            /// </summary>
            public Dictionary<int, int> FuturesDefaultIndexes { get; set; } = new Dictionary<int, int>();

            /// <summary>
            /// Cut-off for loading. No daily or forward price dated after it, and no monthly price
            /// published after it, is loaded, so later dates price as missing or from the curve.
            /// </summary>
            private readonly DateOnly asOfDate;

            /// <summary>
            /// Target unit price combination for converted prices. It is null when no combination
            /// matches the requested unit and currency, and ConvertPrice then leaves every price as
            /// stored.
            /// </summary>
            public int? UnitPriceId;

            /// <summary>
            /// Sentinel that marks a missing price; it is -99999 unless the caller passes another
            /// value. When it is null, missing prices are null instead. The SQL averages then
            /// return 0 for an empty window, because GetValueOrDefault is applied to the null
            /// sentinel.
            /// </summary>
            private readonly double? missingValue;

            /// <summary>
            /// When set, each result collects a PriceDetail for each of its indexes, and every
            /// token of a hybrid equation is priced even after one turns out missing. When clear,
            /// pricing stops at the first missing token.
            /// </summary>
            private readonly bool includeIndexDetails;

            /// <summary>
            /// ConvertPrice calls it to move prices between unit price combinations. Load replaces
            /// it with a fresh instance on its own task.
            /// </summary>
            public UnitConverter UnitConverter = new UnitConverter();

            /// <summary>
            /// Daily prices regrouped per index for GetMostRecentDailyPrice. Its factory,
            /// GetDailyPricesByIndex, reads DailyPrices, so the first Value read has to come after
            /// LoadDailyPrices has assigned that dictionary.
            /// </summary>
            private readonly MyLazy<Dictionary<int, Dictionary<DateOnly, double>>> dailyPricesByIndex;

            /// <summary>
            /// Monthly counterpart, read by GetMostRecentMonthlyPrice. Its factory reads
            /// MonthlyPrices, so the same ordering after Load applies.
            /// </summary>
            private readonly MyLazy<Dictionary<int, Dictionary<DateOnly, double>>> monthlyPricesByIndex;


            /// <summary>
            /// Results of the single-index Get methods, keyed by index, date and price type. Writes
            /// use TryAdd: when two threads price the same key, the first stored result stays, and
            /// the other result goes only to its own caller.
            /// </summary>
            public ConcurrentDictionary<ValPriceKey, PricerResult> PriceResults { get; set; }
                = new ConcurrentDictionary<ValPriceKey, PricerResult>();

            /// <summary>
            /// Hybrid equation results keyed by the equation text as passed in, before any token is
            /// replaced, together with the date and the price type.
            /// </summary>
            private ConcurrentDictionary<ValPriceEquationKey, PricerResult> PriceEquationResults { get; set; }
                = new ConcurrentDictionary<ValPriceEquationKey, PricerResult>();

            /// <summary>
            /// Flee context shared by all equations. System.Math is imported so equations can call
            /// its members, such as Max or Abs, without a type prefix.
            /// </summary>
            private readonly ExpressionContext expressionContext;

            /// <summary>
            /// Index metadata from LoadIndexes. GetForwardPrice and the other single-index Get
            /// methods index into it directly, so an id that was not loaded throws
            /// KeyNotFoundException instead of returning a missing price.
            /// </summary>
            public Dictionary<int, IndexItem> Indexes = new Dictionary<int, IndexItem>();

            /// <summary>
            /// Requested unit, which SetUnitPriceId reads together with currencyId during Load to
            /// find the target combination.
            /// </summary>
            private int unitOfMeasureId;

            private int currencyId;

            /// <summary>
            /// Must hold at least one range. The loaders take Min and Max over its dates, and those
            /// throw on an empty list, which fails Load.
            /// </summary>
            private List<DateRange> positionDateRanges;

            /// <summary>
            /// First two suffix characters. CM is the calendar month; PM, 2M and 3M are prompt
            /// months shifted by 0, 1 and 2; AG is sent by GetIndexWithSuffixPrice to
            /// GetArgusPrice.
            /// </summary>
            private readonly HashSet<string> validSuffixFirstParts = new HashSet<string> { "CM", "PM", "2M", "3M", "AG" };

            /// <summary>
            /// Last two suffix characters. AD averages every posted day; TD keeps only days found
            /// in the business calendar.
            /// </summary>
            private readonly HashSet<string> validSuffixSecondParts = new HashSet<string> { "AD", "TD" };

            /// <summary>
            /// Values are matched against the market type of price rows. Forward is 1, so Daily is
            /// 2 and Monthly is 3.
            /// </summary>
            private enum IndexType
            {
                Forward = 1,
                Daily,
                Monthly
            }

            /// <summary>
            /// Only stores settings and prepares the regroupings and the Flee context; no data is
            /// read until Load. asOfDate must be set, and positionDateRanges must be non-empty for
            /// Load to succeed.
            /// </summary>
            public Pricer(
                DateOnly asOfDate,
                List<DateRange> positionDateRanges,
                int unitOfMeasureId,
                int currencyId,
                double? missingValue = -99999,
                bool includeIndexDetails = false)
            {
                if (asOfDate == DateOnly.MinValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(asOfDate));
                }

                // The factories are handed over, not called here, because DailyPrices and
                // MonthlyPrices are still empty at this point.
                dailyPricesByIndex = new MyLazy<Dictionary<int, Dictionary<DateOnly, double>>>(GetDailyPricesByIndex);
                monthlyPricesByIndex = new MyLazy<Dictionary<int, Dictionary<DateOnly, double>>>(GetMonthlyPricesByIndex);
                expressionContext = new ExpressionContext();
                expressionContext.Imports.AddType(typeof(Math));

                this.includeIndexDetails = includeIndexDetails;
                this.asOfDate = asOfDate;
                this.missingValue = missingValue;
                this.unitOfMeasureId = unitOfMeasureId;
                this.currencyId = currencyId;
                this.positionDateRanges = positionDateRanges;
            }

            /// <summary>
            /// Runs all eight loaders on the thread pool at once. Each database loader opens its
            /// own context and assigns a different member, so no loader waits for another's output.
            /// Awaiting WhenAll passes a loader's exception to the caller. Pricing before Load
            /// completes reads empty dictionaries.
            /// </summary>
            public async Task Load()
            {
                List<Task> tasks =
                [
                    Task.Run(() => UnitConverter = new UnitConverter()),

                        Task.Run(() =>
                        {
                            SetUnitPriceId(unitOfMeasureId, currencyId);
                        }),

                        Task.Run(() =>
                        {
                            LoadForwardPrices();
                        }),

                        Task.Run(() =>
                        {
                            LoadDailyPrices(positionDateRanges);
                        }),

                        Task.Run(() =>{
                            LoadMonthlyPrices(positionDateRanges);
                        }),

                        Task.Run(() =>
                        {
                            LoadIndexes();
                        }),

                        Task.Run(() =>
                        {
                            LoadFuturesDefaultIndexes();
                        }),

                        Task.Run(() =>
                        {
                            LoadExpirationBusinessDayCounts();
                        })
                ];

                // Completes only when every loader has finished, so callers can price as soon as
                // this await returns.
                await Task.WhenAll(tasks);
            }

            private void SetUnitPriceId(int unitOfMeasureId, int currencyId)
            {
                using (var db = CreateContext(useTracking: false))
                {
                    // FirstOrDefault gives 0 when no combination matches the unit and currency.
                    UnitPriceId = db.UnitPriceCombinations
                        .Where(x => x.UnitOfMeasureId == unitOfMeasureId && x.CurrencyTypeId == currencyId)
                        .Select(x => x.Id)
                        .FirstOrDefault();
                    // A 0 is turned into null so that ConvertPrice skips conversion instead of
                    // treating 0 as a target id.
                    if (UnitPriceId == 0)
                    {
                        UnitPriceId = null;
                    }
                }
            }

            /// <summary>
            /// For each product and contract month with benchmark 1 or 2, joins the expiration of
            /// the following contract month of the same product and counts calendar business days.
            /// BD1 runs from contract_month through that next expiration, BD2 from the day after it
            /// to the end of the contract month, and BDT covers the whole month. When the
            /// expiration falls inside the month, BD1 + BD2 = BDT, for example 14 + 7 = 21. A month
            /// whose following contract has no expiration row gets no entry.
            /// </summary>
            private void LoadExpirationBusinessDayCounts()
            {
                using (var db = CreateContext(useTracking: false))
                {
                    FormattableString sql = $@"
                with Expirations as (
                    select
                        product_id,
                        contract_month,
                        expiration_date,
                        expiration_date + INTERVAL '1 day' AS ContractMonthPlusOneDay,
                        contract_month + INTERVAL '1 month' AS ContractMonthPlusOneMonth,
                        expiration_date + INTERVAL '1 day' AS ExpirationDatePlusOneDay,
                        (date_trunc('month', contract_month) + INTERVAL '1 month' - INTERVAL '1 day')::date AS ContractMonthEnd
                    from Product_Expiration
                    where benchmark_id in (1,2)
                )
                select
                    e1.product_id as ProductID,
                    e1.contract_month as ContractMonth,
                    (select count(*) from vw_business_calendar where date >= e1.contract_month and date <= e2.expiration_date) as BD1,
                    (select count(*) from vw_business_calendar where date >= e2.ExpirationDatePlusOneDay and date <= e1.ContractMonthEnd) as BD2,
                    (select count(*) from vw_business_calendar where date >= e1.contract_month and date <= e1.ContractMonthEnd) as BDT
                from Expirations e1
                join Expirations e2 on e1.ContractMonthPlusOneMonth = e2.contract_month
                and e1.product_id = e2.product_id
            ";
                    var result = db.Database.SqlQuery<ExpirationBusinessDayCount>(sql).ToList();
                    // If the query returns one product and month twice, for example with rows
                    // under both benchmark ids, ToDictionary throws and Load fails.
                    ExpirationBusinessDayCounts = result.ToDictionary(x => new IntegerDatePair(x.ProductID, x.ContractMonth), x => new BusinessDayNums { BD1 = x.BD1, BD2 = x.BD2, BDT = x.BDT });
                }
            }

            private void LoadFuturesDefaultIndexes()
            {
                using (var db = CreateContext(useTracking: false))
                {
                    // Comparing with true keeps both false and null flags out.
                    var result = db.MarketIndices.Where(x => x.IsFutureDefault == true).Select(n => new { n.Id, n.ProductId }).ToList();
                    FuturesDefaultIndexes = result.ToDictionary(n => n.ProductId, n => n.Id);
                }
            }

            private Dictionary<int, Dictionary<DateOnly, double>> GetDailyPricesByIndex()
            {
                return ConvertPriceDictionary(DailyPrices);
            }

            private Dictionary<int, Dictionary<DateOnly, double>> GetMonthlyPricesByIndex()
            {
                return ConvertPriceDictionary(MonthlyPrices);
            }

            /// <summary>
            /// Regroups the flat index-and-date dictionary into one date-to-price map per index. A
            /// null input gives an empty result, and an index with no prices has no entry.
            /// </summary>
            private static Dictionary<int, Dictionary<DateOnly, double>> ConvertPriceDictionary(Dictionary<IndexDatePair, double> oldDict)
            {
                if (oldDict == null)
                {
                    oldDict = new Dictionary<IndexDatePair, double>();
                }

                int[] indexIds = oldDict.Keys.Select(q => q.IndexId).Distinct().ToArray();

                return indexIds.Select(indexId => new
                {
                    indexId,
                    prices = oldDict.Where(q => q.Key.IndexId == indexId).Select(q => new { priceDate = q.Key.PriceDate, price = q.Value }).ToDictionary(x => x.priceDate, x => x.price)
                }).Select(a => new { a.indexId, a.prices }).ToDictionary(x => x.indexId, x => x.prices);
            }

            /// <summary>
            /// Loads, for every index and contract month, the single price from the most recent
            /// forward curve posted in the window, together with the date of that curve.
            /// </summary>
            private void LoadForwardPrices()
            {
                using (var db = CreateContext(useTracking: false))
                {
                    DateOnly minPositionDate = positionDateRanges.Min(x => x.FromDate);
                    // The window starts three months before the earliest position, or before the
                    // as-of date when that is earlier, so positions far ahead still get the curve
                    // of the as-of date. A curve last posted before that date is not loaded.
                    minPositionDate = (minPositionDate < asOfDate ? minPositionDate : asOfDate).AddMonths(-3);

                    int forwardTypeId = Convert.ToInt32(IndexType.Forward);

                    var forwardPricesInWindow = db.MarketPrices
                        .Where(q => q.PriceDate <= asOfDate && q.MarketTypeId == forwardTypeId && q.PriceDate >= minPositionDate);

                    // Latest curve date in the window per index and contract month. Different
                    // contract months of one index can therefore come from different curve dates.
                    var latestCurveDates = forwardPricesInWindow
                        .GroupBy(q => new { q.IndexId, q.ContractMonth })
                        .Select(g => new { g.Key.IndexId, g.Key.ContractMonth, MaxPriceDate = g.Max(x => x.PriceDate) });

                    // Joining all price rows back on index, contract month and that date keeps
                    // only the latest curve's rows. The forward-type filter is repeated because
                    // the joined table is unfiltered.
                    var latestForwardPrices = db.MarketPrices
                        .Join(latestCurveDates, q => new { q.IndexId, q.ContractMonth, q.PriceDate }, d => new { d.IndexId, d.ContractMonth, PriceDate = d.MaxPriceDate }, (q, d) => new { q, d })
                        .Where(x => x.q.MarketTypeId == forwardTypeId)
                        .Select(q => new { q.q.IndexId, q.q.ContractMonth, q.q.PriceDate, q.q.Price });


                    // Two forward rows on one index, month and date would make ToDictionary throw.
                    // A null index id becomes 0.
                    ForwardPrices = latestForwardPrices
                        .AsNoTracking()
                        .AsEnumerable()
                        .ToDictionary(q => new IndexDatePair(q.IndexId.GetValueOrDefault(), q.ContractMonth), q => new DoubleDatePair(q.Price, q.PriceDate), new IndexDateComparer());
                }
            }

            /// <summary>
            /// Loads daily prices dated within the positions' span and not after asOfDate. For each
            /// index it also loads the rows of its latest date before the span, and it then keeps
            /// one price per index and date.
            /// </summary>
            private void LoadDailyPrices(List<DateRange> positionDateRanges)
            {

                using (var db = CreateContext(useTracking: false))
                {

                    DateOnly minPositionDate = positionDateRanges.Min(x => x.FromDate);
                    DateOnly maxPositionDate = positionDateRanges.Max(x => x.ToDate);

                    int dailyTypeId = Convert.ToInt32(IndexType.Daily);

                    // The span runs from the earliest FromDate to the latest ToDate over all
                    // ranges, so gaps between ranges are loaded too.
                    var prices = db.MarketPrices
                        .Where(q => q.PriceDate <= asOfDate && q.MarketTypeId == dailyTypeId && q.PriceDate >= minPositionDate && q.PriceDate <= maxPositionDate)
                        .AsNoTracking()
                        .Select(q => new PriceItem { IndexId = q.IndexId, PriceDate = q.PriceDate, ContractMonth = q.ContractMonth, Price = q.Price })
                        .ToList();

                    // Latest date per index before the span. GetMostRecentDailyPrice can use that
                    // price only when it lies in the same month as the date being priced.
                    var pricesMaxBeforePositions = db.MarketPrices
                        .Where(q => q.PriceDate <= asOfDate && q.MarketTypeId == dailyTypeId && q.PriceDate < minPositionDate)
                        .AsNoTracking()
                        .GroupBy(q => new { q.IndexId })
                        .Select(g => new { g.Key.IndexId, MaxPriceDate = g.Max(x => x.PriceDate) });

                    var pricesFinal = db.MarketPrices
                        .Where(q => q.PriceDate <= asOfDate && q.MarketTypeId == dailyTypeId && q.PriceDate < minPositionDate)
                        .Join(pricesMaxBeforePositions, q => new { q.IndexId, q.PriceDate }, d => new { d.IndexId, PriceDate = d.MaxPriceDate }, (q, d) => new PriceItem
                        {
                            IndexId = q.IndexId,
                            PriceDate = q.PriceDate,
                            ContractMonth = q.ContractMonth,
                            Price = q.Price
                        })
                        .AsNoTracking();

                    // Read once: enumerating the query twice on one context fails while the
                    // join below holds its first reader open.
                    IEnumerable<PriceItem> newItems = prices.Concat(pricesFinal).ToList();

                    // When an index has prices for several contract months on one date, the
                    // earliest contract month wins. Rows for the next and the following month on
                    // the same day keep the next month's price.
                    var earliestContractMonths = newItems
                        .GroupBy(q => new { q.IndexId, q.PriceDate })
                        .Select(g => new { g.Key.IndexId, g.Key.PriceDate, MinContractMonth = g.Min(x => x.ContractMonth) });

                    var earliestContractMonthPrices = newItems.Join(earliestContractMonths, q => new { q.IndexId, q.PriceDate, q.ContractMonth },
                        d => new { d.IndexId, d.PriceDate, ContractMonth = d.MinContractMonth }, (q, d) => q);

                    // After the contract-month selection each index and date holds one row, so
                    // ToDictionary does not see duplicates from that source.
                    DailyPrices = earliestContractMonthPrices.Select(q => new { key = new IndexDatePair(q.IndexId.GetValueOrDefault(), q.PriceDate), value = q.Price }).ToDictionary(x => x.key, x => x.value, new IndexDateComparer());
                }
            }

            /// <summary>
            /// Loads monthly prices whose price date lies in the whole months covering the
            /// positions, plus, per index, the rows of its latest price date before that span. The
            /// cut-off is the publish date, unlike the daily loader, so a month's price is used
            /// once it was published by asOfDate.
            /// </summary>
            private void LoadMonthlyPrices(List<DateRange> positionDateRanges)
            {

                using (var db = CreateContext(useTracking: false))
                {

                    // Widening to whole months means a span starting mid-month still includes that
                    // month's price dated on the 1st.
                    DateOnly minPositionMonth = Util.Date.FirstDayOfMonth(positionDateRanges.Min(x => x.FromDate));
                    DateOnly maxPositionMonth = Util.Date.LastDayOfMonth(positionDateRanges.Max(x => x.ToDate));

                    int monthlyTypeId = Convert.ToInt32(IndexType.Monthly);

                    var prices = db.MarketPrices
                        .Where(q => q.PublishDate <= asOfDate && q.MarketTypeId == monthlyTypeId && q.PriceDate >= minPositionMonth && q.PriceDate <= maxPositionMonth)
                        .AsNoTracking()
                        .Select(q => new PriceItem { IndexId = q.IndexId, PriceDate = q.PriceDate, ContractMonth = q.ContractMonth, Price = q.Price })
                        .ToList();

                    // Latest month per index before the span, which GetMostRecentMonthlyPrice can
                    // reach back to.
                    var pricesMaxBeforePositions = db.MarketPrices
                        .Where(q => q.PublishDate <= asOfDate && q.MarketTypeId == monthlyTypeId && q.PriceDate < minPositionMonth)
                        .AsNoTracking()
                        .GroupBy(q => new { q.IndexId })
                        .Select(g => new { g.Key.IndexId, MaxPriceDate = g.Max(x => x.PriceDate) })
                        .AsNoTracking();

                    var pricesFinal = db.MarketPrices
                        .Where(q => q.PublishDate <= asOfDate && q.MarketTypeId == monthlyTypeId && q.PriceDate < minPositionMonth)
                        .Join(pricesMaxBeforePositions, q => new { q.IndexId, q.PriceDate }, d => new { d.IndexId, PriceDate = d.MaxPriceDate }, (q, d) => new PriceItem
                        {
                            IndexId = q.IndexId,
                            PriceDate = q.PriceDate,
                            ContractMonth = q.ContractMonth,
                            Price = q.Price,
                        })
                        .AsNoTracking();

                    IEnumerable<PriceItem> newItems = prices.Concat(pricesFinal).AsEnumerable();

                    // No contract month is selected here, so two rows for one index and price date
                    // make ToDictionary throw.
                    MonthlyPrices = newItems
                        .Select(q => new { key = new IndexDatePair(q.IndexId.GetValueOrDefault(), q.PriceDate), value = q.Price })
                        .ToDictionary(x => x.key, x => x.value, new IndexDateComparer());
                }
            }

            /// <summary>
            /// Reads every index with its optional published-to-internal mapping. A published index
            /// with two mapping rows appears twice, and ToDictionary then throws.
            /// </summary>
            private void LoadIndexes()
            {
                using (var db = CreateContext(useTracking: false))
                {
                    var result = (from q in db.MarketIndices
                                  join ppim in db.PublishedToInternalIndices on q.Id equals ppim.PublishedIndexId into j1
                                  from ppim in j1.DefaultIfEmpty()
                                  select new
                                  {
                                      q.Id,
                                      IsMonthly = q.IndexTypeId == 1,
                                      IsHybrid = q.IndexTypeId == 2,
                                      q.Name,
                                      q.HybridIndexDefinition,
                                      MappedIndexId = ppim != null ? ppim.InternalIndexId : q.Id,  // Fallback to q.Id if ppim is null
                                      q.UnitPriceId,
                                      q.ProductId
                                  })
                                  .AsNoTracking()
                                  .ToList();

                    Indexes = result.ToDictionary(x => x.Id, x => new IndexItem()
                    {
                        IsMonthly = x.IsMonthly,
                        MappedIndexId = x.MappedIndexId,
                        IsHybrid = x.IsHybrid,
                        Name = x.Name,
                        HybridIndexDefinition = x.HybridIndexDefinition,
                        ProductId = x.ProductId
                    });
                    // Taken from the same rows as Indexes, so the two dictionaries always have the
                    // same keys.
                    indexPriceUnits = result.Select(x => new { x.Id, x.UnitPriceId }).ToDictionary(n => n.Id, n => n.UnitPriceId);
                }
            }

            /// <summary>
            /// Conversion happens only when both the source unit and the target unit are known;
            /// otherwise the value is returned as is, as is the missing value. Any other null price
            /// with known units is converted as 0.
            /// </summary>
            private double? ConvertPrice(int? FromUnitPriceId, double? PriceToConvert)
            {
                if (FromUnitPriceId.HasValue && UnitPriceId.HasValue && !IsMissingPrice(PriceToConvert))
                {
                    return UnitConverter.GetPrice(FromUnitPriceId.Value, UnitPriceId.Value, PriceToConvert.GetValueOrDefault());
                }
                return PriceToConvert;
            }

            /// <summary>
            /// Looks up the forward curve price for the month containing date; a mid-month date
            /// reads the entry for the 1st. An index not in Indexes yields the missing value. A
            /// suffix bypasses the curve and uses GetIndexWithSuffixPrice, which averages posted
            /// prices. A plain curve price keeps IsPosted false even when it is found.
            /// </summary>
            private PriceDetail GetForwardCurvePrice(int indexId, string suffix, DateOnly date)
            {
                PriceDetail priceDetail = new PriceDetail { PriceConverted = missingValue, PriceOriginal = missingValue, IsPosted = false };
                if (!Indexes.ContainsKey(indexId))
                {
                    return priceDetail;
                }
                IndexDatePair indexDatePair = new IndexDatePair
                {
                    IndexId = indexId,
                    PriceDate = Util.Date.FirstDayOfMonth(date)
                };
                if (!string.IsNullOrWhiteSpace(suffix))
                {
                    priceDetail = GetIndexWithSuffixPrice(indexId, suffix, date);
                }
                else if (ForwardPrices.ContainsKey(indexDatePair))
                {
                    DoubleDatePair price = ForwardPrices[indexDatePair];
                    priceDetail.PriceDate = price.Date;
                    priceDetail.PriceOriginal = price.Double;
                    // The Indexes check above guarantees this id has a unit entry.
                    priceDetail.PriceConverted = ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal);
                }
                return priceDetail;
            }

            /// <summary>
            /// Returns the price posted on exactly this date, converted unless makeUnitConversion
            /// is false. A known monthly index throws. An unknown id is not rejected here, but it
            /// would throw at the unit lookup if a price existed, so callers check Indexes first.
            /// </summary>
            private PriceDetail GetDailyPrice(int indexId, DateOnly date, bool makeUnitConversion = true)
            {
                PriceDetail priceDetail = new PriceDetail
                {
                    PriceConverted = missingValue,
                    PriceOriginal = missingValue
                };
                if (Indexes.ContainsKey(indexId) && Indexes[indexId].IsMonthly)
                {
                    throw new ArgumentException("indexId is not a daily index");
                }
                IndexDatePair indexDatePair = new IndexDatePair
                {
                    IndexId = indexId,
                    PriceDate = date
                };
                if (DailyPrices.ContainsKey(indexDatePair))
                {
                    priceDetail.PriceDate = date;
                    priceDetail.PriceOriginal = DailyPrices[indexDatePair];
                    if (makeUnitConversion)
                    {
                        priceDetail.PriceConverted = ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal);
                    }
                    else
                    {
                        // Unconverted prices let GetAvgOfNonConvertedPrices sum in the source unit
                        // and convert only the average.
                        priceDetail.PriceConverted = priceDetail.PriceOriginal;
                    }
                }
                // Follows the converted value, so IsPosted is false when no price was found.
                priceDetail.IsPosted = !IsMissingPrice(priceDetail.PriceConverted);
                return priceDetail;
            }

            /// <summary>
            /// Returns the price stored for the first day of the month containing date. A known
            /// daily or hybrid index throws, since only IsMonthly passes.
            /// </summary>
            private PriceDetail GetMonthlyPrice(int indexId, DateOnly date, bool makeUnitConversion = true)
            {
                PriceDetail priceDetail = new PriceDetail
                {
                    PriceConverted = missingValue,
                    PriceOriginal = missingValue,
                };
                if (Indexes.ContainsKey(indexId) && !Indexes[indexId].IsMonthly)
                {
                    throw new ArgumentException("indexId is not a monthly index");
                }
                IndexDatePair indexDatePair = new IndexDatePair
                {
                    IndexId = indexId,
                    PriceDate = Util.Date.FirstDayOfMonth(date)
                };
                if (MonthlyPrices.ContainsKey(indexDatePair))
                {
                    priceDetail.PriceDate = Util.Date.FirstDayOfMonth(date);
                    priceDetail.PriceOriginal = MonthlyPrices[indexDatePair];
                    if (makeUnitConversion)
                    {
                        priceDetail.PriceConverted = ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal);
                    }
                    else
                    {
                        priceDetail.PriceConverted = priceDetail.PriceOriginal;
                    }
                }
                priceDetail.IsPosted = !IsMissingPrice(priceDetail.PriceConverted);
                return priceDetail;
            }

            /// <summary>
            /// Dispatches a non-hybrid index by kind. A suffix goes to GetIndexWithSuffixPrice. A
            /// daily index tries the exact date and then always falls back to the latest earlier
            /// price in the same month. A monthly index falls back to the latest earlier month only
            /// when getFallbackMonthPrice is set. An unknown id returns the missing value without
            /// setting IsPosted.
            /// </summary>
            private PriceDetail GetDailyOrMonthlyPrice(bool getFallbackMonthPrice, int indexId, string suffix, DateOnly date, bool makeUnitConversion = true)
            {
                PriceDetail priceDetail = new PriceDetail
                {
                    PriceConverted = missingValue,
                    PriceOriginal = missingValue
                };
                if (!Indexes.ContainsKey(indexId))
                {
                    return priceDetail;
                }
                if (!string.IsNullOrWhiteSpace(suffix))
                {
                    priceDetail = GetIndexWithSuffixPrice(indexId, suffix, date, makeUnitConversion);
                }
                else if (!Indexes[indexId].IsMonthly)
                {
                    priceDetail = GetDailyPrice(indexId, date, makeUnitConversion);
                    if (IsMissingPrice(priceDetail.PriceConverted))
                    {
                        priceDetail = GetMostRecentDailyPrice(indexId, date, makeUnitConversion);
                    }
                }
                else
                {
                    priceDetail = GetMonthlyPrice(indexId, date, makeUnitConversion);
                    if (getFallbackMonthPrice && IsMissingPrice(priceDetail.PriceConverted))
                    {
                        priceDetail = GetMostRecentMonthlyPrice(indexId, date, makeUnitConversion);
                    }
                }
                return priceDetail;
            }

            /// <summary>
            /// A suffix is two letters for the averaging window (CM, PM, 2M, 3M, AG) followed by AD
            /// or TD. AD selects Average and TD selects TradeDays, which limits the average to
            /// business days. Results are cached per index, suffix, product, month and conversion
            /// because each one runs a database query.
            /// </summary>
            private PriceDetail GetIndexWithSuffixPrice(int indexId, string suffix, DateOnly date, bool makeUnitConversion = true)
            {
                PriceDetail priceDetail = new PriceDetail
                {
                    PriceConverted = missingValue,
                    PriceOriginal = missingValue
                };
                // Moving to the month start makes every date of a month share one key and one
                // query.
                date = Util.Date.FirstDayOfMonth(date);
                int productId = Indexes[indexId].ProductId;
                IndexWithSuffixKey key = new IndexWithSuffixKey(indexId, suffix, productId, date, makeUnitConversion);
                // A hit returns the stored instance, so repeated tokens and repeated dates in a
                // month cost no extra query.
                if (IndexWithSuffixPriceDetails.ContainsKey(key))
                {
                    priceDetail = IndexWithSuffixPriceDetails[key];
                }
                else
                {
                    // The suffix needs at least two characters, or this slice throws
                    // ArgumentOutOfRangeException. "CMTD" splits into "CM" and "TD", while a
                    // longer tail such as "ADX" fails validation. An invalid suffix returns the
                    // missing value and is not cached.
                    string suffixFirstPart = suffix[..2];
                    string suffixSecondPart = suffix[2..];
                    if (!IsValidSuffix(suffixFirstPart, suffixSecondPart))
                    {
                        return priceDetail;
                    }
                    // Validation leaves only AD or TD, so anything that is not AD is TD.
                    Fast.Models.Enums.PriceCalcType priceCalcType = (suffixSecondPart == "AD") ? Fast.Models.Enums.PriceCalcType.Average : Fast.Models.Enums.PriceCalcType.TradeDays;
                    if (suffixFirstPart == "CM")
                    {
                        priceDetail.PriceOriginal = GetCalendarMonthPrice(indexId, productId, date, priceCalcType);
                        priceDetail.PriceConverted = makeUnitConversion ? ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal) : priceDetail.PriceOriginal;
                        // The converted price is also kept in the field for its suffix kind, so
                        // UpdateHybridPriceParts can report it in the result.
                        priceDetail.PriceCm = priceDetail.PriceConverted;
                    }
                    else if (suffixFirstPart == "PM")
                    {
                        priceDetail.PriceOriginal = GetPromptMonthPrice(0, indexId, productId, date, priceCalcType);
                        priceDetail.PriceConverted = makeUnitConversion ? ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal) : priceDetail.PriceOriginal;
                        priceDetail.PricePm = priceDetail.PriceConverted;
                    }
                    else if (suffixFirstPart == "2M")
                    {
                        priceDetail.PriceOriginal = GetPromptMonthPrice(1, indexId, productId, date, priceCalcType);
                        priceDetail.PriceConverted = makeUnitConversion ? ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal) : priceDetail.PriceOriginal;
                        priceDetail.Price2m = priceDetail.PriceConverted;
                    }
                    else if (suffixFirstPart == "3M")
                    {
                        priceDetail.PriceOriginal = GetPromptMonthPrice(2, indexId, productId, date, priceCalcType);
                        priceDetail.PriceConverted = makeUnitConversion ? ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal) : priceDetail.PriceOriginal;
                        priceDetail.Price3m = priceDetail.PriceConverted;
                    }
                    else if (suffixFirstPart == "AG")
                    {
                        priceDetail.PriceOriginal = GetArgusPrice(indexId, date, priceCalcType);
                        priceDetail.PriceConverted = makeUnitConversion ? ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal) : priceDetail.PriceOriginal;
                        priceDetail.PriceAg = priceDetail.PriceConverted;
                    }
                    // Stored before PriceDate and IsPosted are set. Both still reach the cache,
                    // because the entry is this same instance.
                    IndexWithSuffixPriceDetails[key] = priceDetail;
                    priceDetail.PriceDate = date;
                    priceDetail.IsPosted = !IsMissingPrice(priceDetail.PriceConverted);
                }
                return priceDetail;
            }

            private bool IsValidSuffix(string suffixFirstPart, string suffixSecondPart)
            {
                bool validFirst = validSuffixFirstParts.Contains(suffixFirstPart);
                bool validSecond = validSuffixSecondParts.Contains(suffixSecondPart);

                return validFirst && validSecond;
            }

            /// <summary>
            /// Averages the index's prices posted during the calendar month of date. From the 1st
            /// until the next month's contract expires, prices of that contract count; after the
            /// expiration until month end, prices of the contract two months out count. The next
            /// month's contract needs an expiration row with benchmark 1 or 2. Without one every
            /// row is filtered out and the result is the missing value.
            /// </summary>
            private double GetCalendarMonthPrice(int indexId, int productId, DateOnly date, Fast.Models.Enums.PriceCalcType priceCalcType)
            {
                using (var db = CreateContext(useTracking: false))
                {
                    DateOnly monthStart = Util.Date.FirstDayOfMonth(date);
                    DateOnly monthEnd = Util.Date.LastDayOfMonth(date);
                    DateOnly currentContractMonth = monthStart.AddMonths(1);
                    DateOnly nextContractMonth = monthStart.AddMonths(2);
                    // TradeDays passes 1, which keeps only prices whose date is in
                    // vw_business_calendar; Average passes 0, which keeps all of them.
                    int priceCalcTypeInt = (priceCalcType == Fast.Models.Enums.PriceCalcType.TradeDays) ? 1 : 0;

                    // The interpolated values become SQL parameters, because the text is a
                    // FormattableString handed to SqlQuery.
                    FormattableString sql = $@"
            select avg(price) from (
                select m.price
                from market_price m
                left join market_index pit on pit.id = m.index_id
                left join product_expiration pe on pe.product_id = {productId}
                    and pe.contract_month = {currentContractMonth}
                left join vw_business_calendar priceBd on priceBd.date = m.price_date
                where m.index_id = {indexId}
                and pe.benchmark_id in (1,2)
                and ({priceCalcTypeInt} = 0 or priceBd.date is not null)
                and (
                    (m.contract_month = {currentContractMonth} and m.price_date >= {monthStart} and m.price_date <= pe.expiration_date)
                    or
                    (m.contract_month = {nextContractMonth} and m.price_date > pe.expiration_date and m.price_date <= {monthEnd})
                )
            ) s
        ";

                    var result = db.Database.SqlQuery<double?>(sql).ToList();
                    // avg over no rows is NULL, which arrives here as a null double and becomes
                    // missingValue.
                    double? price = result.FirstOrDefault();

                    return (price.HasValue ? price.Value : missingValue.GetValueOrDefault());
                }
            }

            /// <summary>
            /// Averages prices of the contract monthShiftNum months after the month of date. The
            /// prices must be posted after the previous month's contract expired, up to and
            /// including the current month's contract expiration. PM uses shift 0, 2M shift 1 and
            /// 3M shift 2, so 2M uses the same posting window as PM but next month's contract. Both
            /// expiration rows must exist with benchmark 1 or 2, or the result is the missing
            /// value.
            /// </summary>
            private double GetPromptMonthPrice(int monthShiftNum, int indexId, int productId, DateOnly date, Fast.Models.Enums.PriceCalcType priceCalcType)
            {
                using (var db = CreateContext(useTracking: false))
                {
                    DateOnly monthStart = Util.Date.FirstDayOfMonth(date);
                    DateOnly prevMonthStart = monthStart.AddMonths(-1);
                    DateOnly contractMonth = monthStart.AddMonths(monthShiftNum);
                    int priceCalcTypeInt = (priceCalcType == Fast.Models.Enums.PriceCalcType.TradeDays) ? 1 : 0;

                    FormattableString sql = $@"
            select avg(price) from (
                select m.price
                from market_price m
                left join market_index pit on pit.id = m.index_id
                left join product_expiration pe1 on pe1.product_id = {productId}
                    and pe1.contract_month = {prevMonthStart}
                left join product_expiration pe2 on pe2.product_id = {productId}
                    and pe2.contract_month = {monthStart}
                left join vw_business_calendar priceBd on priceBd.date = m.price_date
        	    where m.index_id = {indexId}
                and pe1.benchmark_id in (1,2)
                and pe2.benchmark_id in (1,2)
                and ({priceCalcTypeInt} = 0 or priceBd.date is not null)
        	    and m.contract_month = {contractMonth} and m.price_date > pe1.expiration_date and m.price_date <= pe2.expiration_date
            ) s
        ";

                    var result = db.Database.SqlQuery<double?>(sql).ToList();
                    double? price = result.FirstOrDefault();

                    return (price.HasValue ? price.Value : missingValue.GetValueOrDefault());
                }
            }

            /// <summary>
            /// Averages prices of the contract for the month of date, posted between two
            /// business-day boundaries with both ends included. The window opens on the first
            /// business day after the 25th two months earlier and closes on the first business day
            /// after the 24th of the previous month. If the 25th is a Friday, the window opens the
            /// following Monday when that is a business day. A boundary with no later calendar date
            /// is null, so nothing matches and the result is missing.
            /// </summary>
            private double GetArgusPrice(int indexId, DateOnly date, Fast.Models.Enums.PriceCalcType priceCalcType)
            {
                using (var db = CreateContext(useTracking: false))
                {
                    DateOnly monthStart = Util.Date.FirstDayOfMonth(date);
                    DateOnly prevMonthStart = monthStart.AddMonths(-1);
                    DateOnly twoMonthsAgoStart = monthStart.AddMonths(-2);
                    int priceCalcTypeInt = (priceCalcType == Fast.Models.Enums.PriceCalcType.TradeDays) ? 1 : 0;

                    FormattableString sql = $@"
            WITH DateBoundaries AS (
                SELECT
                    make_date(EXTRACT(YEAR FROM {twoMonthsAgoStart})::int, EXTRACT(MONTH FROM {twoMonthsAgoStart})::int, 25) AS two_months_ago_25th,
                    make_date(EXTRACT(YEAR FROM {prevMonthStart})::int, EXTRACT(MONTH FROM {prevMonthStart})::int, 24) AS one_month_ago_24th
            ), NextBusinessDays AS (
                SELECT
                    -- Find the first business day strictly after the 25th of two months ago
                    (SELECT bc.date
                     FROM vw_business_calendar bc
                     WHERE bc.date > db.two_months_ago_25th
                     ORDER BY bc.date
                     LIMIT 1) AS start_date,
                    -- Find the first business day strictly after the 24th of one month ago
                    (SELECT bc.date
                     FROM vw_business_calendar bc
                     WHERE bc.date > db.one_month_ago_24th
                     ORDER BY bc.date
                     LIMIT 1) AS end_date
                FROM DateBoundaries db
            )
            SELECT avg(m.price)
            FROM market_price m
            LEFT JOIN vw_business_calendar priceBd ON priceBd.date = m.price_date
            CROSS JOIN NextBusinessDays nbd
            WHERE m.index_id = {indexId}
              AND m.contract_month = {monthStart}
              AND ({priceCalcTypeInt} = 0 OR priceBd.date IS NOT NULL)
              AND m.price_date >= nbd.start_date
              AND m.price_date <= nbd.end_date;
        ";

                    var result = db.Database.SqlQuery<double?>(sql).ToList();
                    double? price = result.FirstOrDefault();

                    return (price.HasValue ? price.Value : missingValue.GetValueOrDefault());
                }
            }

            /// <summary>
            /// Latest daily price on or before date within the same month. Prices from earlier
            /// months never carry over, so the first days of a month before any posting stay
            /// missing. IsPosted is set only when the index has any daily prices.
            /// </summary>
            private PriceDetail GetMostRecentDailyPrice(int indexId, DateOnly date, bool makeUnitConversion = true)
            {
                PriceDetail priceDetail = new PriceDetail
                {
                    PriceConverted = missingValue,
                    PriceOriginal = missingValue
                };
                if (dailyPricesByIndex.Value?.ContainsKey(indexId) ?? false)
                {
                    DateOnly firstDayOfDealMonth = Util.Date.FirstDayOfMonth(date);
                    // Filtering and ordering run on every call over the index's whole date map;
                    // First is taken twice from the same ordered sequence.
                    var dailyPrices = dailyPricesByIndex.Value[indexId]
                        .Where(q => q.Key <= date && q.Key >= firstDayOfDealMonth)
                        .OrderByDescending(q => q.Key);
                    if (dailyPrices.Any())
                    {
                        priceDetail.PriceDate = dailyPrices.First().Key;
                        priceDetail.PriceOriginal = dailyPrices.First().Value;
                        if (makeUnitConversion)
                        {
                            priceDetail.PriceConverted = ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal);
                        }
                        else
                        {
                            priceDetail.PriceConverted = priceDetail.PriceOriginal;
                        }
                    }
                    priceDetail.IsPosted = !IsMissingPrice(priceDetail.PriceConverted);
                }
                return priceDetail;
            }

            /// <summary>
            /// Latest monthly price on or before date, with no lower bound, so it can reach the
            /// month before the span that LoadMonthlyPrices loaded. The keys are month starts, so
            /// the month containing a mid-month date counts.
            /// </summary>
            private PriceDetail GetMostRecentMonthlyPrice(int indexId, DateOnly date, bool makeUnitConversion = true)
            {
                PriceDetail priceDetail = new PriceDetail
                {
                    PriceConverted = missingValue,
                    PriceOriginal = missingValue,
                };
                if (monthlyPricesByIndex.Value?.ContainsKey(indexId) ?? false)
                {
                    var monthlyPrices = monthlyPricesByIndex.Value[indexId]
                        .Where(q => q.Key <= date)
                        .OrderByDescending(q => q.Key);
                    if (monthlyPrices.Any())
                    {
                        priceDetail.PriceDate = monthlyPrices.First().Key;
                        priceDetail.PriceOriginal = monthlyPrices.First().Value;
                        if (makeUnitConversion)
                        {
                            priceDetail.PriceConverted = ConvertPrice(indexPriceUnits[indexId], priceDetail.PriceOriginal);
                        }
                        else
                        {
                            priceDetail.PriceConverted = priceDetail.PriceOriginal;
                        }
                    }
                    priceDetail.IsPosted = !IsMissingPrice(priceDetail.PriceConverted);
                }
                return priceDetail;
            }

            /// <summary>
            /// Matches one bracketed token: an opening bracket, then a run without another opening
            /// bracket, up to the last closing bracket before the next "[". In "[3]*[4]" it finds
            /// "[3]" and then "[4]". "[BD1]" tokens match the same way.
            /// </summary>
            [GeneratedRegex("\\[[^\\[]*\\]")]
            private static partial Regex FindIndexRegex();

            /// <summary>
            /// Substitutes a price for each bracketed index, evaluates the equation with Flee, and
            /// caches the result by the original equation, date and price type; an average is not
            /// cached, since its key would hold only its first date. If any index is missing, the
            /// price is the missing value and the equation is not evaluated.
            /// </summary>
            private PricerResult GetHybridEquationPrice(string equation, DateOnly date,
                Fast.Models.Enums.ValPriceType valPriceType, Func<int, string, PriceDetail> getPriceForIndex)
            {
                PricerResult pricerResult;
                ValPriceEquationKey key = new ValPriceEquationKey(equation, date, valPriceType);
                bool isCached = valPriceType != Fast.Models.Enums.ValPriceType.PostedAvgPrice;
                if (isCached && PriceEquationResults.TryGetValue(key, out pricerResult))
                {
                    return pricerResult;
                }
                pricerResult = new PricerResult
                {
                    IsMonthly = true
                };
                // The BD counts always come from the Product.CrudeOil row for the month of date,
                // whatever indexes the equation names. Without that row the BD tokens stay in the
                // text and parse as index 0 below. Unless 0 is a loaded index, they then price as
                // missing.
                DateOnly firstDayOfDealMonth = Util.Date.FirstDayOfMonth(date);
                IntegerDatePair integerDatePair = new IntegerDatePair((int)Product.CrudeOil, firstDayOfDealMonth);
                if (equation.Contains("[BD") && ExpirationBusinessDayCounts.TryGetValue(integerDatePair, out var value))
                {
                    equation = equation.Replace("[BD1]", value.BD1.ToString());
                    equation = equation.Replace("[BD2]", value.BD2.ToString());
                    equation = equation.Replace("[BDT]", value.BDT.ToString());
                    pricerResult.PriceParts.BD1 = value.BD1;
                    pricerResult.PriceParts.BD2 = value.BD2;
                    pricerResult.PriceParts.BDT = value.BDT;
                }
                // Matches are taken from the text as it stands now. The replacements below build
                // new strings, so the later matches still come from this text.
                Match match = FindIndexRegex().Match(equation);
                bool indexDetailsIncluded = false;
                while (match.Success)
                {
                    PriceDetail priceDetail = new PriceDetail();
                    int indexId = 0;
                    bool canParse = false;
                    string token = match.Value;
                    string inner = Util.String.StripBrackets(match.Value);
                    string suffix = "";
                    if (inner.Contains(bulletSymbol))
                    {
                        // Only the part before the bullet is parsed as the id, and the suffix is
                        // kept only when that id parses.
                        canParse = int.TryParse(inner.Split(bulletSymbol)[0], out indexId);
                        if (canParse)
                        {
                            suffix = inner.Split(bulletSymbol)[1];
                        }
                    }
                    else
                    {
                        canParse = int.TryParse(inner, out indexId);
                    }
                    if (!canParse)
                    {
                        indexId = 0;
                    }
                    // One known non-monthly index among the tokens makes the whole result
                    // non-monthly.
                    if (Indexes.ContainsKey(indexId) && !Indexes[indexId].IsMonthly)
                    {
                        pricerResult.IsMonthly = false;
                    }
                    // After the first missing token the result is already missing, so later tokens
                    // are not priced unless includeIndexDetails asks for all of them.
                    if (!indexDetailsIncluded || includeIndexDetails)
                    {
                        priceDetail = getPriceForIndex(indexId, suffix);
                        priceDetail.IndexId = indexId;
                        UpdateHybridPriceParts(pricerResult, priceDetail);
                        if (!IsMissingPrice(priceDetail.PriceConverted))
                        {
                            // Start 1 with count -1 replaces every occurrence of the token,
                            // ignoring case. A repeated index is therefore substituted at once;
                            // its later matches find nothing left to replace but are still priced.
                            equation = Strings.Replace(equation, token, priceDetail.PriceConverted.GetValueOrDefault().ToString(), 1, -1, CompareMethod.Text) ?? "";
                        }
                        else
                        {
                            indexDetailsIncluded = true;
                            // The text stays readable in HybridDefinition, and the flag set above
                            // keeps it from being evaluated.
                            equation = Strings.Replace(equation, token, "[Missing]", 1, -1, CompareMethod.Text) ?? "";
                        }
                    }
                    if (includeIndexDetails)
                    {
                        // Overwritten on each pass, so it ends with the text after the last
                        // substitution.
                        pricerResult.FirstIndexDetail.HybridDefinition = equation;
                        pricerResult.FirstIndexDetail.Items.Add(priceDetail);
                    }
                    match = match.NextMatch();
                }
                if (!indexDetailsIncluded)
                {
                    try
                    {
                        // Any compile or evaluation exception, such as a token left unreplaced or
                        // bad syntax, falls to the catch and gives the missing value.
                        IGenericExpression<double> expression = expressionContext.CompileGeneric<double>(equation);
                        pricerResult.Price = expression.Evaluate();
                    }
                    catch (Exception)
                    {
                        pricerResult.Price = missingValue;
                    }
                }
                else
                {
                    pricerResult.Price = missingValue;
                }
                if (isCached)
                {
                    PriceEquationResults.TryAdd(key, pricerResult);
                }
                return pricerResult;
            }

            /// <summary>
            /// Evaluates the equation stored on a hybrid index. An id that is not hybrid prices the
            /// constant "0", which evaluates to 0. Results go through the equation cache keyed by
            /// the definition text, so hybrid indexes with identical definitions share entries.
            /// </summary>
            private PricerResult GetHybridIndexPrice(int hybridIndexId, DateOnly date
                , Fast.Models.Enums.ValPriceType valPriceType, Func<int, string, PriceDetail> getPriceForIndex)
            {
                PricerResult pricerResult = new PricerResult
                {
                    IsMonthly = true
                };
                string equation = "0";
                if (IsHybrid(hybridIndexId))
                {
                    equation = Indexes[hybridIndexId].HybridIndexDefinition;
                    if (string.IsNullOrWhiteSpace(equation))
                    {
                        throw new ApplicationException(Indexes[hybridIndexId].Name + ": Hybrid index does not have a valid equation.");
                    }
                }
                return GetHybridEquationPrice(equation, date, valPriceType, getPriceForIndex);
            }

            /// <summary>
            /// Copies the suffix part a token produced into the result. The branches are checked in
            /// order, so only the first part with a value is copied. A later CM, PM, 2M or 3M token
            /// overwrites an earlier one of the same kind. AG fills PriceAg1 and then PriceAg2, and
            /// a third AG is dropped.
            /// </summary>
            private void UpdateHybridPriceParts(PricerResult result, PriceDetail detail)
            {
                if (detail.PriceCm.HasValue)
                {
                    result.PriceParts.PriceCm = detail.PriceCm;
                }
                else if (detail.PricePm.HasValue)
                {
                    result.PriceParts.PricePm = detail.PricePm;
                }
                else if (detail.Price2m.HasValue)
                {
                    result.PriceParts.Price2m = detail.Price2m;
                }
                else if (detail.Price3m.HasValue)
                {
                    result.PriceParts.Price3m = detail.Price3m;
                }
                else
                {
                    if (detail.PriceAg.HasValue && !result.PriceParts.PriceAg1.HasValue)
                    {
                        result.PriceParts.PriceAg1 = detail.PriceAg;
                    }
                    else if (detail.PriceAg.HasValue && !result.PriceParts.PriceAg2.HasValue)
                    {
                        result.PriceParts.PriceAg2 = detail.PriceAg;
                    }
                }
            }

            /// <summary>
            /// Averages unconverted prices over the dates, because the caller converts the average
            /// once. With skipMissingValues, missing days are left out: prices 10, missing and 14
            /// average to 12. Without it, the first missing day makes the result the missing value,
            /// divided by a count of 1. If every day is skipped, the result is the missing value.
            /// </summary>
            private double? GetAvgOfNonConvertedPrices(int indexId, string suffix, IEnumerable<DateOnly> dates, bool skipMissingValues)
            {
                double? sum = 0;
                int count = 0;
                foreach (DateOnly date in dates)
                {
                    // Reads unconverted prices without the monthly fallback. A daily index still
                    // falls back to the latest earlier price in the same month, so a day counts as
                    // missing only when nothing was posted earlier that month.
                    double? price = GetDailyOrMonthlyPrice(false, indexId, suffix, date, false).PriceConverted;
                    if (!IsMissingPrice(price))
                    {
                        sum = sum.GetValueOrDefault() + price.GetValueOrDefault();
                        count++;
                    }
                    else
                    {
                        if (!skipMissingValues)
                        {
                            sum = missingValue;
                            count = 1;
                            break;
                        }
                        continue;
                    }
                }
                // If sum took a null missingValue, it has no value, and the average stays null.
                double? average = missingValue;
                if (sum.HasValue && count > 0)
                {
                    average = sum.GetValueOrDefault() / Convert.ToDouble(count);
                }
                return average;
            }

            /// <summary>
            /// True when the index maps to a different internal index; an unknown id counts as not
            /// mapped.
            /// </summary>
            private bool IsIndexMapped(int indexId)
            {
                if (!Indexes.ContainsKey(indexId))
                {
                    return false;
                }
                return indexId != Indexes[indexId].MappedIndexId;
            }

            public bool IsHybrid(int indexId)
            {
                if (Indexes.ContainsKey(indexId) && Indexes[indexId].IsHybrid)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Weekend days and any date in the holiday set are not business days.
            /// </summary>
            private static bool IsBusinessDay(DateOnly d, HashSet<DateOnly> holidays)
            {
                return d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday && !holidays.Contains(d);
            }

            /// <summary>
            /// Steps back one day at a time until IsBusinessDay holds. A Sunday returns the Friday
            /// before, or the Thursday if that Friday is a holiday. Each skipped day adds one level
            /// of recursion.
            /// </summary>
            private static DateOnly GetLatestBusinessDay(DateOnly d, HashSet<DateOnly> holidays)
            {
                if (IsBusinessDay(d, holidays))
                {
                    return d;
                }
                return GetLatestBusinessDay(d.AddDays(-1), holidays);
            }

            /// <summary>
            /// With a sentinel, a price is missing only when it equals the sentinel; a null price
            /// reads as 0 and counts as posted unless the sentinel is 0. Without a sentinel, only
            /// null is missing.
            /// </summary>
            public bool IsMissingPrice(double? price)
            {
                if (missingValue.HasValue)
                {
                    return price.GetValueOrDefault() == missingValue.GetValueOrDefault();
                }
                return !price.HasValue;
            }

            /// <summary>
            /// Forward price for an index in the month of date. The id is mapped to its internal
            /// index first, and the result is cached under the mapped id, so published indexes that
            /// share one internal index share a result. Non-hybrid indexes read the forward curve.
            /// Hybrid ones evaluate their equation with each token mapped and read from the curve,
            /// nesting GetForwardPrice for hybrid targets.
            /// </summary>
            public PricerResult GetForwardPrice(int indexId, DateOnly date)
            {
                if (indexId < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(indexId));
                }
                if (date == DateOnly.MinValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(date));
                }

                // An id missing from Indexes throws KeyNotFoundException here, after the range
                // checks pass.
                int mappedId = Indexes[indexId].MappedIndexId;
                ValPriceKey key = new ValPriceKey(mappedId, date, Fast.Models.Enums.ValPriceType.ForwardPrice);
                PricerResult priceResult;
                if (PriceResults.ContainsKey(key))
                {
                    priceResult = PriceResults[key];
                }
                else if (IsHybrid(mappedId))
                {
                    priceResult = GetHybridIndexPrice(mappedId, date, Fast.Models.Enums.ValPriceType.ForwardPrice, (int IndexId, string Suffix) =>
                    {
                        if (!Indexes.ContainsKey(IndexId))
                        {
                            return new PriceDetail
                            {
                                PriceConverted = missingValue,
                                PriceOriginal = missingValue,
                                IsPosted = false
                            };
                        }
                        else if (IsHybrid(Indexes[IndexId].MappedIndexId))
                        {
                            // A token whose mapped index is itself hybrid is priced by recursion,
                            // and the nested result is cached under its own key.
                            PricerResult priceResult = GetForwardPrice(Indexes[IndexId].MappedIndexId, date);
                            return new PriceDetail
                            {
                                PriceConverted = priceResult.Price,
                                IsPosted = priceResult.IsPosted,
                                PriceDate = DateOnly.MinValue,
                                PriceOriginal = priceResult.Price,
                                MappedIndexId = IsIndexMapped(IndexId) ? Indexes[IndexId].MappedIndexId : null
                            };
                        }
                        else
                        {
                            // The token's own suffix is kept, while the curve lookup uses the
                            // mapped id.
                            PriceDetail priceDetail = GetForwardCurvePrice(Indexes[IndexId].MappedIndexId, Suffix, date);
                            if (IsIndexMapped(IndexId))
                            {
                                priceDetail.MappedIndexId = Indexes[IndexId].MappedIndexId;
                            }
                            return priceDetail;
                        }
                    });
                    // These flags are set on the instance the equation cache holds, so the cached
                    // entry carries them as well.
                    priceResult.IsMonthly = true;
                    priceResult.IsPosted = false;
                }
                else
                {
                    priceResult = new PricerResult
                    {
                        IsMonthly = true,
                    };
                    // The mapped id drives the lookup, while the detail below reports the
                    // requested id.
                    PriceDetail priceDetail = GetForwardCurvePrice(mappedId, string.Empty, date);
                    priceResult.Price = priceDetail.PriceConverted;
                    if (includeIndexDetails)
                    {
                        priceDetail.IndexId = indexId;
                        if (IsIndexMapped(indexId))
                        {
                            priceDetail.MappedIndexId = Indexes[indexId].MappedIndexId;
                        }
                        priceResult.FirstIndexDetail.Items.Add(priceDetail);
                    }
                }
                PriceResults.TryAdd(key, priceResult);
                return priceResult;
            }

            /// <summary>
            /// Prices a free-standing equation with posted prices as of date. Plain tokens take
            /// only the posted price, with the daily same-month fallback and no forward fallback.
            /// Hybrid tokens go through GetPostedOrForwardPrice and can fall back to the curve. A
            /// blank equation prices as "0", that is 0. Results are cached by equation text and
            /// date.
            /// </summary>
            public PricerResult GetEquationPostedOrForwardPrice(string equation, DateOnly date)
            {
                if (string.IsNullOrWhiteSpace(equation))
                {
                    equation = "0";
                }
                if (date == DateOnly.MinValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(date));
                }
                return GetHybridEquationPrice(equation, date, Fast.Models.Enums.ValPriceType.PostedOrForwardPrice, (int IndexId, string Suffix) =>
                {
                    if (!Indexes.ContainsKey(IndexId))
                    {
                        return new PriceDetail
                        {
                            PriceConverted = missingValue,
                            PriceOriginal = missingValue
                        };
                    }
                    else if (IsHybrid(IndexId))
                    {
                        PricerResult priceResult = GetPostedOrForwardPrice(IndexId, date);
                        return new PriceDetail
                        {
                            PriceConverted = priceResult.Price,
                            IsPosted = priceResult.IsPosted,
                            PriceDate = DateOnly.MinValue,
                            PriceOriginal = priceResult.Price
                        };
                    }
                    else
                    {
                        // Plain tokens read their own id here, not MappedIndexId.
                        return GetDailyOrMonthlyPrice(false, IndexId, Suffix, date);
                    }
                });
            }

            /// <summary>
            /// Takes the posted price first. When it is missing, the forward price of the same
            /// index is used and IsPosted is set false. A monthly index does not fall back to an
            /// earlier month. A hybrid counts as posted or missing as a whole at this level, while
            /// each nested hybrid token falls back on its own.
            /// </summary>
            public PricerResult GetPostedOrForwardPrice(int indexId, DateOnly date)
            {
                if (indexId < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(indexId));
                }
                if (date == DateOnly.MinValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(date));
                }
                PricerResult priceResult;
                ValPriceKey key = new ValPriceKey(indexId, date, Fast.Models.Enums.ValPriceType.PostedOrForwardPrice);
                if (PriceResults.ContainsKey(key))
                {
                    // Returned as stored: the fallback below would mark a cached forward price
                    // as posted.
                    return PriceResults[key];
                }
                else if (IsHybrid(indexId))
                {
                    priceResult = GetHybridIndexPrice(indexId, date, Fast.Models.Enums.ValPriceType.PostedOrForwardPrice, (int IndexId, string Suffix) =>
                    {
                        if (!Indexes.ContainsKey(IndexId))
                        {
                            return new PriceDetail
                            {
                                PriceConverted = missingValue,
                                PriceOriginal = missingValue
                            };
                        }
                        else if (IsHybrid(IndexId))
                        {
                            PricerResult priceResult = GetPostedOrForwardPrice(IndexId, date);
                            return new PriceDetail
                            {
                                PriceConverted = priceResult.Price,
                                IsPosted = priceResult.IsPosted,
                                PriceDate = DateOnly.MinValue,
                                PriceOriginal = priceResult.Price
                            };
                        }
                        else
                        {
                            return GetDailyOrMonthlyPrice(false, IndexId, Suffix, date);
                        }
                    });
                }
                else
                {
                    priceResult = new PricerResult
                    {
                        IsMonthly = Indexes[indexId].IsMonthly
                    };
                    // Passing false sends a monthly index with no price for its month to the
                    // forward curve, not to an older month.
                    PriceDetail priceDetail = GetDailyOrMonthlyPrice(false, indexId, string.Empty, date);
                    priceResult.Price = priceDetail.PriceConverted;
                    if (includeIndexDetails)
                    {
                        priceDetail.IndexId = indexId;
                        priceResult.FirstIndexDetail.Items.Add(priceDetail);
                    }
                }
                if (IsMissingPrice(priceResult.Price))
                {
                    // GetForwardPrice maps the id itself, so a published index falls back to its
                    // internal index's curve.
                    PricerResult forwardResult = GetForwardPrice(indexId, date);
                    // A new result, so a hybrid's cached posted result keeps its missing price.
                    priceResult = new PricerResult { IsMonthly = priceResult.IsMonthly, PriceParts = priceResult.PriceParts, FirstIndexDetail = priceResult.FirstIndexDetail, SecondIndexDetail = priceResult.SecondIndexDetail };
                    // When the index maps to a different id and either side is hybrid, the forward
                    // details go into SecondIndexDetail beside the posted attempt. Otherwise they
                    // replace FirstIndexDetail.
                    if (indexId != Indexes[indexId].MappedIndexId
                        && (IsHybrid(indexId) || IsHybrid(Indexes[indexId].MappedIndexId)))
                    {
                        priceResult.SecondIndexDetail = forwardResult.FirstIndexDetail;
                    }
                    else
                    {
                        priceResult.FirstIndexDetail = forwardResult.FirstIndexDetail;
                    }
                    priceResult.Price = forwardResult.Price;
                    priceResult.IsPosted = false;
                }
                else
                {
                    priceResult.IsPosted = true;
                }
                // The stored result holds the fallback outcome, so a later call returns it
                // unchanged through the early return.
                PriceResults.TryAdd(key, priceResult);
                return priceResult;
            }

            /// <summary>
            /// Latest posted price, with no forward fallback. Daily indexes fall back within the
            /// month, and monthly indexes fall back to the latest earlier month. IsPosted is true
            /// whenever a price was found, and results are cached per index and date.
            /// </summary>
            public PricerResult GetMostRecentPostedPrice(int indexId, DateOnly date)
            {
                if (indexId < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(indexId));
                }
                if (date == DateOnly.MinValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(date));
                }

                PricerResult priceResult;
                ValPriceKey key = new ValPriceKey(indexId, date, Fast.Models.Enums.ValPriceType.MostRecentPostedPrice);
                if (PriceResults.ContainsKey(key))
                {
                    priceResult = PriceResults[key];
                }
                else if (IsHybrid(indexId))
                {
                    priceResult = GetHybridIndexPrice(indexId, date, Fast.Models.Enums.ValPriceType.MostRecentPostedPrice, (int IndexId, string Suffix) =>
                    {
                        if (!Indexes.ContainsKey(IndexId))
                        {
                            return new PriceDetail
                            {
                                PriceConverted = missingValue,
                                PriceOriginal = missingValue
                            };
                        }
                        else if (IsHybrid(IndexId))
                        {
                            PricerResult priceResult = GetMostRecentPostedPrice(IndexId, date);
                            return new PriceDetail
                            {
                                PriceConverted = priceResult.Price,
                                IsPosted = priceResult.IsPosted,
                                PriceDate = DateOnly.MinValue,
                                PriceOriginal = priceResult.Price
                            };
                        }
                        else
                        {
                            // Passing true lets monthly tokens use an earlier month when their own
                            // month has no price.
                            return GetDailyOrMonthlyPrice(true, IndexId, Suffix, date);
                        }
                    });
                }
                else
                {
                    priceResult = new PricerResult
                    {
                        IsMonthly = Indexes[indexId].IsMonthly
                    };
                    PriceDetail priceDetail = GetDailyOrMonthlyPrice(true, indexId, string.Empty, date);
                    priceResult.Price = priceDetail.PriceConverted;
                    if (includeIndexDetails)
                    {
                        priceDetail.IndexId = indexId;
                        priceResult.FirstIndexDetail.Items.Add(priceDetail);
                    }
                }
                priceResult.IsPosted = !IsMissingPrice(priceResult.Price);
                PriceResults.TryAdd(key, priceResult);
                return priceResult;
            }

            /// <summary>
            /// Posted price only: never forward and never an earlier month. Results are not stored
            /// in PriceResults, so each plain-index call looks the price up again.
            /// </summary>
            public PricerResult GetPostedPrice(int indexId, DateOnly date)
            {
                if (indexId < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(indexId));
                }
                if (date == DateOnly.MinValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(date));
                }

                PricerResult pricerResult;
                if (IsHybrid(indexId))
                {
                    pricerResult = GetHybridIndexPrice(indexId, date, Fast.Models.Enums.ValPriceType.PostedOrForwardPrice, (int IndexId, string Suffix) =>
                    {
                        if (!Indexes.ContainsKey(IndexId))
                        {
                            return new PriceDetail
                            {
                                PriceConverted = missingValue,
                                PriceOriginal = missingValue
                            };
                        }
                        else if (IsHybrid(IndexId))
                        {
                            PricerResult priceResult = GetPostedPrice(IndexId, date);
                            return new PriceDetail
                            {
                                PriceConverted = priceResult.Price,
                                IsPosted = priceResult.IsPosted,
                                PriceDate = DateOnly.MinValue,
                                PriceOriginal = priceResult.Price
                            };
                        }
                        else
                        {
                            return GetDailyOrMonthlyPrice(false, IndexId, Suffix, date);
                        }
                    });
                }
                else
                {
                    pricerResult = new PricerResult
                    {
                        IsMonthly = Indexes[indexId].IsMonthly,
                        Price = GetDailyOrMonthlyPrice(false, indexId, string.Empty, date).PriceConverted
                    };
                }
                pricerResult.IsPosted = !IsMissingPrice(pricerResult.Price);
                return pricerResult;
            }

            /// <summary>
            /// Average of posted prices over the dates, converted once after averaging; an empty
            /// date set throws. dates is enumerated more than once, so a deferred sequence runs
            /// again each time. For a hybrid, each plain token is averaged and converted, and the
            /// equation is evaluated once on those averages. With A*B and both tokens priced 1 and
            /// 3, the result is 2*2 = 4, while the daily products 1 and 9 average 5.
            /// </summary>
            public PricerResult GetPostedAvgPrice(int indexId, IEnumerable<DateOnly> dates, bool skipMissingValues = false)
            {
                if (indexId < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(indexId));
                }
                if (dates.Any() == false)
                {
                    throw new ArgumentOutOfRangeException(nameof(dates));
                }

                PricerResult pricerResult;
                if (IsHybrid(indexId))
                {
                    // The hybrid equation of an average is not cached: its key would hold the first
                    // date only, and averages over other date sets would share one result.
                    pricerResult = GetHybridIndexPrice(indexId, dates.FirstOrDefault(), Fast.Models.Enums.ValPriceType.PostedAvgPrice, (int IndexId, string Suffix) =>
                    {
                        if (!Indexes.ContainsKey(IndexId))
                        {
                            return new PriceDetail
                            {
                                PriceConverted = missingValue,
                                PriceOriginal = missingValue,
                                IsPosted = false
                            };
                        }
                        else if (IsHybrid(IndexId))
                        {
                            // The nested hybrid averages over the same dates and returns one
                            // converted value for its token.
                            PricerResult priceResult = GetPostedAvgPrice(IndexId, dates);
                            return new PriceDetail
                            {
                                PriceConverted = priceResult.Price,
                                IsPosted = priceResult.IsPosted,
                                PriceDate = DateOnly.MinValue,
                                PriceOriginal = priceResult.Price
                            };
                        }
                        else
                        {
                            PriceDetail priceDetail = new PriceDetail { PriceConverted = missingValue, PriceOriginal = missingValue };
                            // The token's prices are averaged in their own unit and converted once
                            // with that token's unit.
                            var avgOfNonConvertedPrices = GetAvgOfNonConvertedPrices(IndexId, Suffix, dates, skipMissingValues);
                            if (!IsMissingPrice(avgOfNonConvertedPrices))
                            {
                                priceDetail.PriceOriginal = avgOfNonConvertedPrices;
                                priceDetail.PriceConverted = ConvertPrice(indexPriceUnits[IndexId], priceDetail.PriceOriginal);
                            }
                            return priceDetail;
                        }
                    });
                }
                else
                {
                    pricerResult = new PricerResult
                    {
                        IsMonthly = Indexes[indexId].IsMonthly,
                        Price = missingValue
                    };
                    // Skipped days follow skipMissingValues, so with it set a partly posted range
                    // still gives a price.
                    double? avgOfNonConvertedPrices = GetAvgOfNonConvertedPrices(indexId, string.Empty, dates, skipMissingValues);
                    if (!IsMissingPrice(avgOfNonConvertedPrices))
                    {
                        pricerResult.Price = avgOfNonConvertedPrices;
                        pricerResult.Price = ConvertPrice(indexPriceUnits[indexId], pricerResult.Price);
                    }
                }
                pricerResult.IsPosted = !IsMissingPrice(pricerResult.Price);
                return pricerResult;
            }

            /// <summary>
            /// Always throws. The message names the product by its ProductCategory member when
            /// productId matches one, and as "ID n" otherwise.
            /// </summary>
            public static void ThrowFuturesDefaultException(int productId)
            {
                string productName = Enum.GetName(typeof(Fast.Models.Enums.ProductCategory), productId) ?? $"ID {productId}";
                throw new Exception($"Could not find the futures default index for product {productName}.  Please set one up for this product in the database.");

            }
        }
    
}
