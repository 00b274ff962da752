/*
 * Builds daily natural gas path valuation rows, each pairing a receipt side with a delivery side,
 * and prices them for invoicing. GetValuationValues starts the data loads at the same time:
 * nominations, the latest saved actuals, deal valuations and netting contract data, with
 * nominations and actuals limited to the position date ranges. Nominations with no transfer deal
 * on either side become rows as they are. Nominations that deliver into a market deal are walked
 * back through transfer nominations until a receipt ticket carries the gas prefix, and each chain
 * becomes one row that carries the transport of every leg. All rows then pass through a fixed
 * sequence of setters: volumes, contract numbers, deal-derived prices and adjustments, actual
 * overrides, transport adjustments and finally invoice figures, which read every value set before
 * them.
 */
using Fast.Logic.RateControl;
using Fast.Shared;
using Microsoft.EntityFrameworkCore;
using ActualItem = Fast.Logic.Valuation.PathValuaterCommon.ActualItem;

namespace Fast.Logic.Valuation;

/// <summary>
/// The fields valParams, rateCalculator and common hold state for a single run and are replaced at
/// the start of each GetValuationValues call.
/// </summary>
public class PathValuaterGas
{
    /// <summary>
    /// In GetMultiLegNoms, a receipt ticket that begins with this prefix ends the backward walk
    /// through transfer legs.
    /// </summary>
    const string ticketNumPrefix = "GAS";

    /// <summary>
    /// Set per call for the product below; common is built around it and supplies transport items
    /// and adjustments.
    /// </summary>
    RateCalculator rateCalculator;
    PathValuaterCommon common;

    /// <summary>
    /// Selects the rate calculator and is forced into valParams.ProductIds, so deal valuations
    /// always cover this product.
    /// </summary>
    readonly Product product = Product.NaturalGas;

    public async Task<List<PathValuationResult>> GetValuationValues(ValParams valParams)
    {
        // Stored in the field because the query helpers and GetDealValsAsync read it rather than
        // taking it as an argument.
        this.valParams = valParams;

        // Checked before any database work, because every nomination and actual query is filtered
        // by these ranges.
        if (valParams.PositionDateRanges.Count == 0)
        {
            throw new Exception("Valuation requires a position date range");
        }

        rateCalculator = await RateCalculator.GetInstanceAsync(product);
        common = new PathValuaterCommon(rateCalculator);

        // Must run before the loads start, since they read the sorted ranges and the product list
        // it sets.
        SetDefaultValParams();
        // The loads are started without awaiting so they run concurrently. Each query method opens
        // its own context, because one EF Core context cannot serve concurrent operations.
        var getActualsTask = GetRecentActualsByKeyAsync();

        var getSingleLegNomsTask = GetSingleLegNomsAsync();
        var getTransfersTask = GetTransfersThatEndWithMarketsAsync();
        var getAllTransferNomsTask = GetAllTransferNomsByKeyAsync();
        var getDealValsTask = GetDealValsAsync();
        // Not part of the WhenAll below, but it is awaited separately before its result is used,
        // so all six loads finish before the merge.
        var getContractDataTask = GetContractDataAsync();
        await Task.WhenAll(getActualsTask, getSingleLegNomsTask, getTransfersTask, getAllTransferNomsTask, getDealValsTask);
        var actualsDic = await getActualsTask;
        var singleLegNoms = await getSingleLegNomsTask;
        var transfersThatEndWithMarkets = await getTransfersTask;
        var allTransferNomsDic = await getAllTransferNomsTask;
        var dealVals = await getDealValsTask;
        var dealToContractDict = await getContractDataTask;

        // Needs the actuals because each leg's transport item is built from them.
        var multiLegNoms = GetMultiLegNoms(transfersThatEndWithMarkets, allTransferNomsDic, actualsDic);
        // Single-leg and multi-leg rows are kept as separate lists until here, then share every
        // later step.
        var result = new List<PathValuationResult>(capacity: singleLegNoms.Count + multiLegNoms.Count);
        result.AddRange(singleLegNoms);
        result.AddRange(multiLegNoms);
        // Must precede SetInvoiceValues, which multiplies prices by the ReceiptVol and DeliveryVol
        // set here.
        SetFinalVolumes(result, actualsDic);

        // The pricing setters below only fill rows that have both a receipt and a delivery deal
        // id. Netback copying happens inside them, before any overrides.
        SetDealContractValues(result, dealToContractDict);
        SetMiscDealValues(result, dealVals);
        SetContractPrices(result, dealVals);
        SetPriceAdjustments(result, dealVals);
        // Runs after the deal-derived prices so that values entered on actuals replace them.
        // Netback copying has already happened, so a receipt override is not mirrored from the
        // delivery side.
        SetOverrideValues(result, actualsDic);

        // Runs after the overrides and before invoicing, because SetInvoiceValues subtracts
        // ReceiptTransportTotal.
        common.SetTransportAdjustments(result);

        // Last step, because it combines the volumes, prices, adjustments and transport totals
        // from every step above.
        SetInvoiceValues(result);
        return result;
    }

