/*
 * Prices the transport legs of a valuation path and rolls them into per-unit receipt costs.
 * GetTransportItem builds one leg: its pipe rate comes from a matching actual, or else from the
 * rate calculator. Its fuel percent also comes from the rate calculator, and computing its fuel
 * amount writes a grossed-up ReceiptNomVol back onto the path. SetTransportAdjustments later reads
 * each path's ReceiptTransports and ReceiptNomVol to set ReceiptTransportTotal and the fixed
 * Leg1–Leg5 fields. GetTransportCalcText renders the legs as text. Both caches belong to the
 * instance, so every path priced through one instance shares the rate and fuel lookups.
 */
using System.Text;
using Fast.Logic.RateControl;

namespace Fast.Logic.Valuation;

public class PathValuaterCommon
{
    /// <summary>
    /// Queried only on a cache miss, so each distinct key reaches it at most once per instance.
    /// </summary>
    RateCalculator rateCalculator;

	//Caches
    private readonly Dictionary<(int? pipeContractId, DateOnly day, int receiptMeterId, int deliveryMeterId, bool nonJurisdictional, bool isAgency), decimal>
        transPipeRateCache;

    /// <summary>
    /// Fuel percent is keyed without the jurisdiction and agency flags that the pipe-rate key
    /// includes. Entries are never evicted, and a missing fuel percent is stored as 0.
    /// </summary>
    private readonly Dictionary<(int? pipeContractId, DateOnly day, int receiptMeterId, int deliveryMeterId), decimal>
        transFuelPercentCache;

    /// <summary>
    /// Both caches start empty and fill lazily from the rate calculator.
    /// </summary>
    public PathValuaterCommon(RateCalculator rateCalculator)
    {
        this.rateCalculator = rateCalculator;
        transPipeRateCache = [];
        transFuelPercentCache = [];
    }

    #region Transport Adjustments
    /// <summary>
    /// Paths with an overridden receipt transport are left untouched. For the others,
    /// ReceiptTransportTotal is a per-unit cost. Example: fuel amounts 300 and pipe amounts 500
    /// over ReceiptNomVol 10000 at price plus adjustment 2.50 give 0.03 × 2.50 + 0.05 = 0.125. A
    /// zero ReceiptNomVol throws DivideByZeroException.
    /// </summary>
    internal void SetTransportAdjustments(List<PathValuationResult> pathVals)
    {
        foreach (PathValuationResult pathVal in pathVals)
        {
            if (!pathVal.IsReceiptTransportOverridden)
            {
                // Reverses in place, so SetLegTransports and any later GetTransportCalcText see
                // the reversed order. A second run over the same result would flip it back.
                pathVal.ReceiptTransports.Reverse();

                // ReceiptMeterId never equals a null TneMeterId, so a null TneMeterId yields -1
                // here.
                var idx = pathVal.ReceiptTransports.FindIndex(x => x.ReceiptMeterId == pathVal.TneMeterId);

                bool stopAtTneMeter = pathVal.TneMeterId != null && idx != -1 && !pathVal.IsNetback;

                // Take(idx) keeps only the legs before the TNE meter leg and drops that leg
                // itself. With four legs and the meter at index 2, two legs are summed; at index 0
                // the sums are zero. Netback paths always use every leg.
                var list = stopAtTneMeter ? pathVal.ReceiptTransports.Take(idx).ToList() : pathVal.ReceiptTransports;

                decimal sumFuelAmount = list.Sum(x => x.FuelAmount);
                decimal fuelPercent = sumFuelAmount / pathVal.ReceiptNomVol;
                // Fuel is valued at the receipt price plus its adjustment. Pipe cost is already a
                // money amount per unit.
                decimal sellFuel = fuelPercent * (pathVal.ReceiptContractPrice + pathVal.ReceiptPriceAdj);

                decimal sumPipeAmount = list.Sum(x => x.PipeAmount);
                decimal pipePercent = sumPipeAmount / pathVal.ReceiptNomVol;

                pathVal.ReceiptTransportTotal = pipePercent + sellFuel;

                // Leg fields come from the full reversed list, not the truncated one used for the
                // totals.
                SetLegTransports(pathVal);
            }
        }
    }

