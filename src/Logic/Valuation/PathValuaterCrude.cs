/*
 * Builds crude oil path valuation rows, each pairing a receipt side with a delivery side, and
 * prices them from deals, actuals, contracts and quality bank data. GetValuationValues is the only
 * public entry point: it loads seven data sets concurrently, joins single-leg noms with multi-leg
 * noms rebuilt by walking transfer chains back from a market, and collapses them to one row per
 * month and id set. A fixed series of setters then fills volumes, contract links, prices, pipe
 * loss, quality bank rates, adjustments, overrides and invoice figures on the same row objects,
 * each reading what earlier steps wrote. The valParams, rateCalculator and common fields are reset
 * on each call and shared by the helpers.
 */
using Fast.Database.Models;
using Fast.Logic.RateControl;
using Fast.Shared;

using Microsoft.EntityFrameworkCore;

using System.Text;

namespace Fast.Logic.Valuation
{
    /// <summary>
    /// Instances keep per-call state in fields, so overlapping calls on one instance would
    /// overwrite each other's parameters and calculator.
    /// </summary>
    public class PathValuaterCrude
    {
        /// <summary>
        /// Replaced by the caller's object at the start of each call; later steps sort its ranges
        /// and change its filters in place, so the caller sees those changes.
        /// </summary>
        private ValParams valParams = new();
        private readonly Dictionary<(int?, DateOnly, int, int, bool, bool), decimal> transPipeRateCache = [];
        private readonly Dictionary<(int?, DateOnly, int, int), decimal> transFuelPercentCache = [];
        /// <summary>
        /// A receipt deal number starting with this prefix marks where the backward walk in
        /// GetMultiLegNoms stops and builds a combined row.
        /// </summary>
        private const string ticketNumPrefix = "CRO";
        /// <summary>
        /// Both this field and common are assigned at the start of each call; the null!
        /// initializers only hold until then.
        /// </summary>
        private RateCalculator rateCalculator = null!;
        private readonly Product product = Product.CrudeOil;
        private PathValuaterCommon common = null!;


        /// <summary>
        /// Returns one row per month and receipt/delivery id set, valued for the position ranges in
        /// valParams; throws when no range is given.
        /// </summary>
        public async Task<List<PathValuationResult>> GetValuationValues(ValParams valParams)
        {
            this.valParams = valParams;
            if (valParams.PositionDateRanges.Count == 0)
            {
                throw new Exception("Valuation requires a position date range");
            }
            // The calculator and common must exist before GetMultiLegNoms and
            // SetTransportAdjustments use them. SetDefaultValParams must run before the loads
            // start, since the loaders read the sorted ranges and the deal load reads the product
            // ids.
            rateCalculator = await RateCalculator.GetInstanceAsync(product);
            common = new(rateCalculator);
            SetDefaultValParams();

            // Each loader opens its own database context, which lets the queries run at once; a
            // single EF Core context does not allow concurrent operations. The deal load clears
            // the BuySell, counterparty and pipeline filters on the shared valParams, while the
            // path and actual loaders read only the position ranges.
            var getActualsTask = GetRecentActualsByKeyAsync();
            var getSingleLegNomsTask = GetSingleLegNomsAsync();
            var getTransfersTask = GetTransfersThatEndWithMarketsAsync();
            var getAllTransferNomsTask = GetAllTransferNomsByKeyAsync();
            var getDealValsTask = GetDealValsAsync();
            var getContractDataTask = GetContractDataAsync();
            var getQualityBankDataTask = GetQualityBankDataAsync();

            // The contract and quality bank tasks are not in this WhenAll but are awaited just
            // below, so all seven finish before any setter runs.
            await Task.WhenAll([getActualsTask, getSingleLegNomsTask, getTransfersTask, getAllTransferNomsTask, getDealValsTask]);

            var actualsDic = await getActualsTask;
            var singleLegNoms = await getSingleLegNomsTask;
            var transfersThatEndWithMarkets = await getTransfersTask;
            var allTransferNomsDic = await getAllTransferNomsTask;
            var dealVals = await getDealValsTask;
            var contractData = await getContractDataTask;
            var qualityBankData = await getQualityBankDataTask;

            // Multi-leg rows need the actuals to build each leg's transport item, so they are
            // built only after every load has finished.
            var multiLegNoms = GetMultiLegNoms(transfersThatEndWithMarkets, allTransferNomsDic, actualsDic);
            List<PathValuationResult> selectedPathVals = new(singleLegNoms.Count + multiLegNoms.Count);
            selectedPathVals.AddRange(singleLegNoms);
            selectedPathVals.AddRange(multiLegNoms);
            // Grouping comes before every setter, so prices, overrides and invoice figures are
            // applied once per monthly row rather than per day.
            selectedPathVals = GroupByMonth(selectedPathVals);

            // Order matters. Volumes feed the quality bank amounts. Contract ids feed the quality
            // bank and pipe loss lookups. Contract prices supply the crude price parts that pipe
            // loss uses. Pipe loss and quality bank rates feed the price adjustments. Overrides
            // then replace computed values before the transport and invoice steps.
            SetFinalVolumes(selectedPathVals, actualsDic);
            SetDealContractValues(selectedPathVals, contractData);
            SetMiscDealValues(selectedPathVals, dealVals);
            SetQualityBankValues(selectedPathVals, qualityBankData);
            SetContractPrices(selectedPathVals, dealVals);
            SetPipeLossValues(selectedPathVals, contractData);
            SetPriceAdjustments(selectedPathVals, dealVals);
            SetOverrideValues(selectedPathVals, actualsDic);

            // Runs after the overrides and before the invoice values, which subtract
            // ReceiptTransportTotal.
            common.SetTransportAdjustments(selectedPathVals);

            SetInvoiceValues(selectedPathVals, contractData);

            return selectedPathVals;
        }


        /// <summary>
        /// Holds the two contract data sets loaded by GetContractDataAsync: deal-to-contract links,
        /// and all crude contract terms with their points.
        /// </summary>
        private class ContractData
        {
            public required Dictionary<int, DealContractData> DealToContractDict { get; set; }
            public required IEnumerable<ContractCrude> ContractCrudes { get; set; }
        }

        /// <summary>
        /// Contract id and both contract numbers for one deal, copied onto path rows by
        /// SetDealContractValues.
        /// </summary>
        private class DealContractData
        {
            public DealContractData(int contractId, string ourContractNum, string theirContractNum)
            {
                ContractId = contractId;
                OurContractNum = ourContractNum;
                TheirContractNum = theirContractNum;
            }