    /// <summary>
    /// Not limited by valParams; it loads every deal that has a netting contract number matched to
    /// a contract row. Distinct drops identical rows. If a deal matches two contract rows with
    /// different data, ToDictionaryAsync throws on the duplicate deal id.
    /// </summary>
    static async Task<Dictionary<int, DealContractData>> GetContractDataAsync()
    {
        using var context = ProgramShared.CreateContext();
        return await context.Deals
            .Join(
                context.Contracts,
                d => d.NettingContractNumber,
                c => c.ContractNum,
                (d, c) => new { d, c }
            )
            .Where(x => x.d.NettingContractNumber != null)
            .Select(x => new
            {
                DealId = x.d.Id,
                Data = new DealContractData(x.c.Id, x.c.ContractNum, x.c.TheirContractNum)
            })
            .Distinct()
            .ToDictionaryAsync(x => x.DealId, x => x.Data);
    }

    /// <summary>
    /// Holds the contract id and both contract numbers for one deal, keyed by deal id in
    /// GetContractDataAsync.
    /// </summary>
    class DealContractData(int contractId, string ourContractNum, string theirContractNum)
    {
        public int ContractId { get; set; } = contractId;
        public string OurContractNum { get; set; } = ourContractNum;
        public string TheirContractNum { get; set; } = theirContractNum;
    }

    /// <summary>
    /// Sets each side's adjustment from that deal's valuation on the row's day, as BasisPrice plus
    /// PremOrDisc. For example, basis 0.25 and premium -0.05 give 0.20. A side whose (deal, day)
    /// has no valuation keeps its current value.
    /// </summary>
    static void SetPriceAdjustments(List<PathValuationResult> pathVals, Dictionary<(int DealId, DateOnly Day), ValuationResult> dealVals)
    {
        foreach (var item in pathVals)
        {
            if (item.ReceiptDealId.HasValue && item.DeliveryDealId.HasValue)
            {
                // Has Transfer deals
                var receiptDealKey = (item.ReceiptDealId.Value, item.Day);
                if (dealVals.TryGetValue(receiptDealKey, out var receiptValuation))
                {
                    item.ReceiptPriceAdj = (decimal)(receiptValuation.BasisPrice + receiptValuation.PremOrDisc);
                }
                var deliveryDealKey = (item.DeliveryDealId.Value, item.Day);
                if (dealVals.TryGetValue(deliveryDealKey, out var deliveryValuation))
                {
                    item.DeliveryPriceAdj = (decimal)(deliveryValuation.BasisPrice + deliveryValuation.PremOrDisc);
                }
                // Runs after both lookups, so a netback receipt takes the delivery side's final
                // adjustment, or its unchanged value if the delivery lookup missed.
                if (item.IsNetback)
                {
                    item.ReceiptPriceAdj = item.DeliveryPriceAdj;
                }
            }
        }
    }

    /// <summary>
    /// Copies the base-or-swing text from each side's (deal, day) valuation. It leaves a side
    /// unchanged when there is no match.
    /// </summary>
    static void SetMiscDealValues(List<PathValuationResult> pathVals, Dictionary<(int DealId, DateOnly Day), ValuationResult> dealVals)
    {
        foreach (var item in pathVals)
        {
            if (item.ReceiptDealId.HasValue && item.DeliveryDealId.HasValue)
            {
                // Has Transfer deals
                var receiptDealKey = (item.ReceiptDealId.Value, item.Day);
                if (dealVals.TryGetValue(receiptDealKey, out var receiptValuation))
                {
                    item.ReceiptBaseOrSwing = receiptValuation.BaseOrSwingText;
                }
                var deliveryDealKey = (item.DeliveryDealId.Value, item.Day);
                if (dealVals.TryGetValue(deliveryDealKey, out var deliveryValuation))
                {
                    item.DeliveryBaseOrSwing = deliveryValuation.BaseOrSwingText;
                }
            }
        }
    }

