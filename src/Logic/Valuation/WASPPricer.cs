/*
 * Computes a contract-weighted average price for futures deals sharing a WASP number. It also
 * computes a hedge fee from how many months the accounting month lies past the as-of month. The
 * first use loads broker commissions and all non-pooled futures deals traded on or before the
 * as-of date, joined to their brokers and grouped by WaspNum. Both loads are cached for the
 * instance's lifetime. GetWaspVolPrice optionally drops one existing ticket and adds an unsaved
 * deal before averaging. GetWaspPrice returns only the resulting price.
 */
using Fast.Database.Models;
using Fast.Logic.DealModifier;

namespace Fast.Logic.Valuation;

public class WASPPricer
{
    private readonly MyDbContext db;
    private readonly DateOnly asOfDate;

    /// <summary>
    /// The as-of date is always moved to its month's last day, so trading-date filtering includes
    /// that whole month. A null date means the current month.
    /// </summary>
    public WASPPricer(MyDbContext context, DateOnly? asOfDate)
    {
        db = context;

        if (asOfDate == null)
        {
            this.asOfDate = Util.Date.LastDayOfMonth(DateTime.Today);
        }
        else
        {
            this.asOfDate = Util.Date.LastDayOfMonth(asOfDate.Value);
        }
    }

    /// <summary>
    /// Loaded on first access and never refreshed. A null broker commission becomes 0.
    /// </summary>
    Dictionary<int, double> brokerCommissions = null;
    Dictionary<int, double> BrokerCommissions
    {
        get
        {
            if (brokerCommissions == null)
            {
                brokerCommissions = db.Brokers.ToDictionary(x => x.Id, x => x.Commission ?? 0);
            }

            return brokerCommissions;
        }
    }

    /// <summary>
    /// One futures deal. BuyButton acts as a sign multiplier on contracts in every weighted sum.
    /// </summary>
    private class WaspStructure
    {
        public string TicketNum { get; set; } = "";
        public string WaspNum { get; set; } = "";
        public int Contracts { get; set; }
        public double Price { get; set; }
        public double HedgeFee { get; set; }
        public double Commission { get; set; }
        public int BuyButton { get; set; }
    }

    /// <summary>
    /// The inner join drops deals whose BrokerId matches no broker. The ILookup returns an empty
    /// sequence for a WaspNum with no deals.
    /// </summary>
    ILookup<string, WaspStructure> dealsByWaspNum = null;
    ILookup<string, WaspStructure> DealsByWaspNum
    {
        get
        {
            if (dealsByWaspNum == null)
            {
                dealsByWaspNum = db.Deals.Join(db.Brokers, d => d.BrokerId, b => b.Id, (d, b) => new { d, b })
                                        .Where(x => (x.d.TransactionTypeId == (int)TransactionTypeConstants.FUTURES) && (x.d.IsPooledFutureDeal == 0) && (x.d.TradingDate <= asOfDate))
                                        .Select(x => new WaspStructure
                                        {
                                            TicketNum = x.d.TicketNum ?? "",
                                            WaspNum = x.d.WaspNum ?? "",
                                            Contracts = x.d.NumOfContracts.GetValueOrDefault(),
                                            Price = x.d.FixedPrice.GetValueOrDefault(),
                                            HedgeFee = x.d.HedgeFee.GetValueOrDefault(),
                                            Commission = x.b.Commission.GetValueOrDefault(),
                                            BuyButton = x.d.BuyButton.GetValueOrDefault()
                                        })
                                        .ToLookup(x => x.WaspNum);
            }

            return dealsByWaspNum;
        }
    }

    public double GetWaspPrice(string WASPNum, int? productId, string TicketNum, int? NumOfContracts,
                            double? FixedPrice, double? HedgeFee, int? BrokerId, int? BuyButton, DateOnly? AccountingMonth)
    {
        WASPVolPriceResult luVol = GetWaspVolPrice(WASPNum, productId, TicketNum, NumOfContracts,
                                FixedPrice, HedgeFee, BrokerId, BuyButton, AccountingMonth);

        return luVol.Price.GetValueOrDefault();
    }

    public class WASPVolPriceResult
    {
        public double? Price { get; set; }
        public int? Volume { get; set; }
        public double? HedgeFee { get; set; }
    }