            public int ContractId { get; set; }
            public string OurContractNum { get; set; }
            public string TheirContractNum { get; set; }
        }

        /// <summary>
        /// Runs two queries one after the other, each on its own context. Deals link to contracts
        /// where NettingContractNumber equals ContractNum, and deals with no netting number are
        /// dropped. ToDictionaryAsync throws on a repeated deal id, so a netting number that
        /// matches two contracts with different info stops the whole valuation.
        /// </summary>
        private static async Task<ContractData> GetContractDataAsync()
        {
            Dictionary<int, DealContractData> dealContractDataDic;

            using (var db = ProgramShared.CreateContext())
            {
                dealContractDataDic = await db.Deals
                    .Join(db.Contracts, d => d.NettingContractNumber, c => c.ContractNum, (d, c) => new { d, c })
                    .Where(h => h.d.NettingContractNumber != null)
                    .Select(x => new { x.d.Id, Info = new DealContractData(x.c.Id, x.c.ContractNum, x.c.TheirContractNum) }).Distinct()
                    .ToDictionaryAsync(x => x.Id, x => x.Info);
            }

            List<ContractCrude> contractCrudes;

            using (var db = ProgramShared.CreateContext())
            {
                // Every crude contract term is loaded with its points, newest effective date
                // first; SetPipeLossValues filters this list in memory for each row.
                contractCrudes = await db.ContractCrudes.AsNoTracking()
                    .Include(x => x.ContractCrudePoints)
                    .OrderByDescending(q => q.EffectiveDate).ToListAsync();
            }

            return new ContractData
            {
                DealToContractDict = dealContractDataDic,
                ContractCrudes = contractCrudes,
            };
        }

        /// <summary>
        /// Loads every quality bank adjustment whose AsOfDate is today or earlier, with its
        /// details, newest first; later-dated entries never count. SetQualityBankValues picks from
        /// this list by contract and month.
        /// </summary>
        private static async Task<IEnumerable<QualityBankAdjustment>> GetQualityBankDataAsync()
        {
            var today = Util.ToDateOnly(DateTime.Today);
            using var db = ProgramShared.CreateContext();
            return await db.QualityBankAdjustments
                .Include(x => x.QualityBankAdjustmentDetails)
                .Where(q => q.AsOfDate <= today)
                .OrderByDescending(q => q.AsOfDate)
                .AsNoTracking()
                .ToListAsync();
        }


        /// <summary>
        /// Copies the deal's contract price and its four crude components onto the receipt side,
        /// and the delivery version below does the same for the delivery side. SetPipeLossValues
        /// later sums the four components as the reference price.
        /// </summary>
        private static void SetReceiptContractPrices(PathValuationResult pathVal, ValuationResult val)
        {
            pathVal.ReceiptContractPrice = (decimal)val.ContractPrice;
            pathVal.ReceiptCrudeBasePrice = (decimal)val.CrudeBasePrice;
            pathVal.ReceiptCrudeRollPrice = (decimal)val.CrudeRollPrice;
            pathVal.ReceiptCrudeArgusAdj1 = (decimal)val.CrudeArgusAdj1;
            pathVal.ReceiptCrudeArgusAdj2 = (decimal)val.CrudeArgusAdj2;
        }

        private static void SetDeliveryContractPrices(PathValuationResult pathVal, ValuationResult val)
        {
            pathVal.DeliveryContractPrice = (decimal)val.ContractPrice;
            pathVal.DeliveryCrudeBasePrice = (decimal)val.CrudeBasePrice;
            pathVal.DeliveryCrudeRollPrice = (decimal)val.CrudeRollPrice;
            pathVal.DeliveryCrudeArgusAdj1 = (decimal)val.CrudeArgusAdj1;
            pathVal.DeliveryCrudeArgusAdj2 = (decimal)val.CrudeArgusAdj2;
        }