    /// <summary>
    /// Valuations come from a run with IncludeBasisInContractPrice off. Basis therefore reaches the
    /// invoice through SetPriceAdjustments rather than through this price.
    /// </summary>
    static void SetContractPrices(List<PathValuationResult> pathVals, Dictionary<(int DealId, DateOnly Day), ValuationResult> dealVals)
    {
        foreach (var item in pathVals)
        {
            if (item.ReceiptDealId.HasValue && item.DeliveryDealId.HasValue)
            {
                // Has Transfer deals
                var receiptDealKey = (item.ReceiptDealId.Value, item.Day);
                if (dealVals.TryGetValue(receiptDealKey, out var receiptValuation))
                {
                    item.ReceiptContractPrice = (decimal)receiptValuation.ContractPrice;
                }
                var deliveryDealKey = (item.DeliveryDealId.Value, item.Day);
                if (dealVals.TryGetValue(deliveryDealKey, out var deliveryValuation))
                {
                    item.DeliveryContractPrice = (decimal)deliveryValuation.ContractPrice;
                }
                // Same netback rule as the adjustments: after both lookups, the receipt side
                // mirrors the delivery side's contract price.
                if (item.IsNetback)
                {
                    item.ReceiptContractPrice = item.DeliveryContractPrice;
                }
            }
        }
    }

    /// <summary>
    /// Applies values saved on the latest actuals over the computed ones and raises the matching
    /// Is...Overridden flag. Only fields that are non-null on the actual take effect.
    /// </summary>
    static void SetOverrideValues(List<PathValuationResult> pathVals, Dictionary<(int ActualTypeId, int SupplyNomId, int MarketNomId, int? LastTransferId), ActualItem> actualsDic)
    {
        foreach (var item in pathVals)
        {
            // Actual type 1 is the receipt side and -1 the delivery side; SetFinalVolumes uses the
            // same split. The key must match the grouping in GetRecentActualsByKeyAsync.
            // Single-leg rows never set LastTransferDealId in their projection.
            var receiptKey = (1, item.SupplyNomId, item.MarketNomId, item.LastTransferDealId);
            if (actualsDic.TryGetValue(receiptKey, out var receiptOverride))
            {
                if (receiptOverride.TransportRate.HasValue)
                {
                    item.ReceiptTransportTotal = receiptOverride.TransportRate.Value;
                    item.IsReceiptTransportOverridden = true;
                }
                if (receiptOverride.Price.HasValue)
                {
                    item.ReceiptContractPrice = receiptOverride.Price.Value;
                    item.IsReceiptContractPriceOverridden = true;
                }
                if (receiptOverride.Adder.HasValue)
                {
                    item.ReceiptPriceAdj = receiptOverride.Adder.Value;
                    item.IsReceiptPriceAdjOverridden = true;
                }
                // The meter id and its name are replaced together, so the row never shows a name
                // for a different meter.
                if (receiptOverride.TneMeterId.HasValue)
                {
                    item.TneMeterId = receiptOverride.TneMeterId;
                    item.TneMeter = receiptOverride.TneMeterName;
                }
            }
            // The delivery side has only price and adder overrides. Transport and meter are taken
            // from the receipt actual alone.
            var deliveryKey = (-1, item.SupplyNomId, item.MarketNomId, item.LastTransferDealId);
            if (actualsDic.TryGetValue(deliveryKey, out var deliveryOverride))
            {
                if (deliveryOverride.Price.HasValue)
                {
                    item.DeliveryContractPrice = deliveryOverride.Price.Value;
                    item.IsDeliveryContractPriceOverridden = true;
                }
                if (deliveryOverride.Adder.HasValue)
                {
                    item.DeliveryPriceAdj = deliveryOverride.Adder.Value;
                    item.IsDeliveryPriceAdjOverridden = true;
                }
            }
        }
    }

    /// <summary>
    /// Returns one actual per (type, supply nom, market nom, last transfer): the one with the
    /// latest SaveDate.
    /// </summary>
    async Task<Dictionary<(int ActualTypeId, int SupplyNomId, int MarketNomId, int? LastTransferId), ActualItem>> GetRecentActualsByKeyAsync()
    {
        using var context = ProgramShared.CreateContext();

        var query = context.GasActuals
            .AsNoTracking()
            .Select(q => new ActualItem
            {
                Date = q.SupplyNom.Date,
                ActualTypeId = q.ActualTypeId,
                SupplyNomId = q.SupplyNomId,
                MarketNomId = q.MarketNomId,
                LastTransferId = q.LastTransferId,
                Volume = q.Volume,
                Price = q.Price,
                Adder = q.Adder,
                TransportRate = q.TransportRate,
                IsLinked = q.IsLinked,
                SavedBy = q.SavedBy,
                SaveDate = q.SaveDate,
                TneMeterId = q.TneMeterId,
                TneMeterName = q.TneMeter != null ? q.TneMeter.Name : null
            });
        // The date filter is applied before grouping, so "latest" means latest among actuals whose
        // supply nomination date lies in the ranges.
        query = GetActualQueryWithFilters(query, valParams);

        // For example, if two saves exist for one key at 09:00 and 10:30, only the 10:30 row is
        // kept. The row chosen on equal SaveDates is not fixed by this query.
        return await query
            .GroupBy(q => new
            {
                q.ActualTypeId,
                q.SupplyNomId,
                q.MarketNomId,
                q.LastTransferId
            })
            .Select(g => g.OrderByDescending(x => x.SaveDate).First())
            .ToDictionaryAsync(x => (x.ActualTypeId, x.SupplyNomId, x.MarketNomId, x.LastTransferId));
    }