    /// <summary>
    /// Copies list position i into the LegN fields. Legs past the fifth are ignored. With fewer
    /// legs, the higher LegN fields are not cleared and keep whatever they held.
    /// </summary>
    private static void SetLegTransports(PathValuationResult pathVal)
    {
        List<TransportItem> transportItems = pathVal.ReceiptTransports;

        for (int i = 1; i <= transportItems.Count; i++)
        {
            TransportItem transportItem = transportItems[i - 1];

            if (i == 1)
            {
                pathVal.Leg1Vol = transportItem.NomVol;
                pathVal.Leg1Pipe = transportItem.ReceiptPipe;
                pathVal.Leg1Meter = transportItem.ReceiptMeter;
                pathVal.Leg1PipeContract = transportItem.PipeContract;
                pathVal.Leg1PipeRate = transportItem.PipeRate;
                pathVal.Leg1PipeAmount = transportItem.PipeAmount;
                pathVal.Leg1FuelRate = transportItem.FuelRate;
                pathVal.Leg1FuelAmount = transportItem.FuelAmount;
            }
            else if (i == 2)
            {
                pathVal.Leg2Vol = transportItem.NomVol;
                pathVal.Leg2Pipe = transportItem.ReceiptPipe;
                pathVal.Leg2Meter = transportItem.ReceiptMeter;
                pathVal.Leg2PipeContract = transportItem.PipeContract;
                pathVal.Leg2PipeRate = transportItem.PipeRate;
                pathVal.Leg2PipeAmount = transportItem.PipeAmount;
                pathVal.Leg2FuelRate = transportItem.FuelRate;
                pathVal.Leg2FuelAmount = transportItem.FuelAmount;
            }
            else if (i == 3)
            {
                pathVal.Leg3Vol = transportItem.NomVol;
                pathVal.Leg3Pipe = transportItem.ReceiptPipe;
                pathVal.Leg3Meter = transportItem.ReceiptMeter;
                pathVal.Leg3PipeContract = transportItem.PipeContract;
                pathVal.Leg3PipeRate = transportItem.PipeRate;
                pathVal.Leg3PipeAmount = transportItem.PipeAmount;
                pathVal.Leg3FuelRate = transportItem.FuelRate;
                pathVal.Leg3FuelAmount = transportItem.FuelAmount;
            }
            else if (i == 4)
            {
                pathVal.Leg4Vol = transportItem.NomVol;
                pathVal.Leg4Pipe = transportItem.ReceiptPipe;
                pathVal.Leg4Meter = transportItem.ReceiptMeter;
                pathVal.Leg4PipeContract = transportItem.PipeContract;
                pathVal.Leg4PipeRate = transportItem.PipeRate;
                pathVal.Leg4PipeAmount = transportItem.PipeAmount;
                pathVal.Leg4FuelRate = transportItem.FuelRate;
                pathVal.Leg4FuelAmount = transportItem.FuelAmount;
            }
            else if (i == 5)
            {
                pathVal.Leg5Vol = transportItem.NomVol;
                pathVal.Leg5Pipe = transportItem.ReceiptPipe;
                pathVal.Leg5Meter = transportItem.ReceiptMeter;
                pathVal.Leg5PipeContract = transportItem.PipeContract;
                pathVal.Leg5PipeRate = transportItem.PipeRate;
                pathVal.Leg5PipeAmount = transportItem.PipeAmount;
                pathVal.Leg5FuelRate = transportItem.FuelRate;
                pathVal.Leg5FuelAmount = transportItem.FuelAmount;
            }
        }
    }