        /// <summary>
        /// Price adjustment is the deal's basis plus premium or discount, plus the pipe loss rate
        /// and deduct (zero when null) and the quality bank rate already set on the row. Example:
        /// basis 0.5, premium -0.2, PLA -0.14, deduct -1.5 and QB -0.15 give -1.49. Rows missing
        /// either deal id are skipped, and a side with no deal valuation for that Day keeps its
        /// earlier value.
        /// </summary>
        private static void SetPriceAdjustments(List<PathValuationResult> pathVals, Dictionary<(int, DateOnly), ValuationResult> dealVals)
        {
            foreach (var pathVal in pathVals)
            {
                // Get price data
                if (pathVal.ReceiptDealId != null)
                {
                    if (pathVal.DeliveryDealId != null)
                    {
                        (int, DateOnly) receiptKey = new(pathVal.ReceiptDealId!.Value, pathVal.Day);
                        // After grouping, Day is the first of the month, so this key matches only
                        // a valuation whose PositionStartDate equals that first day.
                        if (dealVals.TryGetValue(receiptKey, out var receiptVal))
                        {
                            pathVal.ReceiptPriceAdj = (decimal)(receiptVal.BasisPrice + receiptVal.PremOrDisc)
                                + (pathVal.ReceiptPlaRate ?? decimal.Zero)
                                + (pathVal.ReceiptPlaDeduct ?? decimal.Zero)
                                + pathVal.ReceiptQbRate;
                        }

                        (int, DateOnly) deliveryKey = new(pathVal.DeliveryDealId!.Value, pathVal.Day);
                        if (dealVals.TryGetValue(deliveryKey, out var deliveryVal))
                        {
                            pathVal.DeliveryPriceAdj = (decimal)(deliveryVal.BasisPrice + deliveryVal.PremOrDisc)
                                + (pathVal.DeliveryPlaRate ?? decimal.Zero)
                                + (pathVal.DeliveryPlaDeduct ?? decimal.Zero)
                                + pathVal.DeliveryQbRate;
                        }

                        // Netback rows take the delivery adjustment on the receipt side too,
                        // replacing the receipt value just computed.
                        if (pathVal.IsNetback)
                        {
                            pathVal.ReceiptPriceAdj = pathVal.DeliveryPriceAdj;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies each side's base or swing text from its deal valuation; like the other deal
        /// setters, it acts only when both deal ids are set.
        /// </summary>
        private static void SetMiscDealValues(List<PathValuationResult> pathVals, Dictionary<(int, DateOnly), ValuationResult> dealVals)
        {
            foreach (var pathVal in pathVals)
            {
                // Get price data
                if (pathVal.ReceiptDealId != null)
                {
                    if (pathVal.DeliveryDealId != null)
                    {
                        (int, DateOnly) receiptKey = new(pathVal.ReceiptDealId!.Value, pathVal.Day);
                        if (dealVals.TryGetValue(receiptKey, out var receiptVal))
                        {
                            pathVal.ReceiptBaseOrSwing = receiptVal.BaseOrSwingText;
                        }

                        (int, DateOnly) deliveryKey = new(pathVal.DeliveryDealId!.Value, pathVal.Day);
                        if (dealVals.TryGetValue(deliveryKey, out var deliveryVal))
                        {
                            pathVal.DeliveryBaseOrSwing = deliveryVal.BaseOrSwingText;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills both sides' contract price parts from the deal valuations for the row's month key.
        /// Netback rows then carry the delivery contract price on the receipt side, with no receipt
        /// transport.
        /// </summary>
        private static void SetContractPrices(List<PathValuationResult> pathVals, Dictionary<(int, DateOnly), ValuationResult> dealVals)
        {
            foreach (var pathVal in pathVals)
            {
                // Get price data
                if (pathVal.ReceiptDealId != null)
                {
                    if (pathVal.DeliveryDealId != null)
                    {
                        (int, DateOnly) receiptKey = new(pathVal.ReceiptDealId!.Value, pathVal.Day);
                        if (dealVals.TryGetValue(receiptKey, out var receiptVal))
                        {
                            SetReceiptContractPrices(pathVal, receiptVal);
                        }

                        (int, DateOnly) deliveryKey = new(pathVal.DeliveryDealId!.Value, pathVal.Day);
                        if (dealVals.TryGetValue(deliveryKey, out var deliveryVal))
                        {
                            SetDeliveryContractPrices(pathVal, deliveryVal);
                        }

                        if (pathVal.IsNetback)
                        {
                            pathVal.ReceiptContractPrice = pathVal.DeliveryContractPrice;
                            pathVal.ReceiptTransportTotal = decimal.Zero; // SPREAD APP!!
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Saved actuals take precedence over computed values: each non-null field replaces its
        /// value and sets its overridden flag, and a null field leaves the computed value in place.
        /// The receipt actual uses type 1 and the delivery actual type -1, both keyed by the row's
        /// supply nom, market nom and last transfer deal ids. Only the receipt side carries
        /// transport rate and meter overrides.
        /// </summary>
        private static void SetOverrideValues(List<PathValuationResult> pathVals, Dictionary<(int, int, int, int?), PathValuaterCommon.ActualItem> actualsDic)
        {
            foreach (var pathVal in pathVals)
            {
                var receiptActualKey = (1, pathVal.SupplyNomId, pathVal.MarketNomId, pathVal.LastTransferDealId);
                if (actualsDic.TryGetValue(receiptActualKey, out var receiptActual))
                {
                    if (receiptActual.TransportRate != null)
                    {
                        pathVal.ReceiptTransportTotal = receiptActual.TransportRate.Value;
                        pathVal.IsReceiptTransportOverridden = true;
                    }

                    if (receiptActual.Price != null)
                    {
                        pathVal.ReceiptContractPrice = receiptActual.Price.Value;
                        pathVal.IsReceiptContractPriceOverridden = true;
                    }

                    if (receiptActual.Adder != null)
                    {
                        pathVal.ReceiptPriceAdj = receiptActual.Adder.Value;
                        pathVal.IsReceiptPriceAdjOverridden = true;
                    }

                    if (receiptActual.Adjustment != null)
                    {
                        pathVal.ReceiptAdjustment = receiptActual.Adjustment.Value;
                        pathVal.IsReceiptAdjustmentOverridden = true;
                    }

                    if (receiptActual.ActualFee != null)
                    {
                        pathVal.ReceiptActualFee = receiptActual.ActualFee.Value;
                        pathVal.IsReceiptActualFeeOverridden = true;
                    }

                    // The meter name is copied with its id, so both always come from the same
                    // actual.
                    if (receiptActual.TneMeterId != null)
                    {
                        pathVal.TneMeterId = receiptActual.TneMeterId;
                        pathVal.TneMeter = receiptActual.TneMeterName;
                    }
                }

                var deliveryActualKey = (-1, pathVal.SupplyNomId, pathVal.MarketNomId, pathVal.LastTransferDealId);
                if (actualsDic.TryGetValue(deliveryActualKey, out var deliveryActual))
                {
                    if (deliveryActual.Price != null)
                    {
                        pathVal.DeliveryContractPrice = deliveryActual.Price.Value;
                        pathVal.IsDeliveryContractPriceOverridden = true;
                    }

                    if (deliveryActual.Adder != null)
                    {
                        pathVal.DeliveryPriceAdj = deliveryActual.Adder.Value;
                        pathVal.IsDeliveryPriceAdjOverridden = true;
                    }

                    if (deliveryActual.Adjustment != null)
                    {
                        pathVal.DeliveryAdjustment = deliveryActual.Adjustment.Value;
                        pathVal.IsDeliveryAdjustmentOverridden = true;
                    }

                    if (deliveryActual.ActualFee != null)
                    {
                        pathVal.DeliveryActualFee = deliveryActual.ActualFee.Value;
                        pathVal.IsDeliveryActualFeeOveridden = true;
                    }
                }
            }
        }

        
        /// <summary>
        /// Loads actuals whose supply nom date falls in the position ranges. It keeps one per
        /// actual type, supply nom, market nom and last transfer key, the one with the latest
        /// SaveDate, so no key repeats in the dictionary. The key shape matches the tuples built in
        /// SetFinalVolumes and SetOverrideValues.
        /// </summary>
        private async Task<Dictionary<(int, int, int, int?), PathValuaterCommon.ActualItem>> GetRecentActualsByKeyAsync()
        {
            using var db = ProgramShared.CreateContext();
            var query = db.CrudeActuals.AsNoTracking()
                .OrderByDescending(x => x.SupplyNom.Date)
                .ThenByDescending(x => x.LastUpdate)
                .Select(x => new PathValuaterCommon.ActualItem
                {
                    Date = x.SupplyNom.Date,
                    ActualTypeId = x.ActualTypeId,
                    SupplyNomId = x.SupplyNomId,
                    MarketNomId = x.MarketNomId,
                    LastTransferId = x.LastTransferId,
                    Volume = x.Volume,
                    Price = x.Price,
                    Adder = x.Adder,
                    ActualFee = x.ActualFee,
                    Adjustment = x.Adjustment,
                    TransportRate = x.TransportRate,
                    IsLinked = x.IsLinked,
                    SavedBy = x.SavedBy,
                    SaveDate = x.SaveDate,
                    TneMeterId = x.TneMeterId,
                    TneMeterName = x.TneMeter == null ? null : x.TneMeter.Name
                });

            // The range filter applies to the projected Date, which is the supply nom's date.
            query = GetActualQueryWithFilters(query, valParams);

            return await query.GroupBy(q => new
            {
                q.ActualTypeId,
                q.SupplyNomId,
                q.MarketNomId,
                q.LastTransferId
            }).Select(g => g.OrderByDescending(x => x.SaveDate).First())
                .ToDictionaryAsync(x => (x.ActualTypeId, x.SupplyNomId, x.MarketNomId, x.LastTransferId));
        }

        /// <summary>
        /// Builds the range predicate from valParams on the Date property and adds it as a Where.
        /// </summary>
        private IQueryable<PathValuaterCommon.ActualItem> GetActualQueryWithFilters(IQueryable<PathValuaterCommon.ActualItem> query,
            ValParams valParams)
        {
            var expression = Util.Date.GetDateRangeExpression<PathValuaterCommon.ActualItem>(valParams.PositionDateRanges, "Date");

            query = query.Where(expression);

            return query;
        }

        /// <summary>
        /// Rows from the packaged combined noms SQL function for crude, limited to the position
        /// ranges. These are added to the result directly, without any chain walk.
        /// </summary>
        private async Task<List<PathValuationResult>> GetSingleLegNomsAsync()
        {
            using var db = ProgramShared.CreateContext();
            var query = db.PathValuationResultsCrude.FromSql(
                Queries.Valuation.Paths.paths_FnGetPackagedCombinedNoms(product)).AsNoTracking();

            query = GetPathQueryWithFilters(query, valParams);

            return await query.ToListAsync();
        }

        /// <summary>
        /// Transfer rows whose delivery side is a market; each one is the starting point of a
        /// backward walk in GetMultiLegNoms.
        /// </summary>
        private async Task<List<PathValuationResult>> GetTransfersThatEndWithMarketsAsync()
        {
            using var db = ProgramShared.CreateContext();
            var query = db.PathValuationResultsCrude.FromSql(
                Queries.Valuation.Paths.paths_FnGetPackagedCombinedDeliveryTransfers(product)).AsNoTracking();

            query = GetPathQueryWithFilters(query, valParams);
            return await query.ToListAsync();
        }

        /// <summary>
        /// All transfer rows, keyed by Day and delivery deal number so the walk can find the
        /// transfer that delivered into a given receipt deal. ToDictionaryAsync throws if two rows
        /// share a day and a delivery deal.
        /// </summary>
        private async Task<Dictionary<(DateOnly, string), PathValuationResult>> GetAllTransferNomsByKeyAsync()
        {
            using var db = ProgramShared.CreateContext();
            var query = db.PathValuationResultsCrude.FromSql(
                Queries.Valuation.Paths.paths_FnGetPackagedCombinedTransfers(product))
                .AsNoTracking();

            query = GetPathQueryWithFilters(query, valParams);
            return await query.ToDictionaryAsync(x => (x.Day, x.DeliveryDeal), x => x);
        }

        /// <summary>
        /// Filters on the Day column with the expression Util builds from the position ranges.
        /// </summary>
        private IQueryable<PathValuationResult> GetPathQueryWithFilters(IQueryable<PathValuationResult> query,
            ValParams valParams)
        {
            var periodRangeExpression = Util.Date.GetDateRangeExpression<PathValuationResult>(valParams.PositionDateRanges, "Day");

            query = query.Where(periodRangeExpression);

            return query.AsNoTracking();
        }


        /// <summary>
        /// Forces settings this valuation depends on, whatever the caller passed. SOS deals are
        /// included and the basis flag is set false, while SetPriceAdjustments adds BasisPrice to
        /// the adjustment. Ranges are sorted by FromDate, and crude is added to the product ids if
        /// it is absent.
        /// </summary>
        private void SetDefaultValParams()
        {
            valParams.IncludeSosDeals = true;
            valParams.IncludeBasisInContractPrice = false;
            valParams.PositionDateRanges = valParams.PositionDateRanges.OrderBy(x => x.FromDate).ToList();

            if (!valParams.ProductIds.Contains((int)product))
            {
                valParams.ProductIds.Add((int)product);
            }
        }


        /// <summary>
        /// Values every deal for the ranges through Valuater, then keys the results by deal id and
        /// position start date, with a null deal id becoming 0. ToDictionary throws if two results
        /// share a key.
        /// </summary>
        private async Task<Dictionary<(int, DateOnly), ValuationResult>> GetDealValsAsync()
        {
            Valuater valer = new(null);
            valParams.BuySell = null;	// include both buys and sells
            valParams.CounterpartyIds = [];	// don't filter by counterparty
            valParams.PipelineIds = [];	// don't filter by pipeline

            var vals = await valer.GetValuationValues(valParams);
            return vals.ToDictionary(x => (x.DealId.GetValueOrDefault(), x.PositionStartDate), x => x)
                ?? new Dictionary<(int, DateOnly), ValuationResult>();
        }

        
        /// <summary>
        /// Rebuilds a full path for each transfer that ends at a market by following deals
        /// backward. Starting from the market row's receipt deal, it finds the transfer that
        /// delivered into that deal on the same day, gives it the volume received by the leg after
        /// it, and adds its transport item. It emits one combined row when the reached transfer's
        /// receipt deal has the prefix and the market row has nonzero delivery volume. When no
        /// transfer is found it stops and emits nothing.
        /// </summary>
        private List<PathValuationResult> GetMultiLegNoms(List<PathValuationResult> transfersThatEndWithMarkets,
            Dictionary<(DateOnly, string), PathValuationResult> allTransferNomsDic, 
            Dictionary<(int, int, int, int?), PathValuaterCommon.ActualItem> actualsDic)
        {
            List<PathValuationResult> multiLegNoms = new(transfersThatEndWithMarkets.Count);
            foreach (var nom in transfersThatEndWithMarkets)
            {
                bool isTransferIteratorValid = true;
                var receiptDealNum = nom.ReceiptDeal;
                DateOnly day = nom.Day;
                List<TransportItem> transports = [];
                // The market row's own leg comes first, so the transports are ordered from the
                // market back toward the source.
                transports.Add(common.GetTransportItem(nom, actualsDic));

                decimal precedentReceiptNomVol = nom.ReceiptNomVol;

                while (isTransferIteratorValid)
                {
                    var transferNomKey = (day, receiptDealNum);
                    if (allTransferNomsDic.TryGetValue(transferNomKey, out var transferNom))
                    {
                        // This writes onto the dictionary's own object, so the value stays for any
                        // later walk through the same transfer. Example: a market row receiving
                        // 1000 sets this transfer's delivery to 1000, and the transfer's receipt
                        // of 990 then goes to the next transfer found.
                        transferNom.DeliveryNomVol = precedentReceiptNomVol;
                        transports.Add(common.GetTransportItem(transferNom, actualsDic));
                        precedentReceiptNomVol = transferNom.ReceiptNomVol;

                        var isTransferNomTicketType = transferNom.ReceiptDeal.StartsWith(ticketNumPrefix);
                        // Checks the starting market row, not the transfer. With zero delivery
                        // volume the walk goes on past a prefixed deal, using that deal as the
                        // next key.
                        var isNomDeliveryNomValid = (nom.DeliveryNomVol != decimal.Zero);
                        if (isTransferNomTicketType && isNomDeliveryNomValid)
                        {
                            // The leg list is attached to the transfer row, so GetNewMultiLegNom
                            // copies it as the combined row's receipt transports.
                            transferNom.ReceiptTransports = transports;
                            var multiLegNom = GetNewMultiLegNom(transferNom, nom);
                            multiLegNoms.Add(multiLegNom);
                            isTransferIteratorValid = false;
                        }
                        else
                        {
                            // No stop yet: the transfer's receipt deal becomes the next delivery
                            // deal to look up.
                            receiptDealNum = transferNom.ReceiptDeal;
                        }
                    }
                    else
                    {
                        isTransferIteratorValid = false;
                    }
                }
            }

            return multiLegNoms;
        }

        /// <summary>
        /// Takes the receipt fields, ids, transports, flags and supply nom from the row where the
        /// walk stopped, and the delivery fields, market nom and Day from the market row.
        /// LastTransferDealId comes from the market row's receipt transfer deal, and together with
        /// the two nom ids it forms the key for actuals lookups.
        /// </summary>
        private static PathValuationResult GetNewMultiLegNom(PathValuationResult receiptNom, PathValuationResult deliveryNom)
        {
            return new PathValuationResult
            {
                // Common
                Day = deliveryNom.Day,

                // Receipt Info
                ReceiptDeal = receiptNom.ReceiptDeal,
                ReceiptInternalEntity = receiptNom.ReceiptInternalEntity,
                ReceiptCounterparty = receiptNom.ReceiptCounterparty,
                ReceiptCounterpartyShort = receiptNom.ReceiptCounterpartyShort,
                ReceiptDealPurpose = receiptNom.ReceiptDealPurpose,
                ReceiptPipe = receiptNom.ReceiptPipe,
                ReceiptPoint = receiptNom.ReceiptPoint,
                ReceiptMeter = receiptNom.ReceiptMeter,
                ReceiptPipeContract = receiptNom.ReceiptPipeContract,
                ReceiptNomVol = receiptNom.ReceiptNomVol,

                // Delivery Info
                DeliveryDeal = deliveryNom.DeliveryDeal,
                DeliveryInternalEntity = deliveryNom.DeliveryInternalEntity,
                DeliveryCounterparty = deliveryNom.DeliveryCounterparty,
                DeliveryCounterpartyShort = deliveryNom.DeliveryCounterpartyShort,
                DeliveryDealPurpose = deliveryNom.DeliveryDealPurpose,
                DeliveryPipe = deliveryNom.DeliveryPipe,
                DeliveryPoint = deliveryNom.DeliveryPoint,
                DeliveryMeter = deliveryNom.DeliveryMeter,
                DeliveryPipeContract = deliveryNom.ReceiptPipeContract,
                DeliveryNomVol = deliveryNom.DeliveryNomVol,

                // Receipt IDs
                ReceiptDealId = receiptNom.ReceiptDealId,
                ReceiptProductId = receiptNom.ReceiptProductId,
                ReceiptInternalEntityId = receiptNom.ReceiptInternalEntityId,
                ReceiptCounterpartyId = receiptNom.ReceiptCounterpartyId,
                ReceiptTransferDealId = receiptNom.ReceiptTransferDealId,
                ReceiptPipeId = receiptNom.ReceiptPipeId,
                ReceiptPointId = receiptNom.ReceiptPointId,
                ReceiptMeterId = receiptNom.ReceiptMeterId,
                ReceiptPipeContractId = receiptNom.ReceiptPipeContractId,
                ReceiptPortfolioId = receiptNom.ReceiptPortfolioId,

                // Delivery IDs
                DeliveryDealId = deliveryNom.DeliveryDealId,
                DeliveryProductId = deliveryNom.DeliveryProductId,
                DeliveryInternalEntityId = deliveryNom.DeliveryInternalEntityId,
                DeliveryCounterpartyId = deliveryNom.DeliveryCounterpartyId,
                DeliveryTransferDealId = deliveryNom.DeliveryTransferDealId,
                DeliveryPipeId = deliveryNom.DeliveryPipeId,
                DeliveryPointId = deliveryNom.DeliveryPointId,
                DeliveryMeterId = deliveryNom.DeliveryMeterId,
                DeliveryPipeContractId = deliveryNom.ReceiptPipeContractId,

                // Price and Transport Info
                ReceiptTransportTotal = receiptNom.ReceiptTransportTotal,
                ReceiptTransports = receiptNom.ReceiptTransports,

                // Other Info
                NonJurisdictional = receiptNom.NonJurisdictional,
                IsAgency = receiptNom.IsAgency,
                IsNetback = receiptNom.IsNetback,

                // Combined Key
                SupplyNomId = receiptNom.SupplyNomId,
                MarketNomId = deliveryNom.MarketNomId,
                LastTransferDealId = deliveryNom.ReceiptTransferDealId,

                // Other flags
                HasTransfers = true,
            };
        }

        
        // Deal-to-contract mappings

        private static void SetDealContractValues(List<PathValuationResult> pathVals, ContractData contractData)
        {
            // Each side gets its contract numbers and id when its deal has a netting contract
            // link. The contract ids set here gate the pipe loss and quality bank lookups later.
            foreach (var pathVal in pathVals)
            {
                if (pathVal.ReceiptDealId != null)
                {
                    if (contractData.DealToContractDict.TryGetValue(pathVal.ReceiptDealId!.Value, out var receiptContract))
                    {
                        pathVal.ReceiptInternalContractNum = receiptContract.OurContractNum;
                        pathVal.ReceiptCounterpartyContractNum = receiptContract.TheirContractNum;
                        pathVal.ReceiptDealContractId = receiptContract.ContractId;
                    }
                }

                if (pathVal.DeliveryDealId != null)
                {
                    if (contractData.DealToContractDict.TryGetValue(pathVal.DeliveryDealId!.Value, out var deliveryContract))
                    {
                        pathVal.DeliveryInternalContractNum = deliveryContract.OurContractNum;
                        pathVal.DeliveryCounterpartyContractNum = deliveryContract.TheirContractNum;
                        pathVal.DeliveryDealContractId = deliveryContract.ContractId;
                    }
                }
            }
        }


        /// <summary>
        /// An actual volume, when one is saved and non-null, replaces the nom volume on each side.
        /// After grouping, the lookup uses the representative row's nom ids, so a found actual
        /// replaces the monthly summed nom volume: a nom of 1000 with a receipt actual of 980 gives
        /// a ReceiptVol of 980.
        /// </summary>
        private static void SetFinalVolumes(List<PathValuationResult> pathVals, Dictionary<(int, int, int, int?), PathValuaterCommon.ActualItem> actualsDic)
        {
            foreach (var pathVal in pathVals)
            {
                var receiptActualKey = (1, pathVal.SupplyNomId, pathVal.MarketNomId, pathVal.LastTransferDealId);
                if (actualsDic.TryGetValue(receiptActualKey, out var receiptActual))
                {
                    pathVal.ReceiptActualVol = receiptActual.Volume;
                }

                var deliveryActualKey = (-1, pathVal.SupplyNomId, pathVal.MarketNomId, pathVal.LastTransferDealId);
                if (actualsDic.TryGetValue(deliveryActualKey, out var deliveryActual))
                {
                    pathVal.DeliveryActualVol = deliveryActual.Volume;
                }

                // Final Volumes
                pathVal.ReceiptVol = pathVal.ReceiptActualVol ?? pathVal.ReceiptNomVol;
                pathVal.DeliveryVol = pathVal.DeliveryActualVol ?? pathVal.DeliveryNomVol;
            }
        }

        /// <summary>
        /// Receipt purchase price is contract price plus adjustment, and the invoice price also
        /// subtracts the receipt transport total. Example: 70 + (-1.49) - 2 gives 66.51, and 1000
        /// units give 66510. Delivery has no transport term: its invoice price is contract price
        /// plus adjustment, times DeliveryVol.
        /// </summary>
        private static void SetInvoiceValues(List<PathValuationResult> pathVals, ContractData extraData)
        {
            foreach (var pathVal in pathVals)
            {
                pathVal.ReceiptPurchasePrice = pathVal.ReceiptContractPrice + pathVal.ReceiptPriceAdj;
                pathVal.ReceiptInvoicePrice = pathVal.ReceiptContractPrice + pathVal.ReceiptPriceAdj - pathVal.ReceiptTransportTotal; // SPREAD APP!!
                pathVal.ReceiptInvoiceAmount = pathVal.ReceiptInvoicePrice * pathVal.ReceiptVol;
                pathVal.DeliveryInvoicePrice = pathVal.DeliveryContractPrice + pathVal.DeliveryPriceAdj;
                pathVal.DeliveryInvoiceAmount = pathVal.DeliveryInvoicePrice * pathVal.DeliveryVol;
            }
        }


        /// <summary>
        /// Finds the crude contract term for the row's contract that lists the row's point and took
        /// effect by the first of the row's month, taking the latest. The reference price is the
        /// sum of the four crude price parts set by SetContractPrices. With no matching term, the
        /// allowance and differential are zero, which gives a zero rate and a zero deduct.
        /// </summary>
        private static void SetPipeLossValues(List<PathValuationResult> pathVals, ContractData extraData)
        {
            foreach (var pathVal in pathVals)
            {
                if (pathVal.ReceiptDealContractId != null)
                {
                    DateOnly month = Util.Date.FirstDayOfMonth(pathVal.Day);
                    ContractCrude? contract = extraData.ContractCrudes.Where(q =>
                        q.ContractId == pathVal.ReceiptDealContractId.GetValueOrDefault()
                        && q.ContractCrudePoints.Any(x => x.PointId == pathVal.ReceiptPointId.GetValueOrDefault())
                        && q.EffectiveDate <= month
                    ).OrderByDescending(q => q.EffectiveDate).FirstOrDefault();

                    decimal referenceLocationPrice = pathVal.ReceiptCrudeBasePrice + pathVal.ReceiptCrudeRollPrice +
                        pathVal.ReceiptCrudeArgusAdj1 + pathVal.ReceiptCrudeArgusAdj2;
                    decimal pipeLossPercentage = contract?.PipeLossAllowance ?? decimal.Zero;
                    decimal differential = contract?.Differential ?? decimal.Zero;
                    bool IsDiffBeforePipeLoss = contract?.IsDiffBeforePipeLoss ?? false;
                    // Example with reference 70, allowance 0.002 and differential 1.5: this branch
                    // gives rate -(68.5 * 0.002) = -0.137, percentage -0.137 / 70 and deduct -1.5.
                    // The other branch gives rate -0.14, percentage 0.002 and the same deduct. A
                    // zero reference leaves the percentage null here instead of dividing by zero.
                    if (IsDiffBeforePipeLoss)
                    {
                        pathVal.ReceiptPlaRate = ((referenceLocationPrice - differential) * pipeLossPercentage * -1);
                        pathVal.ReceiptPlaPercentage = referenceLocationPrice == decimal.Zero ? null : pathVal.ReceiptPlaRate / referenceLocationPrice;
                        pathVal.ReceiptPlaDeduct = differential * -1;
                    }
                    else
                    {
                        pathVal.ReceiptPlaRate = (referenceLocationPrice * pipeLossPercentage * -1);
                        pathVal.ReceiptPlaPercentage = pipeLossPercentage;
                        pathVal.ReceiptPlaDeduct = differential * -1;
                    }
                }
            }

            // The delivery pass repeats the receipt rules using the delivery contract, point and
            // price parts.
            foreach (var pathVal in pathVals)
            {
                if (pathVal.DeliveryDealContractId != null)
                {
                    DateOnly month = Util.Date.FirstDayOfMonth(pathVal.Day);
                    ContractCrude? contract = extraData.ContractCrudes
                        .Where(q => q.ContractId == pathVal.DeliveryDealContractId.GetValueOrDefault()
                        && q.ContractCrudePoints.Any(x => x.PointId == pathVal.DeliveryPointId.GetValueOrDefault())
                        && q.EffectiveDate <= month
                    ).OrderByDescending(q => q.EffectiveDate).FirstOrDefault();

                    decimal referenceLocationPrice = pathVal.DeliveryCrudeBasePrice + pathVal.DeliveryCrudeRollPrice
                        + pathVal.DeliveryCrudeArgusAdj1 + pathVal.DeliveryCrudeArgusAdj2;
                    decimal pipeLossPercentage = contract?.PipeLossAllowance ?? decimal.Zero;
                    decimal differential = contract?.Differential ?? decimal.Zero;
                    bool IsDiffBeforePipeLoss = contract?.IsDiffBeforePipeLoss ?? false;
                    if (IsDiffBeforePipeLoss) // for pipeLossPercentage
                    {
                        pathVal.DeliveryPlaRate = ((referenceLocationPrice - differential) * pipeLossPercentage * -1);
                        pathVal.DeliveryPlaPercentage = referenceLocationPrice == decimal.Zero ? null : pathVal.DeliveryPlaRate / referenceLocationPrice;
                        pathVal.DeliveryPlaDeduct = differential * -1;
                    }
                    else
                    {
                        pathVal.DeliveryPlaRate = (referenceLocationPrice * pipeLossPercentage * -1);
                        pathVal.DeliveryPlaPercentage = pipeLossPercentage;
                        pathVal.DeliveryPlaDeduct = differential * -1;
                    }
                }
            }
        }

        
        /// <summary>
        /// For each side with a contract id, takes the latest adjustment by AsOfDate for that
        /// contract and the row's month, then that adjustment's detail for the row's meter with the
        /// lowest Id. The rate is the negated sum of Qb1 to Qb4, with nulls as zero: Qb1 0.1 and
        /// Qb2 0.05 give -0.15, and 1000 units give an amount of -150.
        /// </summary>
        private static void SetQualityBankValues(List<PathValuationResult> pathVals, IEnumerable<QualityBankAdjustment> qualityBankData)
        {
            foreach (var pathVal in pathVals)
            {
                if (pathVal.ReceiptDealContractId != null)
                {
                    DateOnly month = Util.Date.FirstDayOfMonth(pathVal.Day);
                    var qualityBankAdjustment = qualityBankData
                        .Where(q => q.ContractId == pathVal.ReceiptDealContractId.GetValueOrDefault()
                        && q.Month == month)
                        .OrderByDescending(q => q.AsOfDate)
                        .FirstOrDefault();

                    if (qualityBankAdjustment != null)
                    {
                        var qualityBankAdjustmentDetail = qualityBankAdjustment.QualityBankAdjustmentDetails
                            .Where(q => q.MeterId == pathVal.ReceiptMeterId)
                            .OrderBy(q => q.Id)
                            .FirstOrDefault();

                        if (qualityBankAdjustmentDetail != null)
                        {
                            pathVal.ReceiptQbRate = (qualityBankAdjustmentDetail.Qb1.GetValueOrDefault()
                                + qualityBankAdjustmentDetail.Qb2.GetValueOrDefault()
                                + qualityBankAdjustmentDetail.Qb3.GetValueOrDefault()
                                + qualityBankAdjustmentDetail.Qb4.GetValueOrDefault())
                                * decimal.MinusOne;
                        }
                    }

                    // The amount is set whenever a contract id exists, using whatever rate the row
                    // holds if no adjustment or detail matched.
                    pathVal.ReceiptQbAmount = pathVal.ReceiptQbRate * pathVal.ReceiptVol;
                }
            }

            // The delivery pass mirrors the receipt pass with the delivery contract, meter and
            // volume.
            foreach (var pathVal in pathVals)
            {
                if (pathVal.DeliveryDealContractId != null)
                {
                    DateOnly month = Util.Date.FirstDayOfMonth(pathVal.Day);
                    var qualityBankAdjustment = qualityBankData
                        .Where(q => q.ContractId == pathVal.DeliveryDealContractId.GetValueOrDefault()
                        && q.Month == month)
                        .OrderByDescending(q => q.AsOfDate)
                        .FirstOrDefault();

                    if (qualityBankAdjustment != null)
                    {
                        var qualityBankAdjustmentDetail = qualityBankAdjustment.QualityBankAdjustmentDetails
                            .Where(q => q.MeterId == pathVal.DeliveryMeterId)
                            .OrderBy(q => q.Id)
                            .FirstOrDefault();

                        if (qualityBankAdjustmentDetail != null)
                        {
                            pathVal.DeliveryQbRate = (qualityBankAdjustmentDetail.Qb1.GetValueOrDefault()
                                + qualityBankAdjustmentDetail.Qb2.GetValueOrDefault()
                                + qualityBankAdjustmentDetail.Qb3.GetValueOrDefault()
                                + qualityBankAdjustmentDetail.Qb4.GetValueOrDefault())
                                * decimal.MinusOne;
                        }
                    }

                    pathVal.DeliveryQbAmount = pathVal.DeliveryQbRate * pathVal.DeliveryVol;
                }
            }
        }

        
        /// <summary>
        /// Rows are grouped by calendar month and by every receipt and delivery id. The earliest
        /// row stands for the group, and its Day is moved to the first of the month. Nom volumes
        /// are summed, so two rows of 500 become one row of 1000, and so are each transport leg's
        /// volume and amounts. Other fields, including nom ids, come from that one row only.
        /// </summary>
        private static List<PathValuationResult> GroupByMonth(IEnumerable<PathValuationResult> items)
        {
            var vals = items
                .GroupBy(x => new
                {
                    x.Day.Year,
                    x.Day.Month,
                    x.ReceiptDealId,
                    x.ReceiptInternalEntityId,
                    x.ReceiptCounterpartyId,
                    x.ReceiptTransferDealId,
                    x.ReceiptPointId,
                    x.ReceiptMeterId,
                    x.ReceiptPipeContractId,
                    x.DeliveryDealId,
                    x.DeliveryInternalEntityId,
                    x.DeliveryCounterpartyId,
                    x.DeliveryTransferDealId,
                    x.DeliveryPointId,
                    x.DeliveryMeterId,
                    x.DeliveryPipeContractId
                });

            List<PathValuationResult> newItems = [];
            foreach (var monthGroup in vals)
            {
                // Ordering by Day, then by supply and market nom ids, makes the representative row
                // stable when several rows share the earliest day.
                PathValuationResult item = monthGroup.OrderBy(q => q.Day).ThenBy(q => q.SupplyNomId).ThenBy(q => q.MarketNomId).First();
                item.Day = Util.Date.FirstDayOfMonth(item.Day);
                item.ReceiptNomVol = monthGroup.Sum(x => x.ReceiptNomVol);
                item.DeliveryNomVol = monthGroup.Sum(x => x.DeliveryNomVol);
                // Only the representative row's legs are summed. ElementAtOrDefault gives null for
                // rows with fewer legs and OfType drops those nulls. So if the representative has
                // two legs and another row has one, leg 0 sums both rows and leg 1 uses the
                // representative alone.
                for (int i = 0; i < item.ReceiptTransports.Count; i++)
                {
                    var legs = monthGroup.Select(q => q.ReceiptTransports.ElementAtOrDefault(i)).OfType<TransportItem>().ToList();
                    var leg = item.ReceiptTransports[i];
                    (leg.NomVol, leg.PipeAmount, leg.FuelAmount) = (legs.Sum(q => q.NomVol), legs.Sum(q => q.PipeAmount), legs.Sum(q => q.FuelAmount));
                }

                newItems.Add(item);
            }


            return newItems;
        }


        /// <summary>
        /// Buy rows show only the receipt contract price. Other rows list the four delivery crude
        /// price parts that SetPipeLossValues sums as the reference price, each with six decimals
        /// and group separators in the current culture.
        /// </summary>
        public static string GetPriceCalcText(PathValuationResult pathVal, bool isBuyType)
        {
            if (isBuyType)
            {
                return $"Price: {pathVal.ReceiptContractPrice:n6}";
            }

            StringBuilder sb = new();

            var basePriceFmt = pathVal.DeliveryCrudeBasePrice.ToString("n6");
            var rollFmt = pathVal.DeliveryCrudeRollPrice.ToString("n6");
            var argusAdj1Fmt = pathVal.DeliveryCrudeArgusAdj1.ToString("n6");
            var argusAdj2Fmt = pathVal.DeliveryCrudeArgusAdj2.ToString("n6");

            sb.AppendLine($"Base: {basePriceFmt}");
            sb.AppendLine($"Roll: {rollFmt}");
            sb.AppendLine($"Argus1: {argusAdj1Fmt}");
            sb.AppendLine($"Argus2: {argusAdj2Fmt}");

            return sb.ToString();
        }

        /// <summary>
        /// Picks the receipt or delivery breakdown by the isBuyType flag.
        /// </summary>
        public static string GetPriceAdjCalcText(PathValuationResult pathVal, bool isBuyType)
        {
            if (isBuyType)
            {
                return GetReceiptPriceAdjCalcText(pathVal);
            }

            return GetDeliveryPriceAdjCalcText(pathVal);
        }

        /// <summary>
        /// Reverses SetPriceAdjustments: subtracting the PLA rate, deduct (zero when null) and QB
        /// rate from the adjustment leaves the basis plus premium part. Example: -1.49 - (-0.14) -
        /// (-1.5) - (-0.15) gives 0.30. If the adjustment was overridden, Adj is whatever remains
        /// of the override.
        /// </summary>
        public static string GetReceiptPriceAdjCalcText(PathValuationResult pathVal)
        {
            StringBuilder sb = new();

            var adjFmt = (pathVal.ReceiptPriceAdj
                - (pathVal.ReceiptPlaRate ?? decimal.Zero)
                - (pathVal.ReceiptPlaDeduct ?? decimal.Zero)
                - pathVal.ReceiptQbRate).ToString("n6");

            var ReceiptPlaRateFmt = (pathVal.ReceiptPlaRate ?? decimal.Zero).ToString("n6");
            var ReceiptPlaDeductFmt = (pathVal.ReceiptPlaDeduct ?? decimal.Zero).ToString("n6");
            var ReceiptQbRateFmt = pathVal.ReceiptQbRate.ToString("n6");

            sb.AppendLine($"Adj: {adjFmt}");
            sb.AppendLine($"PLA: {ReceiptPlaRateFmt}");
            sb.AppendLine($"Deduct: {ReceiptPlaDeductFmt}");
            sb.AppendLine($"QB: {ReceiptQbRateFmt}");

            return sb.ToString();
        }

        /// <summary>
        /// Delivery version of the same breakdown; GetValueOrDefault gives zero for null here, just
        /// as ?? decimal.Zero does on the receipt side.
        /// </summary>
        public static string GetDeliveryPriceAdjCalcText(PathValuationResult pathVal)
        {
            StringBuilder sb = new();

            var adjFmt = (pathVal.DeliveryPriceAdj
                - pathVal.DeliveryPlaRate.GetValueOrDefault()
                - pathVal.DeliveryPlaDeduct.GetValueOrDefault()
                - pathVal.DeliveryQbRate
                ).ToString("n6");

            var DeliveryPlaRateFmt = pathVal.DeliveryPlaRate.GetValueOrDefault().ToString("n6");
            var DeliveryPlaDeductFmt = pathVal.DeliveryPlaDeduct.GetValueOrDefault().ToString("n6");
            var DeliveryQbRateFmt = pathVal.DeliveryQbRate.ToString("n6");

            sb.AppendLine($"Adj: {adjFmt}");
            sb.AppendLine($"PLA: {DeliveryPlaRateFmt}");
            sb.AppendLine($"Deduct: {DeliveryPlaDeductFmt}");
            sb.AppendLine($"QB: {DeliveryQbRateFmt}");

            return sb.ToString();
        }

    }
}