    IQueryable<ActualItem> GetActualQueryWithFilters(IQueryable<ActualItem> query, ValParams valParams)
    {
        // Filters on the supply nomination's date with an inclusive end, so a range ending on a
        // day still includes that day's actuals.
        var where = Util.Date.GetDateRangeExpression<ActualItem>(valParams.PositionDateRanges, nameof(ActualItem.Date), useExclusiveToDate: false);
        query = query.Where(where);
        return query;
    }

    /// <summary>
    /// Returns every nomination in range that joins a supply straight to a market (no transfer deal
    /// on either side) as one row, with delivery and receipt read straight from the same nomination.
    /// </summary>
    async Task<List<PathValuationResult>> GetSingleLegNomsAsync()
    {
        using var context = ProgramShared.CreateContext();

        // Both transfer ids must be null; any nomination with a transfer leg is handled through
        // the market walk instead.
        var query = context.GasNominations
            .Where(n => n.ReceiptTransferDealId == null && n.DeliveryTransferDealId == null)
            .Select(n => new PathValuationResult
            {
                Day = n.Day,
                SupplyNomId = n.SupplyNomId,
                MarketNomId = n.MarketNomId,

                ReceiptDealId = n.ReceiptDealId,
                ReceiptDeal = n.ReceiptDeal.TicketNum,
                ReceiptProductId = n.ReceiptDeal.ProductId,
                ReceiptInternalEntityId = n.ReceiptDeal.InternalEntityId,
                ReceiptInternalEntity = n.ReceiptDeal.InternalEntity.ShortName,
                ReceiptCounterpartyId = n.ReceiptDeal.CounterpartyId,
                ReceiptCounterpartyShort = n.ReceiptDeal.Counterparty.ShortName,
                ReceiptCounterparty = n.ReceiptDeal.Counterparty.Name,
                ReceiptDealPurpose = n.ReceiptDeal.DealPurpose.Name,
                ReceiptTransferDealId = n.ReceiptTransferDealId,
                ReceiptPipeId = n.ReceiptPipeId,
                ReceiptPipe = n.ReceiptPipe.PipeShort,
                ReceiptPointId = n.ReceiptPointId,
                ReceiptPoint = n.ReceiptPoint != null ? n.ReceiptPoint.CommonCode + " (" + n.ReceiptPoint.Code + ")" : null,
                ReceiptMeterId = n.ReceiptMeterId,
                ReceiptMeter = n.ReceiptMeter != null ? n.ReceiptMeter.ShortName : null,
                ReceiptPipeContractId = n.ReceiptPipeContractId,
                ReceiptPipeContract = n.ReceiptPipeContract != null ? n.ReceiptPipeContract.Name : null,
                ReceiptNomVol = n.ReceiptNomVol ?? 0,
                ReceiptPortfolioId = n.ReceiptDeal.PortfolioId,

                DeliveryDealId = n.DeliveryDealId,
                DeliveryDeal = n.DeliveryDeal.TicketNum,
                DeliveryProductId = n.DeliveryDeal.ProductId,
                DeliveryInternalEntityId = n.DeliveryDeal.InternalEntityId,
                DeliveryInternalEntity = n.DeliveryDeal.InternalEntity.ShortName,
                DeliveryCounterpartyId = n.DeliveryDeal.CounterpartyId,
                DeliveryCounterpartyShort = n.DeliveryDeal.Counterparty.ShortName,
                DeliveryCounterparty = n.DeliveryDeal.Counterparty.Name,
                DeliveryDealPurpose = n.DeliveryDeal.DealPurpose.Name,
                DeliveryTransferDealId = n.DeliveryTransferDealId,
                DeliveryPipeId = n.DeliveryPipeId,
                DeliveryPipe = n.DeliveryPipe.PipeShort,
                DeliveryPointId = n.DeliveryPointId,
                DeliveryPoint = n.DeliveryPoint != null ? n.DeliveryPoint.CommonCode + " (" + n.DeliveryPoint.Code + ")" : null,
                DeliveryMeterId = n.DeliveryMeterId,
                DeliveryMeter = n.DeliveryMeter != null ? n.DeliveryMeter.ShortName : null,
                DeliveryPipeContractId = n.ReceiptPipeContractId,
                DeliveryPipeContract = n.ReceiptPipeContract != null ? n.ReceiptPipeContract.Name : null,
                DeliveryNomVol = n.DeliveryNomVol ?? 0,
            });
        // Limits rows to the position date ranges on Day and turns off tracking.
        query = GetPathQueryWithFilters(query, valParams);
        return (await query.ToListAsync()) ?? [];
    }