    /// <summary>
    /// Pipe amount is priced on delivery volume. FuelRate must be set before FuelAmount, because
    /// GetTransportFuelAmount uses it and also overwrites pathVal.ReceiptNomVol as a side effect.
    /// </summary>
    internal TransportItem GetTransportItem(PathValuationResult pathVal, Dictionary<(int, int, int, int?), ActualItem>? actualsDic)
    {
        TransportItem transportItem = new TransportItem();

        transportItem.NomVol = pathVal.DeliveryNomVol;
        transportItem.ReceiptPipe = pathVal.ReceiptPipe;
        transportItem.ReceiptMeterId = pathVal.ReceiptMeterId;
        transportItem.ReceiptMeter = pathVal.ReceiptMeter;
        transportItem.PipeContract = pathVal.ReceiptPipeContract;
        transportItem.PipeRate = GetTransportPipeRate(pathVal, actualsDic);
        transportItem.PipeAmount = pathVal.DeliveryNomVol * transportItem.PipeRate;
        transportItem.FuelRate = GetTransportFuelPercent(pathVal);
        transportItem.FuelAmount = GetTransportFuelAmount(pathVal, transportItem.FuelRate);

        return transportItem;
    }

    /// <summary>
    /// The actual lookup key has 0 as its first component plus the supply nom, market nom and last
    /// transfer deal. A matching actual wins even when its TransportRate is null, which yields 0.
    /// </summary>
    private decimal GetTransportPipeRate(PathValuationResult pathVal, Dictionary<(int, int, int, int?), ActualItem>? actualsDic)
    {
        (int, int, int, int?) actualItemKey = new(0, pathVal.SupplyNomId, pathVal.MarketNomId, pathVal.LastTransferDealId);

        if (actualsDic != null && actualsDic.TryGetValue(actualItemKey, out ActualItem? actualItem))
        {
            return actualItem.TransportRate.GetValueOrDefault();
        }
        else
        {
            var cacheKey = (
                pathVal.ReceiptPipeContractId,
                pathVal.Day,
                pathVal.ReceiptMeterId,
                pathVal.DeliveryMeterId,
                pathVal.NonJurisdictional,
                pathVal.IsAgency
            );

            // The pipe rate is cached per contract, day, meter pair and the two flags. The same
            // combination on another path reuses the value without calling the calculator.
            if (!transPipeRateCache.TryGetValue(cacheKey, out decimal transPipeRate))
            {
                transPipeRate = (decimal)rateCalculator.GetTransRate(
                    pathVal.ReceiptPipeContractId,
                    pathVal.Day,
                    pathVal.ReceiptMeterId,
                    pathVal.DeliveryMeterId,
                    pathVal.NonJurisdictional,
                    pathVal.IsAgency);

                transPipeRateCache[cacheKey] = transPipeRate;
            }

            return transPipeRate;
        }
    }

    private decimal GetTransportFuelPercent(PathValuationResult pathVal)
    {
        var cacheKey = (
            pathVal.ReceiptPipeContractId,
            pathVal.Day,
            pathVal.ReceiptMeterId,
            pathVal.DeliveryMeterId
        );

        if (!transFuelPercentCache.TryGetValue(cacheKey, out decimal transFuelPercent))
        {
            double? legRate = rateCalculator.GetFuelPercent(
                pathVal.ReceiptPipeContractId,
                pathVal.Day,
                pathVal.ReceiptMeterId,
                pathVal.DeliveryMeterId);

            // A null fuel percent becomes 0 and is cached, so a missing rate is not re-queried.
            transFuelPercent = (decimal?)legRate ?? 0;
            transFuelPercentCache[cacheKey] = transFuelPercent;
        }

        return transFuelPercent;
    }