    public WASPVolPriceResult GetWaspVolPrice(string WASPNum, int? ProductId, string TicketNum, int? NumOfContracts,
                                            double? FixedPrice, double? HedgeFee, int? BrokerId, int? BuyButton, DateOnly? AccountingMonth)
    {
        WASPVolPriceResult result = new WASPVolPriceResult();

        // A null accounting month means today, which feeds the month offset below.
        AccountingMonth = (AccountingMonth == null) ? DateOnly.FromDateTime(DateTime.Today) : AccountingMonth;

        List<WaspStructure> relevantDeals = DealsByWaspNum[WASPNum].ToList();

        // Removing the ticket first keeps a deal being re-priced from being counted twice when it
        // is added back as the temporary deal.
        if (!string.IsNullOrEmpty(TicketNum))
        {
            //exclude the deal with the matching ticket
            relevantDeals = relevantDeals.Where(x => x.TicketNum != TicketNum).ToList();
        }

        double commission = 0;
        if (BrokerId != null)
        {
            // A BrokerId missing from the brokers table throws KeyNotFoundException.
            commission = BrokerCommissions[BrokerId.Value];
        }

        // The unsaved deal joins the average only when NumOfContracts is given. Null price, fee
        // and BuyButton become 0, and a BuyButton of 0 contributes nothing.
        if (NumOfContracts != null)
        {
            //Temp FWAP deal not recorded yet
            WaspStructure tempDeal = new WaspStructure
            {
                TicketNum = TicketNum,
                WaspNum = WASPNum,
                Contracts = NumOfContracts.GetValueOrDefault(),
                Price = FixedPrice.GetValueOrDefault(),
                HedgeFee = HedgeFee.GetValueOrDefault(),
                Commission = commission, //is broker commission
                BuyButton = BuyButton.GetValueOrDefault()
            };

            relevantDeals.Add(tempDeal);
        }

        double volumePerContract = 0;
        if (ProductId != null)
        {
            volumePerContract = Valuater.GetVolumePerContract(ProductId.Value);
        }

        // Net contracts, since opposite signs offset. Example: 10 contracts at 3.00 with BuyButton
        // 1 and 5 at 3.30 with BuyButton 1 total 15, so the weighted price is (30 + 16.5) / 15 =
        // 3.10.
        int totalContracts = Math.Abs(relevantDeals.Sum(x => x.Contracts * x.BuyButton));

        double luPrice;
        if (totalContracts > 0)
        {
            double weightedPrice = Math.Abs((relevantDeals.Sum(x => x.Price * x.Contracts * x.BuyButton)) / totalContracts);
            double weightedHedgeFee = Math.Abs((relevantDeals.Sum(x => x.HedgeFee * x.Contracts * x.BuyButton)) / totalContracts);
            // Commission is charged only on sell legs (BuyButton -1), per contract, doubled, and
            // spread over the volume each contract represents. When ProductId is null,
            // volumePerContract stays 0 and no commission is taken.
            double weightedCommission = volumePerContract == 0 ? 0 : (relevantDeals.Sum(x => (x.BuyButton == (int)BuyButtonConstants.SELL_COMPANY ? x.Commission : 0) * x.Contracts) / totalContracts) * 2 / volumePerContract;

            luPrice = weightedPrice - weightedHedgeFee - weightedCommission;
        }
        else
        {
            // When the net is zero, the supplied FixedPrice (0 if null) is used as is, with no
            // hedge fee or commission deducted.
            luPrice = FixedPrice.GetValueOrDefault();
        }

        // Whole-month difference between the accounting month and the as-of month, ignoring days.
        long luMonthOffset = (AccountingMonth.Value.Year - asOfDate.Year) * 12 + (AccountingMonth.Value.Month - asOfDate.Month);
        double luHedgeFee;
        // Buy-company deals and accounting months at or before the as-of month carry no fee. One
        // month out costs 0.01, and each further month adds 0.005, so three months out gives 0.01
        // + 2 × 0.005 = 0.02.
        if (BuyButton.GetValueOrDefault() == (int)BuyButtonConstants.BUY_COMPANY)
        {
            luHedgeFee = 0;
        }
        else if (luMonthOffset > 1)
        {
            luHedgeFee = 0.01 + ((luMonthOffset - 1) * 0.005);
        }
        else if (luMonthOffset == 1)
        {
            luHedgeFee = 0.01;
        }
        else
        {
            luHedgeFee = 0;
        }

        // Volume is the net contract count, not a volume in units. HedgeFee is the month-offset
        // schedule fee, not the weighted deal hedge fee already subtracted from the price.
        result.Price = Math.Round(luPrice, 10, MidpointRounding.AwayFromZero);
        result.Volume = totalContracts;
        result.HedgeFee = Math.Round(luHedgeFee, 10, MidpointRounding.AwayFromZero);

        return result;
    }
}