    /// <summary>
    /// Selects nominations whose delivery deal belongs to the market group, compared in lower case.
    /// Nothing here excludes direct nominations, but GetMultiLegNoms only makes a row when the
    /// receipt ticket is found as a transfer delivery.
    /// </summary>
    async Task<List<PathValuationResult>> GetTransfersThatEndWithMarketsAsync()
    {
        using var context = ProgramShared.CreateContext();

        var query = context.GasNominations
            .Where(n => n.DeliveryDeal.B2fgroup.Name.ToLower() == "market")
            .Select(n => new PathValuationResult
            {
                Day = n.Day,
                SupplyNomId = n.SupplyNomId,
                MarketNomId = n.MarketNomId,

                ReceiptDealId = n.ReceiptDealId,
                ReceiptDeal = n.ReceiptDeal.TicketNum,
                ReceiptProductId = n.ReceiptDeal.ProductId,
                ReceiptInternalEntityId = n.ReceiptDeal.InternalEntityId,
                ReceiptInternalEntity = n.ReceiptDeal.InternalEntity.ShortName,
                ReceiptCounterpartyId = n.ReceiptDeal.CounterpartyId,
                ReceiptCounterpartyShort = n.ReceiptDeal.Counterparty.ShortName,
                ReceiptCounterparty = n.ReceiptDeal.Counterparty.Name,
                ReceiptDealPurpose = n.ReceiptDeal.DealPurpose.Name,
                ReceiptTransferDealId = n.ReceiptTransferDealId,
                ReceiptPipeId = n.ReceiptPipeId,
                ReceiptPipe = n.ReceiptPipe.PipeShort,
                ReceiptPointId = n.ReceiptPointId,
                ReceiptPoint = n.ReceiptPoint != null ? n.ReceiptPoint.CommonCode + " (" + n.ReceiptPoint.Code + ")" : null,
                ReceiptMeterId = n.ReceiptMeterId,
                ReceiptMeter = n.ReceiptMeter != null ? n.ReceiptMeter.ShortName : null,
                ReceiptPipeContractId = n.ReceiptPipeContractId,
                ReceiptPipeContract = n.ReceiptPipeContract != null ? n.ReceiptPipeContract.Name : null,
                ReceiptNomVol = n.ReceiptNomVol ?? 0,
                ReceiptPortfolioId = n.ReceiptDeal.PortfolioId,

                DeliveryDealId = n.DeliveryDealId,
                DeliveryDeal = n.DeliveryDeal.TicketNum,
                DeliveryProductId = n.DeliveryDeal.ProductId,
                DeliveryInternalEntityId = n.DeliveryDeal.InternalEntityId,
                DeliveryInternalEntity = n.DeliveryDeal.InternalEntity.ShortName,
                DeliveryCounterpartyId = n.DeliveryDeal.CounterpartyId,
                DeliveryCounterpartyShort = n.DeliveryDeal.Counterparty.ShortName,
                DeliveryCounterparty = n.DeliveryDeal.Counterparty.Name,
                DeliveryDealPurpose = n.DeliveryDeal.DealPurpose.Name,
                DeliveryTransferDealId = n.DeliveryTransferDealId,
                DeliveryPipeId = n.DeliveryPipeId,
                DeliveryPipe = n.DeliveryPipe.PipeShort,
                DeliveryPointId = n.DeliveryPointId,
                DeliveryPoint = n.DeliveryPoint != null ? n.DeliveryPoint.CommonCode + " (" + n.DeliveryPoint.Code + ")" : null,
                DeliveryMeterId = n.DeliveryMeterId,
                DeliveryMeter = n.DeliveryMeter != null ? n.DeliveryMeter.ShortName : null,
                DeliveryPipeContractId = n.ReceiptPipeContractId,
                DeliveryPipeContract = n.ReceiptPipeContract != null ? n.ReceiptPipeContract.Name : null,
                DeliveryNomVol = n.DeliveryNomVol ?? 0
            });
        query = GetPathQueryWithFilters(query, valParams);
        return (await query.ToListAsync()) ?? [];
    }