    /// <summary>
    /// Sets the ReceiptNomVol and returns the fuel amount
    /// </summary>
    private decimal GetTransportFuelAmount(PathValuationResult pathVal, decimal fuelPercent)
    {
        // Cache fuel percent
        var cacheKey = (
            pathVal.ReceiptPipeContractId,
            pathVal.Day,
            pathVal.ReceiptMeterId,
            pathVal.DeliveryMeterId
        );

        if (!transFuelPercentCache.TryGetValue(cacheKey, out decimal cachedFuelPercent))
        {
            double? legRate = rateCalculator.GetFuelPercent(
                pathVal.ReceiptPipeContractId,
                pathVal.Day,
                pathVal.ReceiptMeterId,
                pathVal.DeliveryMeterId);

            cachedFuelPercent = (decimal?)legRate ?? 0;
            transFuelPercentCache[cacheKey] = cachedFuelPercent;
        }

        // Grosses delivery volume up to the receipt volume needed to cover fuel, rounded to whole
        // units away from zero. Example: 9700 delivered at 0.03 fuel gives 9700 / 0.97 = 10000. A
        // fuel percent of 1 throws DivideByZeroException.
        pathVal.ReceiptNomVol = Math.Round(pathVal.DeliveryNomVol / (1 - fuelPercent), 0, MidpointRounding.AwayFromZero);

        // Fuel is taken from the rounded receipt volume: 10000 × 0.03 = 300.
        return Math.Round(pathVal.ReceiptNomVol * fuelPercent, 0, MidpointRounding.AwayFromZero);
    }
    #endregion

    /// <summary>
    /// Row of recorded actuals. GetTransportPipeRate reads only TransportRate, using a key built
    /// from the supply nom, market nom and last transfer ids.
    /// </summary>
    public class ActualItem
    {
        public DateOnly Date { get; set; }
        public string TneMeterName { get; set; }
        public int ActualTypeId { get; set; }
        public int SupplyNomId { get; set; }
        public int MarketNomId { get; set; }
        public int? LastTransferId { get; set; }

        public decimal? Volume { get; set; }
        public decimal? Price { get; set; }
        public decimal? Adder { get; set; }
        public decimal? ActualFee { get; set; }
        public decimal? Adjustment { get; set; }
        public decimal? TransportRate { get; set; }

        public bool IsLinked { get; set; }
        public int SavedBy { get; set; }
        public DateOnly SaveDate { get; set; }

        public int? TneMeterId { get; set; }
    }

    /// <summary>
    /// Lists legs in the list's current order. Legs with both rates at or below zero are skipped,
    /// but legNum still advances, so numbers match list positions. Numbers use the "n6" format of
    /// the current culture.
    /// </summary>
    public static string GetTransportCalcText(PathValuationResult pathVal)
    {
        StringBuilder calcText = new StringBuilder();

        int legNum = 1;
        foreach (TransportItem transportItem in pathVal.ReceiptTransports)
        {
            if (transportItem.PipeRate > 0 || transportItem.FuelRate > 0)
            {
                string nomVol = transportItem.NomVol.ToString("n6");

                string pipeRate = transportItem.PipeRate.ToString("n6");
                string pipeAmount = transportItem.PipeAmount.ToString("n6");

                string fuelRate = transportItem.FuelRate.ToString("n6");
                string fuelAmount = transportItem.FuelAmount.ToString("n6");

                calcText.AppendLine($"Leg{legNum} -- Vol: {nomVol} -- {transportItem.ReceiptMeter} -- Contract: {transportItem.PipeContract}");
                calcText.AppendLine($" ----- PipeRate: {pipeRate} -- PipeAmount: {pipeAmount}");
                calcText.AppendLine($" ----- FuelRate: {fuelRate} -- FuelAmount: {fuelAmount}");
            }
            legNum++;
        }

        if (calcText.Length == 0)
        {
            // With no leg printed, the text is the single line "No Transport".
            calcText.AppendLine("No Transport");
        }

        return calcText.ToString();
    }
}
