/*
 * Values one deal over one position date range: it turns the VwValDeal in Deal into signed
 * position amounts, contract, market and invoice prices, amounts, P&L, settlement flags and crude
 * price parts. Each derived figure is a MyLazy built from a private Get method, and its public
 * property reads or assigns that wrapper's Value. Every calculation branches on TransactionTypeId
 * and pulls prices from the Pricer, unit conversions from the UnitConverter and dates from
 * ValParams. Several Get methods assign sibling properties such as IsPosted, IsMonthlyIndexDeal
 * and PriceParts as a side effect, and GetIsPosted and GetIsMonthlyIndexDeal depend on that. An
 * unavailable price is carried as -99999 rather than null.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Fast.Database.Models;
using Fast.Logic.Valuation.Pairs;

namespace Fast.Logic.Valuation;

[DebuggerDisplay("{TicketNum}, {PositionStartDate}, {PositionEndDate}, {Volume}, {TransactionTypeId}")]
public partial class ValuationResult
{
    public int? DealId { get; set; }
    public string TicketNum { get; set; } = "";
    public int? MasterDealId { get; set; }
    public string MasterTicketNum { get; set; } = "";
    public int? MultiTriggerId { get; set; }
    /// <summary>
    /// Daily or total volume for this position row; GetPositionAmount multiplies it by BuyButton
    /// and spreads it over days according to the deal's settle and volume types.
    /// </summary>
    public double Volume { get; set; }
    /// <summary>
    /// Both position dates default to today, so a caller must set them before any day count or
    /// price lookup is read.
    /// </summary>
    public DateOnly PositionStartDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly PositionEndDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public double BasisPrice { get; set; }
    public double PremOrDisc { get; set; }
    /// <summary>
    /// Replaced by the pricer's parts when GetContractPrice prices a physical deal from its index;
    /// otherwise it stays an empty instance.
    /// </summary>
    public HybridPriceParts PriceParts { get; set; } = new();
    /// <summary>
    /// Run through the same CalculatePositionAmount path as Volume to produce
    /// FinancialPositionAmount.
    /// </summary>
    public double FinancialVolume { get; set; }
    /// <summary>
    /// Multiplies volume in CalculatePositionAmount, so its sign becomes the sign of the position
    /// and of every amount derived from it.
    /// </summary>
    public int BuyButton { get; set; }
    public int TransactionTypeId { get; set; }
    public int? DealPurposeId { get; set; }

    private readonly ValParams valParams;
    /// <summary>
    /// Maps a product id to the index id used for its futures price; GetFuturesDefaultIndex reads
    /// it for FuturesEFP and BasisBuySwap deals.
    /// </summary>
    private readonly Dictionary<int, int> futuresDefaultIndexes;
    /// <summary>
    /// Dates excluded from every business-day count, both for the position and for the whole deal.
    /// </summary>
    private readonly HashSet<DateOnly> holidays;
    /// <summary>
    /// Keyed by product id and first day of month; FuturesEFP positions count as settled when their
    /// month's key is present.
    /// </summary>
    private readonly Dictionary<IntegerDatePair, DateOnly> expiredContractMonths;
    private readonly UnitConverter unitConverter;
    /// <summary>
    /// When true, physical index deals whose position lies before the forward month are priced from
    /// the most recent posted price instead of a posted-or-forward price.
    /// </summary>
    private readonly bool isForMeterDetail;
    /// <summary>
    /// Target volume unit; while null, ConvertUnitOfMeasure returns volumes unchanged.
    /// </summary>
    private readonly int? toUnitOfMeasureId;
    /// <summary>
    /// Target price unit; while null, ConvertPrice returns prices unchanged.
    /// </summary>
    private readonly int? toPriceId;
    private readonly Pricer pricer;

    /// <summary>
    /// The source of nearly every deal attribute read below, so it must be filled in before any
    /// computed property is read.
    /// </summary>
    public VwValDeal Deal = new VwValDeal();

    private readonly MyLazy<double> positionAmount;
    private readonly MyLazy<double> financialPositionAmount;
    private readonly MyLazy<double> contractPrice;
    private readonly MyLazy<double> marketPrice;
    private readonly MyLazy<double> invoicePrice;
    private readonly MyLazy<double> marketAmount;
    private readonly MyLazy<double> notionalAmount;
    private readonly MyLazy<double> contractValue;
    private readonly MyLazy<double> pnL;
    private readonly MyLazy<bool> isPosted;
    private readonly MyLazy<bool> isSettled;
    private readonly MyLazy<bool> isMonthlyIndexDeal;
    private readonly MyLazy<double> calendarDaysInPosition;
    private readonly MyLazy<double> businessDaysInPosition;
    private readonly MyLazy<double> calendarDaysInDeal;
    private readonly MyLazy<double> businessDaysInDeal;
    private readonly MyLazy<bool> isInCurrentMonth;
    private readonly MyLazy<bool> isBeforeForwardMonth;
    private readonly MyLazy<double> crudeBasePrice;
    private readonly MyLazy<double> crudeRollPrice;
    private readonly MyLazy<double> crudeArgusAdj1;
    private readonly MyLazy<double> crudeArgusAdj2;
    private readonly MyLazy<string> baseOrSwingText;

    public ValuationResult(Dictionary<int, int> futuresDefaultIndexes,
        HashSet<DateOnly> holidays,
        Dictionary<IntegerDatePair, DateOnly> expiredContractMonths,
        UnitConverter unitConverter,
        bool isForMeterDetail,
        int? ToUnitOfMeasureId,
        int? ToPriceId,
        Pricer Pricer,
        ValParams filterParams)
    {
        // Each wrapper receives the Get method that produces its value, while the dependencies
        // those methods read are stored in the fields assigned after this block.
        positionAmount = new MyLazy<double>(GetPositionAmount);
        financialPositionAmount = new MyLazy<double>(GetFinancialPositionAmount);
        contractPrice = new MyLazy<double>(GetContractPrice);
        marketPrice = new MyLazy<double>(GetMarketPrice);
        invoicePrice = new MyLazy<double>(GetInvoicePrice);
        marketAmount = new MyLazy<double>(GetMarketAmount);
        notionalAmount = new MyLazy<double>(GetNotionalAmount);
        contractValue = new MyLazy<double>(GetContractValue);
        pnL = new MyLazy<double>(GetPnL);
        isPosted = new MyLazy<bool>(GetIsPosted);
        isSettled = new MyLazy<bool>(GetIsSettled);
        isMonthlyIndexDeal = new MyLazy<bool>(GetIsMonthlyIndexDeal);
        calendarDaysInPosition = new MyLazy<double>(GetCalendarDaysInPosition);
        businessDaysInPosition = new MyLazy<double>(GetBusinessDaysInPosition);
        calendarDaysInDeal = new MyLazy<double>(GetCalendarDaysInDeal);
        businessDaysInDeal = new MyLazy<double>(GetBusinessDaysInDeal);
        isInCurrentMonth = new MyLazy<bool>(GetIsInCurrentMonth);
        isBeforeForwardMonth = new MyLazy<bool>(GetIsBeforeForwardMonth);
        crudeBasePrice = new MyLazy<double>(GetCrudeBasePrice);
        crudeRollPrice = new MyLazy<double>(GetCrudeRollPrice);
        crudeArgusAdj1 = new MyLazy<double>(GetCrudeArgusAdj1);
        crudeArgusAdj2 = new MyLazy<double>(GetCrudeArgusAdj2);
        baseOrSwingText = new MyLazy<string>(GetBaseOrSwingText);

        this.futuresDefaultIndexes = futuresDefaultIndexes;
        this.holidays = holidays;
        this.expiredContractMonths = expiredContractMonths;
        this.unitConverter = unitConverter;
        this.isForMeterDetail = isForMeterDetail;
        toUnitOfMeasureId = ToUnitOfMeasureId;
        toPriceId = ToPriceId;
        pricer = Pricer;
        valParams = filterParams;
    }

    /// <summary>
    /// A setter stores a value into the wrapper. The Get methods use these setters to record side
    /// results, so reading one property can change another, for example reading ContractPrice also
    /// sets IsPosted.
    /// </summary>
    public double PositionAmount
    {
        get => positionAmount.Value;
        set => positionAmount.Value = value;
    }
    public double FinancialPositionAmount
    {
        get => financialPositionAmount.Value;
        set => financialPositionAmount.Value = value;
    }
    public double ContractPrice
    {
        get => contractPrice.Value;
        set => contractPrice.Value = value;
    }
    public double MarketPrice
    {
        get => marketPrice.Value;
        set => marketPrice.Value = value;
    }
    public double InvoicePrice
    {
        get => invoicePrice.Value;
        set => invoicePrice.Value = value;
    }
    public double MarketAmount
    {
        get => marketAmount.Value;
        set => marketAmount.Value = value;
    }
    public double NotionalAmount
    {
        get => notionalAmount.Value;
        set => notionalAmount.Value = value;
    }
    public double ContractValue
    {
        get => contractValue.Value;
        set => contractValue.Value = value;
    }
    public double PnL
    {
        get => pnL.Value;
        set => pnL.Value = value;
    }
    public bool IsPosted
    {
        get => isPosted.Value;
        set => isPosted.Value = value;
    }
    public bool IsSettled
    {
        get => isSettled.Value;
        set => isSettled.Value = value;
    }
    public bool IsMonthlyIndexDeal
    {
        get => isMonthlyIndexDeal.Value;
        set => isMonthlyIndexDeal.Value = value;
    }
    /// <summary>
    /// The day counts and month flags have no setters, so they always come from their Get methods.
    /// </summary>
    public double CalendarDaysInPosition => calendarDaysInPosition.Value;
    public double BusinessDaysInPosition => businessDaysInPosition.Value;
    public double CalendarDaysInDeal => calendarDaysInDeal.Value;
    public double BusinessDaysInDeal => businessDaysInDeal.Value;
    public bool IsInCurrentMonth => isInCurrentMonth.Value;
    public bool IsBeforeForwardMonth => isBeforeForwardMonth.Value;
    public double CrudeBasePrice
    {
        get => crudeBasePrice.Value;
        set => crudeBasePrice.Value = value;
    }
    public double CrudeRollPrice
    {
        get => crudeRollPrice.Value;
        set => crudeRollPrice.Value = value;
    }
    public double CrudeArgusAdj1
    {
        get => crudeArgusAdj1.Value;
        set => crudeArgusAdj1.Value = value;
    }
    public double CrudeArgusAdj2
    {
        get => crudeArgusAdj2.Value;
        set => crudeArgusAdj2.Value = value;
    }
    public string BaseOrSwingText
    {
        // Empty string is substituted when the wrapper holds null.
        get => baseOrSwingText.Value ?? string.Empty;
        set => baseOrSwingText.Value = value;
    }

    /// <summary>
    /// Gets its answer indirectly: the price calculation chosen here assigns IsPosted as a side
    /// effect, and the final line reads that assigned value back. For physical, freight and crude
    /// deals GetContractPrice sets it, FuturesEFP sets it to true, and the swap and basis types set
    /// it inside GetMarketPrice. A transaction type outside the listed cases throws.
    /// </summary>
    private bool GetIsPosted()
    {
        switch (TransactionTypeId)
        {
            case (int)TransactionTypes.Physical:
            case (int)TransactionTypes.Freight:
            case (int)TransactionTypes.CrudeFixedPrice:
                ContractPrice = GetContractPrice();
                break;
            case (int)TransactionTypes.FuturesEFP:
                ContractPrice = GetContractPrice();
                break;
            case (int)TransactionTypes.BasisBuySwap:
            case (int)TransactionTypes.FixedPriceSwap:
            case (int)TransactionTypes.Basis:
                MarketPrice = GetMarketPrice();
                break;
            default:
                throw new NotImplementedException("implement me!");
        }

        return IsPosted;
    }

    /// <summary>
    /// Like GetIsPosted, the physical cases rely on GetContractPrice to assign IsMonthlyIndexDeal.
    /// The other cases set it here: FuturesEFP is always monthly, swaps are monthly unless the
    /// index type is Fixed, and Basis is monthly only when neither of its two indexes is Fixed.
    /// </summary>
    private bool GetIsMonthlyIndexDeal()
    {
        switch (TransactionTypeId)
        {
            case (int)TransactionTypes.Physical:
            case (int)TransactionTypes.Freight:
            case (int)TransactionTypes.CrudeFixedPrice:
                ContractPrice = GetContractPrice();
                break;
            case (int)TransactionTypes.FuturesEFP:
                IsMonthlyIndexDeal = true;
                break;
            case (int)TransactionTypes.BasisBuySwap:
            case (int)TransactionTypes.FixedPriceSwap:
                IsMonthlyIndexDeal = Deal.PriceIndexType switch
                {
                    (int)PriceIndexTypes.Fixed => false,
                    _ => true,
                };
                break;
            case (int)TransactionTypes.Basis:
                IsMonthlyIndexDeal = Deal.PriceIndexType switch
                {
                    (int)PriceIndexTypes.Fixed => false,
                    _ when Deal.PriceIndexType2 is (int)PriceIndexTypes.Fixed => false,
                    _ => true,
                };
                break;
            default:
                throw new NotImplementedException("implement me!");
        }
        return IsMonthlyIndexDeal;
    }

    /// <summary>
    /// Compares market value against the invoiced amount, not against ContractValue, so fuel
    /// charges and premium or discount affect P&amp;L.
    /// </summary>
    private double GetPnL() => MarketAmount - NotionalAmount;

    private double GetNotionalAmount()
    {
        return PositionAmount * InvoicePrice;
    }

    private double GetMarketAmount()
    {
        return PositionAmount * MarketPrice;
    }

    private double GetContractValue()
    {
        return PositionAmount * ContractPrice;
    }

    /// <summary>
    /// Both position amounts share CalculatePositionAmount and differ only in which volume they
    /// pass in.
    /// </summary>
    private double GetPositionAmount()
    {
        return CalculatePositionAmount(Volume);
    }

    private double GetFinancialPositionAmount()
    {
        return CalculatePositionAmount(FinancialVolume);
    }

    /// <summary>
    /// The local variable shadows the property of the same name. Transaction types missing from the
    /// switch fall through and return 0.
    /// </summary>
    private double CalculatePositionAmount(double volume)
    {
        var PositionAmount = 0.0;
        switch (TransactionTypeId)
        {
            case (int)TransactionTypes.Physical:
                PositionAmount = volume * BuyButton;
                break;
            // Converted from the deal's commodity unit, unlike the swap types, which convert from
            // UnitOfMeasureId.
            case (int)TransactionTypes.FuturesEFP:
                PositionAmount = volume * BuyButton;
                if (Deal.UnitOfCommodityMeasureId != null && toUnitOfMeasureId != null)
                {
                    PositionAmount = ConvertUnitOfMeasure(Deal.UnitOfCommodityMeasureId!.Value, PositionAmount);
                }
                break;
            case (int)TransactionTypes.BasisBuySwap:
            case (int)TransactionTypes.FixedPriceSwap:
            case (int)TransactionTypes.Basis:
                {
                    // Signed volume is spread over the position's days by settle type before any
                    // unit conversion.
                    var Pos = volume * BuyButton;

                    PositionAmount = CalculatePositionAmountUsingSettleType(Pos);
                    if (Deal.UnitOfMeasureId != null && toUnitOfMeasureId != null)
                    {
                        PositionAmount = ConvertUnitOfMeasure(Deal.UnitOfMeasureId!.Value, PositionAmount);
                    }
                    break;
                }
            case (int)TransactionTypes.Freight:
                {
                    // Freight ignores the volume argument and uses the deal's own volume, with a
                    // null volume counting as 0, so both position amounts come from Deal.Volume
                    // for this type.
                    var pos = (Deal.Volume ?? 0) * BuyButton;

                    PositionAmount = CalculatePositionAmountUsingSettleType(pos, forceCalendarDays: true);
                    if (Deal.UnitOfMeasureId != null && toUnitOfMeasureId != null)
                    {
                        PositionAmount = ConvertUnitOfMeasure(Deal.UnitOfMeasureId!.Value, PositionAmount);
                    }
                    break;
                }
            case (int)TransactionTypes.CrudeFixedPrice:
                PositionAmount = volume * BuyButton;
                break;
        }

        return PositionAmount;
    }

    /// <summary>
    /// Spreads a signed volume over the position's days according to Deal.VolumeTypeId and
    /// SettleTypeId. Deal.StartDate must be non-null. A volume type that matches none of the four
    /// branches, or EqualMonthly with neither settle type, returns 0.
    /// </summary>
    private double CalculatePositionAmountUsingSettleType(double volume, bool forceCalendarDays = false)
    {
        var StartDate = Deal.StartDate!.Value;
        var PositionAmount = 0.0;

        // The monthly denominator runs from the later of the position month's first day and the
        // deal start, through the last day of the position's end month. Example: position Mar 10
        // to Mar 20 with a deal starting Mar 5 gives Mar 5 to Mar 31, which is 27 days.
        var SP = Util.Date.FirstDayOfMonth(PositionStartDate);
        var SD = SP > StartDate ? SP : StartDate;
        var ED = Util.Date.LastDayOfMonth(PositionEndDate);

        var NoOfDays = Convert.ToDouble((ED.ToDateTime(TimeOnly.MinValue) - SD.ToDateTime(TimeOnly.MinValue)).Days + 1);
        var NoOfBusDays = Convert.ToDouble(Util.Date.GetBusinessDaysCount(SD, ED, holidays));

        var bBusDay = Deal.SettleTypeId == (int)SettleTypes.Business;
        var bCalDay = Deal.SettleTypeId == (int)SettleTypes.Calendar;

        var bWholeMonth = Deal.VolumeTypeId == (int)VolumeTypes.WholeMonth;
        var bEqualMonthly = Deal.VolumeTypeId == (int)VolumeTypes.EqualMonthly;
        var bEqualDaily = Deal.VolumeTypeId == (int)VolumeTypes.EqualDaily;
        var bOther = Deal.VolumeTypeId == (int)VolumeTypes.Other;

        // Freight passes true, which counts calendar days whatever the deal's settle type is.
        if (forceCalendarDays)
        {
            bBusDay = false;
            bCalDay = true;
        }

        if (bWholeMonth)
        {
            // Volume is treated as a daily rate here: 100 per day over a 31-day position gives
            // 3100.
            PositionAmount = volume * CalendarDaysInPosition;
        }
        else if (bEqualMonthly)
        {
            if (bBusDay)
            {
                // Example with the 27-day window above and 11 calendar days in the position: a
                // volume of 270 gives 270 / 27 * 11 = 110. The business-day branch does the same
                // with business-day counts.
                PositionAmount = (volume / NoOfBusDays) * BusinessDaysInPosition;
            }
            else if (bCalDay)
            {
                PositionAmount = (volume / NoOfDays) * CalendarDaysInPosition;
            }
        }
        else if (bOther)
        {
            // With a settle type that is neither business nor calendar, the Other volume type
            // falls through and returns 0 instead of throwing.
            if (bBusDay)
            {
                throw new NotImplementedException("The settle type of \"Other\" has not been implemented yet.");
            }

            if (bCalDay)
            {
                throw new NotImplementedException("The settle type of \"Other\" has not been implemented yet.");
            }
        }
        else if (bEqualDaily)
        {
            // Spreads the deal's volume over all of its days and keeps the share that falls in
            // this position. Example: volume 300 over a 30-day deal with a 10-day position gives
            // 100.
            var DaysInDeal = 0;
            var DaysInPosition = 0;
            if (bBusDay)
            {
                DaysInDeal = Convert.ToInt32(BusinessDaysInDeal);
                DaysInPosition = Convert.ToInt32(BusinessDaysInPosition);
            }
            else if (bCalDay)
            {
                DaysInDeal = Convert.ToInt32(CalendarDaysInDeal);
                DaysInPosition = Convert.ToInt32(CalendarDaysInPosition);
            }

            // A zero day count arises when neither settle type matches or the deal spans no
            // business days; in that case the full volume is returned unscaled.
            if (DaysInDeal == 0)
            {
                PositionAmount = volume;
            }
            else
            {
                PositionAmount = volume / Convert.ToDouble(DaysInDeal) * Convert.ToDouble(DaysInPosition);
            }
        }

        return PositionAmount;
    }

    /// <summary>
    /// Builds the final physical price from a base price. BasisPrice is added when
    /// IncludeBasisInContractPrice is set, then four cost adjustments are subtracted, and each is
    /// zero unless GetPriceAdjustment's conditions hold. Example: base 3.00, BasisPrice 0.10
    /// included and matched by its filter gives 3.10 - 0.10 = 3.00, before margins are taken off.
    /// </summary>
    private double GetFinalPhysicalContractPrice(double ContractPrice)
    {
        var executionMargin = Util.Nz(Deal.CostExecutionMargin);
        var salesMargin = Util.Nz(Deal.CostSalesMargin);
        var nymexMargin = Util.Nz(Deal.CostNymexExecution);

        // The deal's own TransactionTypeId and BuyButton, with null read as 0, are passed here
        // rather than this row's properties; each ValParams flag selects which deals a margin
        // applies to.
        var costExec = GetPriceAdjustment(
            Deal.FixedPriceButton.GetValueOrDefault(), Deal.TransactionTypeId.GetValueOrDefault(), Deal.BuyButton.GetValueOrDefault(),
            valParams.ExecutionMarginBuySell, executionMargin);

        var costSales = GetPriceAdjustment(
            Deal.FixedPriceButton.GetValueOrDefault(), Deal.TransactionTypeId.GetValueOrDefault(), Deal.BuyButton.GetValueOrDefault(),
            valParams.MarginBuySell, salesMargin);

        var costNymex = GetPriceAdjustment(
            Deal.FixedPriceButton.GetValueOrDefault(), Deal.TransactionTypeId.GetValueOrDefault(), Deal.BuyButton.GetValueOrDefault(),
            valParams.NymexExecutionBuySell, nymexMargin);

        var basis = GetPriceAdjustment(
            Deal.FixedPriceButton.GetValueOrDefault(), Deal.TransactionTypeId.GetValueOrDefault(), Deal.BuyButton.GetValueOrDefault(),
            valParams.BasisBuySell, BasisPrice);

        var Price = ContractPrice + (valParams.IncludeBasisInContractPrice ? BasisPrice : 0);

        return Price - costExec - costSales - costNymex - basis;
    }

    /// <summary>
    /// Computes the contract price and, for the physical types, also records IsPosted,
    /// IsMonthlyIndexDeal and PriceParts, which GetIsPosted and GetIsMonthlyIndexDeal read back
    /// afterwards.
    /// </summary>
    private double GetContractPrice()
    {
        double ContractPrice;

        switch (TransactionTypeId)
        {
            case (int)TransactionTypes.Physical:
            case (int)TransactionTypes.Freight:
            case (int)TransactionTypes.CrudeFixedPrice:
                // Reset first, so only a branch below that finds a price can mark the row posted.
                IsPosted = false;
                if (Deal.FixedPriceButton == 1)
                {
                    ContractPrice = Convert.ToDouble(Deal.FixedPrice);
                    ContractPrice = GetFinalPhysicalContractPrice(ConvertPrice(Deal.UnitFixedPriceId, ContractPrice));
                    IsPosted = true;
                    IsMonthlyIndexDeal = false;
                }
                else if (Deal.PriceIndexId != null)
                {
                    PricerResult priceResult;
                    // IsBeforeForwardMonth is true for any position that ends before the month
                    // after the as-of date.
                    if (isForMeterDetail && IsBeforeForwardMonth)
                    {
                        priceResult = pricer.GetMostRecentPostedPrice(Deal.PriceIndexId!.Value, PositionStartDate);
                    }
                    else
                    {
                        priceResult = pricer.GetPostedOrForwardPrice(Deal.PriceIndexId!.Value, PositionStartDate);
                    }

                    if (pricer.IsMissingPrice(priceResult.Price))
                    {
                        // The missing marker skips margin adjustments, but the pricer's parts and
                        // flags are still copied below.
                        ContractPrice = -99999;
                    }
                    else
                    {
                        ContractPrice = GetFinalPhysicalContractPrice(priceResult.Price.GetValueOrDefault());
                    }
                    PriceParts = priceResult.PriceParts;
                    IsPosted = priceResult.IsPosted;
                    IsMonthlyIndexDeal = priceResult.IsMonthly;
                }
                else
                {
                    ContractPrice = -99999;
                    IsPosted = false;
                    IsMonthlyIndexDeal = false;
                }

                // The tax credit is subtracted for a buyer (BuyButton 1) and added for a seller
                // (-1), and is skipped when the price is the missing marker.
                var bTaxCreditTransaction = TransactionTypeId == (int)TransactionTypes.Freight;
                if (bTaxCreditTransaction)
                {
                    if (Deal.TaxCredit != null && ContractPrice != -99999)
                    {
                        var taxCredit = GetTaxCredit();
                        ContractPrice += Deal.BuyButton.GetValueOrDefault() * -1 * taxCredit;
                    }
                }
                break;
            case (int)TransactionTypes.FuturesEFP:
                if (Deal.FixedPrice != null)
                {
                    ContractPrice = Deal.FixedPrice!.Value;
                    ContractPrice = ConvertPrice(Deal.UnitCommodityPriceId, ContractPrice);
                }
                else
                {
                    // Without a fixed price the deal is valued at its own market price, so
                    // ContractValue equals MarketAmount.
                    ContractPrice = MarketPrice;
                }
                IsPosted = true;
                break;
            case (int)TransactionTypes.BasisBuySwap:
                // A missing swap price becomes -99999, and that marker is not converted.
                ContractPrice = Deal.Basis ?? -99999;
                ContractPrice = Deal.Basis == null ? ContractPrice : ConvertPrice(Deal.UnitBasisPriceId, ContractPrice);
                break;
            case (int)TransactionTypes.FixedPriceSwap:
                ContractPrice = Deal.FixedPrice ?? -99999;
                ContractPrice = Deal.FixedPrice == null ? ContractPrice : ConvertPrice(Deal.UnitFixedPriceId, ContractPrice);
                break;
            case (int)TransactionTypes.Basis:
                // Premium or discount is used as given, with no unit conversion; null becomes 0.
                ContractPrice = Deal.PremiumOrDiscount ?? 0;
                break;
            default:
                throw new NotImplementedException("Implement me!");
        }

        return ContractPrice;
    }

    private double GetTaxCredit()
    {
        var TaxCredit = Util.Nz(Deal.TaxCredit);
        TaxCredit = ConvertPrice(Deal.UnitTaxCreditId, TaxCredit);

        return TaxCredit;
    }

    /// <summary>
    /// Passes the price through unchanged unless both the source unit and the target unit are
    /// known.
    /// </summary>
    private double ConvertPrice(int? FromUnitPriceId, double PriceToConvert)
    {
        if (FromUnitPriceId != null && toPriceId != null)
        {
            return unitConverter.GetPrice(FromUnitPriceId!.Value, toPriceId!.Value, PriceToConvert);
        }
        return PriceToConvert;
    }

    /// <summary>
    /// Passes the volume through unchanged unless both unit ids are known; callers also check the
    /// ids before calling.
    /// </summary>
    private double ConvertUnitOfMeasure(int? FromUnitOfMeasureId, double VolumeToConvert)
    {
        if (FromUnitOfMeasureId != null && toUnitOfMeasureId != null)
        {
            return unitConverter.GetVolume(FromUnitOfMeasureId!.Value, toUnitOfMeasureId!.Value, VolumeToConvert);
        }
        return VolumeToConvert;
    }

    /// <summary>
    /// Computes the market price per transaction type and, for the swap and basis types, also
    /// assigns IsPosted. A type not listed returns 0.
    /// </summary>
    private double GetMarketPrice()
    {
        double MarketPrice = 0;

        switch (TransactionTypeId)
        {
            case (int)TransactionTypes.Physical:
            case (int)TransactionTypes.Freight:
            case (int)TransactionTypes.CrudeFixedPrice:
                if (Deal.MarketPostingIndexId != null)
                {
                    // A null price from the pricer becomes 0 here, while a deal with no posting
                    // index gets the -99999 marker.
                    MarketPrice = pricer.GetPostedOrForwardPrice(Deal.MarketPostingIndexId.GetValueOrDefault(), PositionStartDate).Price.GetValueOrDefault();
                }
                else
                {
                    MarketPrice = -99999;
                }
                break;
            case (int)TransactionTypes.FuturesEFP:
                // Deal.ProductId must be non-null, and the product must have an entry in
                // futuresDefaultIndexes.
                var newIndexID = GetFuturesDefaultIndex(Deal.ProductId!.Value);
                MarketPrice = pricer.GetForwardPrice(newIndexID, PositionStartDate).Price.GetValueOrDefault();
                break;
            case (int)TransactionTypes.BasisBuySwap:
                var futureIndexId = GetFuturesDefaultIndex(Deal.ProductId!.Value);
                PricerResult Current;
                PricerResult New;
                // A position that starts later in the as-of month is priced at the as-of date and
                // falls back to its own start date only when that price is missing. Example: as-of
                // Jun 10 and start Jun 15 first tries Jun 10.
                var isAsOfMonth = Util.Date.FirstDayOfMonth(PositionStartDate) == Util.Date.FirstDayOfMonth(valParams.AsOfDate);
                if (isAsOfMonth && PositionStartDate > valParams.AsOfDate)
                {
                    New = pricer.GetPostedOrForwardPrice(Deal.PriceIndexId.GetValueOrDefault(), valParams.AsOfDate);
                    if (pricer.IsMissingPrice(New.Price))
                    {
                        New = pricer.GetPostedOrForwardPrice(Deal.PriceIndexId.GetValueOrDefault(), PositionStartDate);
                    }

                    // Current
                    Current = pricer.GetPostedOrForwardPrice(futureIndexId, valParams.AsOfDate);
                    if (pricer.IsMissingPrice(Current.Price))
                    {
                        Current = pricer.GetPostedOrForwardPrice(futureIndexId, PositionStartDate);
                    }
                }
                else
                {
                    New = pricer.GetPostedOrForwardPrice(Deal.PriceIndexId.GetValueOrDefault(), PositionStartDate);
                    Current = pricer.GetPostedOrForwardPrice(futureIndexId, PositionStartDate);
                }

                var CurrentKnown = !pricer.IsMissingPrice(Current.Price);
                var NewKnown = !pricer.IsMissingPrice(New.Price);

                IsPosted = CurrentKnown && NewKnown;
                if (pricer.IsMissingPrice(New.Price) || pricer.IsMissingPrice(Current.Price))
                {
                    MarketPrice = -99999;
                }
                else
                {
                    // The swap's market value is the index price minus the futures price, and it
                    // is filled only when both are known.
                    MarketPrice = New.Price.GetValueOrDefault() - Current.Price.GetValueOrDefault();
                }
                break;
            case (int)TransactionTypes.FixedPriceSwap:
                // Uses the same as-of-month rule as BasisBuySwap but with no fallback; a null
                // price becomes 0 and IsPosted comes straight from the pricer.
                var isSameMonth = Util.Date.FirstDayOfMonth(PositionStartDate) == Util.Date.FirstDayOfMonth(valParams.AsOfDate);
                PricerResult newPricerResult;
                if (isSameMonth && PositionStartDate > valParams.AsOfDate)
                {
                    newPricerResult = pricer.GetPostedOrForwardPrice(Deal.PriceIndexId.GetValueOrDefault(), valParams.AsOfDate);
                }
                else
                {
                    newPricerResult = pricer.GetPostedOrForwardPrice(Deal.PriceIndexId.GetValueOrDefault(), PositionStartDate);
                }
                IsPosted = newPricerResult.IsPosted;
                MarketPrice = newPricerResult.Price.GetValueOrDefault();
                break;
            case (int)TransactionTypes.Basis:
                var pricerResult1 = pricer.GetPostedOrForwardPrice(Deal.PriceIndexId.GetValueOrDefault(), PositionStartDate);
                var pricerResult2 = pricer.GetPostedOrForwardPrice(Deal.PriceIndexId2.GetValueOrDefault(), PositionStartDate);
                IsPosted = pricerResult1.IsPosted && pricerResult2.IsPosted;
                if (pricer.IsMissingPrice(pricerResult1.Price) || pricer.IsMissingPrice(pricerResult2.Price))
                {
                    MarketPrice = -99999;
                }
                else
                {
                    // The difference is rounded to 10 decimal places, away from zero, which
                    // removes floating-point noise from the subtraction.
                    MarketPrice = Math.Round(pricerResult1.Price.GetValueOrDefault() - pricerResult2.Price.GetValueOrDefault(), 10, MidpointRounding.AwayFromZero);
                }
                break;
            default:
                break;
        }

        return MarketPrice;
    }

    /// <summary>
    /// For a product missing from the map it calls Pricer.ThrowFuturesDefaultException; otherwise
    /// it returns the mapped index id.
    /// </summary>
    private int GetFuturesDefaultIndex(int productId)
    {
        if (!futuresDefaultIndexes.ContainsKey(productId))
        {
            Pricer.ThrowFuturesDefaultException(productId);
        }

        return futuresDefaultIndexes[productId];
    }

    /// <summary>
    /// Only CrudeFixedPrice deals have a base price: the invoice price minus premium or discount,
    /// roll price and both adjustments. Example: invoice 75.00, PremOrDisc 1.00, roll 0.50 and
    /// adjustments 0.20 and 0.10 give 73.20. A -99999 component is subtracted like any other
    /// number.
    /// </summary>
    private double GetCrudeBasePrice()
    {
        var isCrudeFixedPricedTransaction = TransactionTypeId == (int)TransactionTypes.CrudeFixedPrice;
        if (isCrudeFixedPricedTransaction == false)
        {
            return 0;
        }

        return invoicePrice.Value - PremOrDisc - crudeRollPrice.Value - crudeArgusAdj1.Value - crudeArgusAdj2.Value;
    }

    /// <summary>
    /// Matches a parenthesised run containing a bracketed PMTD token, a minus sign, a bracketed
    /// digit-MTD token and a multiplication; the matched text is priced as an equation.
    /// </summary>
    [GeneratedRegex(@"\((?:.*?\[.*?•PMTD\].*?-.*?\[.*?•\dMTD\].*?\*.*?)+\)+")]
    private static partial Regex CrudeRollPriceRegex();

    private double GetCrudeRollPrice()
    {
        double CrudeRollPrice = 0;
        var isCrudeFixedPricedTransaction = TransactionTypeId == (int)TransactionTypes.CrudeFixedPrice;
        // A null Indexes collection or a null definition both become an empty string, which the
        // next check treats as not hybrid.
        var hybridDefinition = Deal.PriceIndexId == null ? "" : pricer.Indexes?[Deal.PriceIndexId.Value].HybridIndexDefinition ?? "";
        // Only hybrid definitions are searched.
        var isHybridIndex = (Deal.PriceIndexId != null && Deal.PriceIndexType == (int)PriceIndexTypes.Hybrid) && !string.IsNullOrWhiteSpace(hybridDefinition);
        if (isCrudeFixedPricedTransaction == false || isHybridIndex == false)
        {
            return 0;
        }

        string equationString;
        // Only the first match is used; a definition with no match yields a roll price of 0.
        var match = CrudeRollPriceRegex().Match(hybridDefinition);
        if (match.Success)
        {
            equationString = match.Value;
        }
        else
        {
            return 0;
        }

        // The matched fragment is priced as its own equation at the position start date; a missing
        // result becomes -99999.
        var pricerResult = pricer.GetEquationPostedOrForwardPrice(equationString, PositionStartDate);
        if (pricer.IsMissingPrice(pricerResult.Price))
        {
            CrudeRollPrice = -99999;
        }
        else
        {
            CrudeRollPrice = pricerResult.Price!.Value;
        }

        return CrudeRollPrice;
    }

    /// <summary>
    /// Matches one bracketed token that contains AGTD; GetCrudeArgusAdj1 prices the first such
    /// token and GetCrudeArgusAdj2 the second.
    /// </summary>
    [GeneratedRegex(@"\[[^\]]*AGTD[^\]]*\]")]
    private static partial Regex CrudeArgusAdjRegex();

    private double GetCrudeArgusAdj1()
    {
        double CrudeArgusAdj1 = 0;
        var isCrudeFixedPricedTransaction = TransactionTypeId == (int)TransactionTypes.CrudeFixedPrice;
        var hybridDefinition = Deal.PriceIndexId == null ? "" : pricer.Indexes?[Deal.PriceIndexId.Value].HybridIndexDefinition ?? "";
        var isHybridIndex = (Deal.PriceIndexId != null && Deal.PriceIndexType == (int)PriceIndexTypes.Hybrid) && !string.IsNullOrWhiteSpace(hybridDefinition);
        if (isCrudeFixedPricedTransaction == false || isHybridIndex == false)
        {
            return 0;
        }

        string equationString;
        // Match returns the first AGTD token in the hybrid definition.
        var match = CrudeArgusAdjRegex().Match(hybridDefinition);
        if (match.Success)
        {
            equationString = match.Value;
        }
        else
        {
            return 0;
        }

        var pricerResult = pricer.GetEquationPostedOrForwardPrice(equationString, PositionStartDate);
        if (pricer.IsMissingPrice(pricerResult.Price))
        {
            CrudeArgusAdj1 = -99999;
        }
        else
        {
            CrudeArgusAdj1 = pricerResult.Price!.Value;
        }

        return CrudeArgusAdj1;
    }

    private double GetCrudeArgusAdj2()
    {
        double CrudeArgusAdj2 = 0;
        var isCrudeFixedPricedTransaction = TransactionTypeId == (int)TransactionTypes.CrudeFixedPrice;
        var hybridDefinition = Deal.PriceIndexId == null ? "" : pricer.Indexes?[Deal.PriceIndexId.Value].HybridIndexDefinition ?? "";
        var isHybridIndex = (Deal.PriceIndexId != null && Deal.PriceIndexType == (int)PriceIndexTypes.Hybrid) && !string.IsNullOrWhiteSpace(hybridDefinition);
        if (isCrudeFixedPricedTransaction == false || isHybridIndex == false)
        {
            return 0;
        }

        string equationString;
        var matches = CrudeArgusAdjRegex().Matches(hybridDefinition);
        // A definition with fewer than two AGTD tokens has no second adjustment and returns 0.
        if (matches.Count >= 2)
        {
            equationString = matches[1].Value;
        }
        else
        {
            return 0;
        }

        var pricerResult = pricer.GetEquationPostedOrForwardPrice(equationString, PositionStartDate);
        if (pricer.IsMissingPrice(pricerResult.Price))
        {
            CrudeArgusAdj2 = -99999;
        }
        else
        {
            CrudeArgusAdj2 = pricerResult.Price!.Value;
        }

        return CrudeArgusAdj2;
    }

    /// <summary>
    /// Only Physical and CrudeFixedPrice rows get a label; every other type returns an empty
    /// string.
    /// </summary>
    private string GetBaseOrSwingText()
    {
        var isPhysicalTransaction = TransactionTypeId == (int)TransactionTypes.Physical;
        var isCrudeFixedPriceTransaction = TransactionTypeId == (int)TransactionTypes.CrudeFixedPrice;
        if (isPhysicalTransaction == false && isCrudeFixedPriceTransaction == false)
        {
            return string.Empty;
        }
        return GetBaseOrSwingText(
            physicalDealTypeId: Deal.PhysicalDealTypeId,
            fixedPriceButton: Deal.FixedPriceButton,
            startDate: Deal.StartDate,
            endDate: Deal.EndDate,
            indexTypeId: Deal.PriceIndexType);
    }

    /// <summary>
    /// Buy or Sell deals are Swing when they are not fixed-price but use a Fixed index, or when
    /// they are fixed-price but do not cover whole months; otherwise they are Baseload. Any other
    /// deal type, including null, is Swing.
    /// </summary>
    public static string GetBaseOrSwingText(int? physicalDealTypeId, int? fixedPriceButton,
    DateOnly? startDate, DateOnly? endDate, int? indexTypeId)
    {
        string BaseOrSwingText;
        var isBuyOrSell = physicalDealTypeId == (int)DealTypes.Buy || physicalDealTypeId == (int)DealTypes.Sell;
        if (isBuyOrSell)
        {
            bool fixedPriceIsNo, fixedPriceIsYes, indexTypeIsFixed, isNotWholeMonths;


            fixedPriceIsNo = fixedPriceButton == (int)FixedPriceButtons.No;
            fixedPriceIsYes = fixedPriceButton == (int)FixedPriceButtons.Yes;
            indexTypeIsFixed = indexTypeId == (int)PriceIndexTypes.Fixed;
            // A null start date counts as not whole months, because null never equals 1. Example:
            // Mar 1 to Apr 30 covers whole months, while Mar 5 to Apr 30 does not.
            isNotWholeMonths = startDate?.Day != 1 ||
                endDate.GetValueOrDefault() != Util.Date.LastDayOfMonth(endDate.GetValueOrDefault());
            if (fixedPriceIsNo && indexTypeIsFixed)
            {
                BaseOrSwingText = "Swing";
            }
            else if (fixedPriceIsYes && isNotWholeMonths)
            {
                BaseOrSwingText = "Swing";
            }
            else
            {
                BaseOrSwingText = "Baseload";
            }
        }
        else
        {
            BaseOrSwingText = "Swing";
        }

        return BaseOrSwingText;
    }

    /// <summary>
    /// Physical types add a fuel charge that is a percentage of the contract price, a fixed fuel
    /// charge and the converted premium or discount. Example: 3.00 with 2 percent, 0.05 and 0.10
    /// gives 3.00 + 0.06 + 0.05 + 0.10 = 3.21. Other types invoice at ContractPrice, and unlisted
    /// types get 0.
    /// </summary>
    private double GetInvoicePrice()
    {
        var InvoicePrice = 0.0;
        switch (TransactionTypeId)
        {
            case (int)TransactionTypes.Physical:
            case (int)TransactionTypes.Freight:
            case (int)TransactionTypes.CrudeFixedPrice:
                var CoreContractPrice = ContractPrice;
                // TnEFuelPercent is stored as a whole percentage, so 2 becomes 0.02.
                var PercentageFuelCharges = Util.Nz(Deal.TnEFuelPercent) / 100;
                var FixedFuelCharges = Util.Nz(Deal.TnEExpense);
                var PremiumOrDiscount = Util.Nz(Deal.PremiumOrDiscount);
                PremiumOrDiscount = ConvertPrice(Deal.UnitPremDiscPriceId, PremiumOrDiscount);

                InvoicePrice = CoreContractPrice + PercentageFuelCharges * CoreContractPrice + FixedFuelCharges + PremiumOrDiscount;
                break;
            case (int)TransactionTypes.FuturesEFP:
                InvoicePrice = ContractPrice;
                break;
            case (int)TransactionTypes.BasisBuySwap:
                InvoicePrice = ContractPrice;
                break;
            case (int)TransactionTypes.FixedPriceSwap:
                InvoicePrice = ContractPrice;
                break;
            case (int)TransactionTypes.Basis:
                InvoicePrice = ContractPrice;
                break;
        }

        return InvoicePrice;
    }

    /// <summary>
    /// Physical types settle once the position has ended by the as-of date. Swaps and basis deals
    /// against a Fixed index settle once the position has started, and otherwise follow IsPosted.
    /// FuturesEFP settles when its product and month appear in expiredContractMonths.
    /// </summary>
    private bool GetIsSettled()
    {
        switch (TransactionTypeId)
        {
            case (int)TransactionTypes.Physical:
                return PositionEndDate <= valParams.AsOfDate;
            case (int)TransactionTypes.Freight:
                return PositionEndDate <= valParams.AsOfDate;
            case (int)TransactionTypes.CrudeFixedPrice:
                return PositionEndDate <= valParams.AsOfDate;
            case (int)TransactionTypes.BasisBuySwap:
            case (int)TransactionTypes.FixedPriceSwap:
                var IndexTypeIsFixed = Deal.PriceIndexType == (int)PriceIndexTypes.Fixed;
                if (IndexTypeIsFixed)
                {
                    return PositionStartDate <= valParams.AsOfDate;
                }
                else
                {
                    return IsPosted;
                }
            case (int)TransactionTypes.Basis:
                var PriceIndex1IsFixed = Deal.PriceIndexType == (int)PriceIndexTypes.Fixed;
                var PriceIndex2IsFixed = Deal.PriceIndexType2 == (int)PriceIndexTypes.Fixed;
                // Either leg being Fixed is enough for the date rule to apply.
                var IndexTypesAreFixed = PriceIndex1IsFixed || PriceIndex2IsFixed;
                if (IndexTypesAreFixed)
                {
                    return PositionStartDate <= valParams.AsOfDate;
                }
                else
                {
                    return IsPosted;
                }
            case (int)TransactionTypes.FuturesEFP:
                var startOfPeriodDate = Util.Date.FirstDayOfMonth(PositionStartDate);
                var productId = Deal.ProductId!.Value;
                // The key uses the first day of the position month, so the map must be keyed the
                // same way.
                var key = new IntegerDatePair(productId, startOfPeriodDate);
                return expiredContractMonths.ContainsKey(key);
            default:
                return IsPosted;
        }
    }

    private double GetCalendarDaysInPosition()
    {
        // Counts days inclusively, so a position from Mar 1 to Mar 31 gives 31, and a single day
        // gives 1.
        return Convert.ToDouble((PositionEndDate.ToDateTime(TimeOnly.MinValue) - PositionStartDate.ToDateTime(TimeOnly.MinValue)).Days + 1);
    }

    private double GetBusinessDaysInPosition()
    {
        return Util.Date.GetBusinessDaysCount(PositionStartDate, PositionEndDate, holidays);
    }

    private double GetCalendarDaysInDeal()
    {
        // Both deal dates must be non-null; the count is inclusive, like the position count.
        var StartDate = Deal.StartDate!.Value.ToDateTime(TimeOnly.MinValue);
        var EndDate = Deal.EndDate!.Value.ToDateTime(TimeOnly.MinValue);
        var CalendarDaysInDeal = (EndDate - StartDate).Days + 1;
        return Convert.ToDouble(CalendarDaysInDeal);
    }

    private double GetBusinessDaysInDeal()
    {
        return Util.Date.GetBusinessDaysCount(Deal.StartDate!.Value, Deal.EndDate!.Value, holidays);
    }

    /// <summary>
    /// True only when both the start and the end of the position fall in the as-of month.
    /// </summary>
    private bool GetIsInCurrentMonth()
    {
        var currentMonth = new DateTime(valParams.AsOfDate.Year, valParams.AsOfDate.Month, 1);
        var positionStartMonth = new DateTime(PositionStartDate.Year, PositionStartDate.Month, 1);
        var positionEndMonth = new DateTime(PositionEndDate.Year, PositionEndDate.Month, 1);
        return positionStartMonth == currentMonth && positionEndMonth == currentMonth;
    }

    /// <summary>
    /// Example: as-of Jun 10 makes the forward month Jul 1, so Jun 15 to Jun 30, or any earlier
    /// month, is true, while Jun 20 to Jul 5 is false.
    /// </summary>
    private bool GetIsBeforeForwardMonth()
    {
        var currentMonth = new DateOnly(valParams.AsOfDate.Year, valParams.AsOfDate.Month, 1);
        var forwardMonth = currentMonth.AddMonths(1);
        return PositionStartDate < forwardMonth && PositionEndDate < forwardMonth;
    }

    /// <summary>
    /// Returns FilterPrice only for Physical fixed-price deals, and only when the filter flag is
    /// Base or equals the deal's BuyButton; in every other case the adjustment is 0.
    /// </summary>
    private static double GetPriceAdjustment(int FixedPriceButton, int TransactionTypeId, int BuyButton, int? FilterFlag, double FilterPrice)
    {
        var CostAdj = 0.0;

        if (FixedPriceButton == (int)FixedPriceButtons.Yes && TransactionTypeId == (int)TransactionTypes.Physical)
        {
            if (FilterFlag == (int)BuyButtonTypes.Base || FilterFlag == BuyButton)
            {
                CostAdj = Util.Nz(FilterPrice);
            }
        }

        return CostAdj;
    }
}