    /// <summary>
    /// Takes the complement of the market filter above and keys each nomination by day and delivery
    /// ticket. GetMultiLegNoms uses that key to find the leg that delivers into a given receipt
    /// ticket. Two nominations with the same day and delivery ticket make ToDictionary throw.
    /// </summary>
    async Task<Dictionary<(DateOnly Day, string DeliveryDeal), PathValuationResult>> GetAllTransferNomsByKeyAsync()
    {
        using var context = ProgramShared.CreateContext();

        var query = context.GasNominations
            .Where(n => n.DeliveryDeal.B2fgroup.Name.ToLower() != "market")
            .Select(n => new PathValuationResult
            {
                Day = n.Day,
                SupplyNomId = n.SupplyNomId,
                MarketNomId = n.MarketNomId,

                ReceiptDealId = n.ReceiptDealId,
                ReceiptDeal = n.ReceiptDeal.TicketNum,
                ReceiptProductId = n.ReceiptDeal.ProductId,
                ReceiptInternalEntityId = n.ReceiptDeal.InternalEntityId,
                ReceiptInternalEntity = n.ReceiptDeal.InternalEntity.ShortName,
                ReceiptCounterpartyId = n.ReceiptDeal.CounterpartyId,
                ReceiptCounterpartyShort = n.ReceiptDeal.Counterparty.ShortName,
                ReceiptCounterparty = n.ReceiptDeal.Counterparty.Name,
                ReceiptDealPurpose = n.ReceiptDeal.DealPurpose.Name,
                ReceiptTransferDealId = n.ReceiptTransferDealId,
                ReceiptPipeId = n.ReceiptPipeId,
                ReceiptPipe = n.ReceiptPipe.PipeShort,
                ReceiptPointId = n.ReceiptPointId,
                ReceiptPoint = n.ReceiptPoint != null ? n.ReceiptPoint.CommonCode + " (" + n.ReceiptPoint.Code + ")" : null,
                ReceiptMeterId = n.ReceiptMeterId,
                ReceiptMeter = n.ReceiptMeter != null ? n.ReceiptMeter.ShortName : null,
                ReceiptPipeContractId = n.ReceiptPipeContractId,
                ReceiptPipeContract = n.ReceiptPipeContract != null ? n.ReceiptPipeContract.Name : null,
                ReceiptNomVol = n.ReceiptNomVol ?? 0,
                ReceiptPortfolioId = n.ReceiptDeal.PortfolioId,

                DeliveryDealId = n.DeliveryDealId,
                DeliveryDeal = n.DeliveryDeal.TicketNum,
                DeliveryProductId = n.DeliveryDeal.ProductId,
                DeliveryInternalEntityId = n.DeliveryDeal.InternalEntityId,
                DeliveryInternalEntity = n.DeliveryDeal.InternalEntity.ShortName,
                DeliveryCounterpartyId = n.DeliveryDeal.CounterpartyId,
                DeliveryCounterpartyShort = n.DeliveryDeal.Counterparty.ShortName,
                DeliveryCounterparty = n.DeliveryDeal.Counterparty.Name,
                DeliveryDealPurpose = n.DeliveryDeal.DealPurpose.Name,
                DeliveryTransferDealId = n.DeliveryTransferDealId,
                DeliveryPipeId = n.DeliveryPipeId,
                DeliveryPipe = n.DeliveryPipe.PipeShort,
                DeliveryPointId = n.DeliveryPointId,
                DeliveryPoint = n.DeliveryPoint != null ? n.DeliveryPoint.CommonCode + " (" + n.DeliveryPoint.Code + ")" : null,
                DeliveryMeterId = n.DeliveryMeterId,
                DeliveryMeter = n.DeliveryMeter != null ? n.DeliveryMeter.ShortName : null,
                DeliveryPipeContractId = n.ReceiptPipeContractId,
                DeliveryPipeContract = n.ReceiptPipeContract != null ? n.ReceiptPipeContract.Name : null,
                DeliveryNomVol = n.DeliveryNomVol ?? 0
            });
        query = GetPathQueryWithFilters(query, valParams);
        // The rows are loaded first and the tuple-keyed dictionary is built in memory.
        var firstResults = await query.ToListAsync();
        return firstResults
            .ToDictionary(x => (x.Day, x.DeliveryDeal));
    }

    /// <summary>
    /// Uses the same inclusive-end date expression as the actuals filter, but on the nomination
    /// day. The rows are read-only, so tracking is off.
    /// </summary>
    IQueryable<PathValuationResult> GetPathQueryWithFilters(IQueryable<PathValuationResult> query, ValParams valParams)
    {
        var where = Util.Date.GetDateRangeExpression<PathValuationResult>(valParams.PositionDateRanges, nameof(PathValuationResult.Day), useExclusiveToDate: false);
        query = query.Where(where);
        return query.AsNoTracking();
    }

    void SetDefaultValParams()
    {
        // These flags shape the Valuater run in GetDealValsAsync. With IncludeBasisInContractPrice
        // off, basis is left to the price adjustment, which SetInvoiceValues adds to the contract
        // price.
        valParams.IncludeSosDeals = true;
        valParams.IncludeBasisInContractPrice = false;
        // Replaces the list with a copy sorted by start date.
        valParams.PositionDateRanges = valParams.PositionDateRanges.OrderBy(x => x.FromDate).ToList();
        // The product id is added only when missing, so it is never listed twice.
        if (!valParams.ProductIds.Contains((int)product))
        {
            valParams.ProductIds.Add((int)product);
        }
    }

    /// <summary>
    /// Default instance; GetValuationValues replaces it before any helper reads it.
    /// </summary>
    ValParams valParams = new();
    async Task<Dictionary<(int DealId, DateOnly Day), ValuationResult>> GetDealValsAsync()
    {
        var valuater = new Valuater();

        // Path rows come from nominations filtered only by date. Clearing the side, counterparty
        // and pipeline filters keeps the deal lookups in the pricing setters from missing a deal
        // those filters would exclude.
        valParams.BuySell = null;
        valParams.CounterpartyIds = [];
        valParams.PipelineIds = [];
        var set = await valuater.GetValuationValues(valParams);
        // Keyed by deal and position start date, which the setters match against the row's Day; a
        // null DealId becomes 0.
        return set.ToDictionary(x => (x.DealId.GetValueOrDefault(), x.PositionStartDate)) ?? [];
    }

    /// <summary>
    /// Each market nomination is followed upstream, one transfer leg per step, by looking up the
    /// nomination that delivers its current receipt ticket on the same day.
    /// </summary>
    List<PathValuationResult> GetMultiLegNoms(List<PathValuationResult> transfersThatEndWithMarkets, Dictionary<(DateOnly Day, string DeliveryDeal), PathValuationResult> allTransferNomsDic, Dictionary<(int ActualTypeId, int SupplyNomId, int MarketNomId, int? LastTransferId), ActualItem> actualsDic)
    {
        var multiLegs = new List<PathValuationResult>(capacity: transfersThatEndWithMarkets.Count);
        foreach (var item in transfersThatEndWithMarkets)
        {
            var legNum = 1;
            // Start at the beginning, look for the receipt deal in a list of all transfer deliveries
            bool keepGoing = true;
            // The walk starts from the market nomination's receipt ticket.
            var receiptNum = item.ReceiptDeal;
            var day = item.Day;
            var transports = new List<TransportItem>();
            // The first transport item is the market leg itself, and later legs follow in upstream
            // order.
            transports.Add(common.GetTransportItem(item, actualsDic));
            var currentReceiptVol = item.ReceiptNomVol;
            while (keepGoing)
            {
                // Every leg is looked up on the market nomination's day, so a chain never crosses
                // days.
                var key = (day, receiptNum);
                if (allTransferNomsDic.TryGetValue(key, out var nomination))
                {
                    legNum++;
                    // The downstream leg's receipt volume is written onto this leg's delivery
                    // volume before its transport item is built. The shared dictionary entry is
                    // changed in place.
                    nomination.DeliveryNomVol = currentReceiptVol;
                    transports.Add(common.GetTransportItem(nomination, actualsDic));
                    currentReceiptVol = nomination.ReceiptNomVol;

                    // Example: market nom M receives ticket T1; (day, T1) finds N1, which receives
                    // T2; (day, T2) finds N2, whose receipt ticket has the prefix. If M's delivery
                    // volume is non-zero, a row is built from N2 and M with three transport items:
                    // M, N1, N2.
                    if (nomination.ReceiptDeal.StartsWith(ticketNumPrefix) && item.DeliveryNomVol != 0)
                    {
                        // Attached to the upstream leg so that GetNewMultiLegNom copies it onto
                        // the combined row.
                        nomination.ReceiptTransports = transports;
                        var multiLeg = GetNewMultiLegNom(nomination, item);
                        multiLegs.Add(multiLeg);
                        keepGoing = false;
                    }
                    else
                    {
                        // The walk moves one leg upstream to the nomination that feeds this one.
                        receiptNum = nomination.ReceiptDeal;
                    }
                }
                else
                {
                    // The chain breaks without reaching a prefixed receipt ticket, so this market
                    // nomination yields no row.
                    keepGoing = false;
                }
            }
        }
        return multiLegs;
    }

    /// <summary>
    /// The receipt side comes from the most upstream leg and the delivery side from the market
    /// nomination. SupplyNomId, MarketNomId and LastTransferDealId build the key that
    /// SetFinalVolumes and SetOverrideValues use to find actuals. HasTransfers marks the row as
    /// multi-leg.
    /// </summary>
    static PathValuationResult GetNewMultiLegNom(PathValuationResult receiptNom, PathValuationResult deliveryNom)
    {
        return new PathValuationResult
        {
            #region ==== display values ===
            Day = deliveryNom.Day,

            //Receipt leg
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

            //Delivery leg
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
            #endregion

            #region === id values ===
            //Receipt leg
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

            //Delivery leg
            DeliveryDealId = deliveryNom.DeliveryDealId,
            DeliveryProductId = deliveryNom.DeliveryProductId,
            DeliveryInternalEntityId = deliveryNom.DeliveryInternalEntityId,
            DeliveryCounterpartyId = deliveryNom.DeliveryCounterpartyId,
            DeliveryTransferDealId = deliveryNom.DeliveryTransferDealId,
            DeliveryPipeId = deliveryNom.DeliveryPipeId,
            DeliveryPointId = deliveryNom.DeliveryPointId,
            DeliveryMeterId = deliveryNom.DeliveryMeterId,
            DeliveryPipeContractId = deliveryNom.ReceiptPipeContractId,
            #endregion

            ReceiptTransportTotal = receiptNom.ReceiptTransportTotal,
            ReceiptTransports = receiptNom.ReceiptTransports,
            NonJurisdictional = receiptNom.NonJurisdictional,

            IsAgency = receiptNom.IsAgency,
            IsNetback = receiptNom.IsNetback,

            SupplyNomId = receiptNom.SupplyNomId,
            MarketNomId = deliveryNom.MarketNomId,
            LastTransferDealId = deliveryNom.ReceiptTransferDealId,

            HasTransfers = true
        };
    }

    /// <summary>
    /// Only the delivery side gets contract numbers; rows without a delivery deal id, or whose deal
    /// has no netting contract, are left unchanged.
    /// </summary>
    static void SetDealContractValues(List<PathValuationResult> pathVals, Dictionary<int, DealContractData> dealToContractDict)
    {
        foreach (var val in pathVals)
        {
            if (val.DeliveryDealId.HasValue)
            {
                if (dealToContractDict.TryGetValue(val.DeliveryDealId.Value, out var contractData))
                {
                    val.DeliveryInternalContractNum = contractData.OurContractNum;
                    val.DeliveryCounterpartyContractNum = contractData.TheirContractNum;
                    val.DeliveryDealContractId = contractData.ContractId;
                }
            }
        }
    }

    /// <summary>
    /// An actual volume, when present, replaces the nominated one on each side. For example,
    /// nominated 10000 and actual 9800 give 9800; with no actual, 10000 is kept.
    /// </summary>
    private static void SetFinalVolumes(List<PathValuationResult> pathVals, Dictionary<(int ActualTypeId, int SupplyNomId, int MarketNomId, int? LastTransferId), ActualItem> actualsDic)
    {
        foreach (var val in pathVals)
        {
            var receiptKey = (1, val.SupplyNomId, val.MarketNomId, val.LastTransferDealId);
            if (actualsDic.TryGetValue(receiptKey, out var receiptActual))
            {
                val.ReceiptActualVol = receiptActual.Volume;
            }
            var deliveryKey = (-1, val.SupplyNomId, val.MarketNomId, val.LastTransferDealId);
            if (actualsDic.TryGetValue(deliveryKey, out var deliveryActual))
            {
                val.DeliveryActualVol = deliveryActual.Volume;
            }

            val.ReceiptVol = val.ReceiptActualVol ?? val.ReceiptNomVol;
            val.DeliveryVol = val.DeliveryActualVol ?? val.DeliveryNomVol;
        }
    }

    /// <summary>
    /// Example on the receipt side: contract 3.00 plus adjustment 0.20 gives purchase price 3.20.
    /// Subtracting transport 0.35 gives invoice price 2.85, and times 10000 that is 28500. The
    /// delivery side takes no transport deduction: 3.10 plus 0.15 gives 3.25, and times 9800 that
    /// is 31850.
    /// </summary>
    private static void SetInvoiceValues(List<PathValuationResult> pathVals)
    {
        foreach (var item in pathVals)
        {
            item.ReceiptPurchasePrice = item.ReceiptContractPrice + item.ReceiptPriceAdj;
            item.ReceiptInvoicePrice = (item.ReceiptContractPrice + item.ReceiptPriceAdj) - item.ReceiptTransportTotal;
            item.ReceiptInvoiceAmount = item.ReceiptInvoicePrice * item.ReceiptVol;

            item.DeliveryInvoicePrice = item.DeliveryContractPrice + item.DeliveryPriceAdj;
            item.DeliveryInvoiceAmount = item.DeliveryInvoicePrice * item.DeliveryVol;
        }
    }

    readonly Dictionary<(int? NomReceiptPipeId, DateOnly Day, int ReceiptPointId, int DeliveryPointId, bool HasTane, bool IsCapacityRelease), decimal> transPipeRateCache = [];
    readonly Dictionary<(int? NomReceiptPipeId, DateOnly Day, int ReceiptPointId, int DeliveryPointId), decimal> transFuelPercentCache = [];
}
