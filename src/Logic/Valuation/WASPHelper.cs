/*
 * Prices futures deals that share a wasp number and creates wasp numbers for corporate asset
 * futures deals. The constructor fixes an as-of date at a month end. Lazy, per-instance caches
 * group futures and physical deals traded up to that date by wasp number, and map brokers to
 * commissions. GetWaspVolAndPrice merges the cached futures deals with the deal being edited, nets
 * the contracts, takes the weighted average price, subtracts hedge fee and commission, and
 * converts net contracts to a daily physical volume. GetWaspNums lists a counterparty's wasp
 * numbers, adds the first number for the start month when missing, and can add the next number in
 * sequence.
 */
using Fast.Database.Models;
using Fast.Logic.DealModifier;
using Microsoft.EntityFrameworkCore;

namespace Fast.Logic.Valuation
{
    public class WASPHelper
    {
        private readonly MyDbContext db;
        /// <summary>
        /// The constructor overwrites this on both of its paths, so the initializer value is never
        /// used after construction.
        /// </summary>
        private readonly DateOnly asOfDate = DateOnly.FromDateTime(DateTime.Today);
        /// <summary>
        /// A null date means the current month. Any other date is moved to the last day of its
        /// month, so deals traded at any time in that month count.
        /// </summary>
        public WASPHelper(MyDbContext context, DateOnly? asOfDate)
        {
            db = context;
            if (asOfDate == null)
            {
                this.asOfDate = Util.Date.LastDayOfMonth(DateOnly.FromDateTime(DateTime.Today));
                return;
            }

            this.asOfDate = Util.Date.LastDayOfMonth(asOfDate.Value);
        }

        private Dictionary<int, double>? brokerCommissions;
        private Dictionary<int, double> BrokerCommissions
        {
            get
            {
                // Loaded on the first read and then kept for the life of the instance. A broker
                // with a null commission maps to 0.
                brokerCommissions ??= db.Brokers.ToDictionary(x => x.Id, x => x.Commission ?? 0);
                return brokerCommissions;
            }
        }

        private ILookup<string, WaspStructure>? futuresDealsByWaspNum;
        private ILookup<string, WaspStructure> FuturesDealsByWaspNum
        {
            get
            {
                // Runs once per instance. The inner join drops deals whose broker is not in the
                // Brokers table. The descending Id order is kept inside each lookup group.
                if (futuresDealsByWaspNum is null)
                    futuresDealsByWaspNum = db.Deals
                        .Join(db.Brokers,
                        d => d.BrokerId,
                        b => b.Id,
                        (d, b) => new { d, b })
                        .Where(x => x.d.TransactionTypeId == (short)TransactionTypeConstants.FUTURES && x.d.TradingDate <= asOfDate && x.d.WaspNum != null)
                        .OrderByDescending(x => x.d.Id)
                        .Select(x =>
                                new WaspStructure()
                                {
                                    TicketNum = x.d.TicketNum ?? "",
                                    WaspNum = x.d.WaspNum ?? "",
                                    Contracts = x.d.NumOfContracts.GetValueOrDefault(),
                                    Price = x.d.FixedPrice.GetValueOrDefault(),
                                    HedgeFee = x.d.HedgeFee.GetValueOrDefault(),
                                    Commission = x.b.Commission.GetValueOrDefault(),
                                    BuyButton = x.d.BuyButton.GetValueOrDefault(),
                                })
                        .ToLookup(x => x.WaspNum);
                return futuresDealsByWaspNum;
            }
        }

        private ILookup<string, WaspStructure>? gasDealsByWaspNum;
        private ILookup<string, WaspStructure> GasDealsByWaspNum
        {
            get
            {
                // Same query as the futures lookup, but for physical deals. Because of the
                // newest-first order, First() on a group gives the physical deal with the highest
                // Id.
                if (gasDealsByWaspNum is null)
                    gasDealsByWaspNum = db.Deals
                        .Join(db.Brokers,
                        d => d.BrokerId,
                        b => b.Id,
                        (d, b) => new { d, b })
                        .Where(x => x.d.TransactionTypeId == (short)TransactionTypeConstants.PHYSICAL && x.d.TradingDate <= asOfDate && x.d.WaspNum != null)
                        .OrderByDescending(x => x.d.Id)
                        .Select(x =>
                                new WaspStructure()
                                {
                                    TicketNum = x.d.TicketNum ?? "",
                                    WaspNum = x.d.WaspNum ?? "",
                                    Contracts = x.d.NumOfContracts.GetValueOrDefault(),
                                    Price = x.d.FixedPrice.GetValueOrDefault(),
                                    HedgeFee = x.d.HedgeFee.GetValueOrDefault(),
                                    Commission = x.b.Commission.GetValueOrDefault(),
                                    BuyButton = x.d.BuyButton.GetValueOrDefault(),
                                })
                        .ToLookup(x => x.WaspNum);
                return gasDealsByWaspNum;
            }
        }

        /// <summary>
        /// Returns an empty list unless all three values are set and the deal is a futures deal
        /// with the corporate asset purpose.
        /// </summary>
        public List<string> GetWaspNums(int? dealPurposeId, int? counterpartyId, DateOnly? startDate, int? transactionTypeId, bool addNewWaspNum)
        {
            var result = new List<string>();

            if (dealPurposeId != null && counterpartyId != null && startDate != null &&
                transactionTypeId == (short)TransactionTypeConstants.FUTURES && dealPurposeId.Value == (short)DealPurposeConstants.ASSET_CORPORATE)
            {
                // Covers every month of this counterparty and purpose. The month filter is applied
                // later, on the strings.
                result = db.Deals.Where(d => d.DealPurposeId == dealPurposeId && d.CounterpartyId == counterpartyId && d.WaspNum != null).Select(d => d.WaspNum!).AsNoTracking().Distinct().ToList();
                var wasUpdated = false;
                var maxWasp = GetNewWaspNum(counterpartyId.Value, startDate.Value);
                // The month's "-1" number is added when it is not yet used, and then no further
                // number is generated.
                if (result.Any() != true || !result.Contains(maxWasp))
                {
                    wasUpdated = true;
                    result.Add(maxWasp);
                }

                // Here the month's "-1" number already exists. So hasWaspsFromMonth has at least
                // that entry, and Last() is its highest suffix. Example: with "X-MMMyy-1" and
                // "X-MMMyy-2", the last entry is "X-MMMyy-2", the suffix 2 becomes 3, and
                // "X-MMMyy-3" is added.
                if (addNewWaspNum == true && wasUpdated == false)
                {

                    var monthYear = startDate.Value.ToString("MMMyy", System.Globalization.CultureInfo.InvariantCulture);
                    var hasWaspsFromMonth = result.Where(x => x.Contains("-" + monthYear + "-")).ToList();
                    hasWaspsFromMonth = GetSortedWaspNums(hasWaspsFromMonth);

                    var last = hasWaspsFromMonth.Last();

                    var indexLast = last.LastIndexOf("-") + 1;
                    // The text after the last hyphen, which is the numeric suffix.
                    var prefixToIncrement = last[^(last.Length - indexLast)..];

                    var lastNum = int.Parse(prefixToIncrement);
                    lastNum++;

                    var fullPrefix = "-" + last[^(last.Length - indexLast)..];
                    // Replaces the "-N" text with "-N+1" to build the next number.
                    var finalWaspNum = last.Replace($"{fullPrefix}", "-" + $"{lastNum}");

                    result.Add(finalWaspNum);
                }

                // Sorted by month and then by number, so "-10" comes after "-9" and not after
                // "-1".
                result = GetSortedWaspNums(result);
            }

            return result;
        }
        /// <summary>
        /// Each entry must end in "-MMMyy-N" with a five-character month token. Otherwise int.Parse
        /// or ParseExact throws.
        /// </summary>
        private static List<string> GetSortedWaspNums(List<string> waspNums)
        {
            var waspStructs = new List<WaspNumInfo>();

            foreach (var w in waspNums)
            {
                var wsp = new WaspNumInfo { waspNum = w };
                var indexLast = w.LastIndexOf("-") + 1;
                wsp.suffixNum = int.Parse(w[^(w.Length - indexLast)..]);
                // Finds the hyphen before the month token by searching only the text ahead of the
                // last hyphen.
                var indexMonthStart = w[..(indexLast - 1)].LastIndexOf("-") + 1;
                wsp.date = DateOnly.ParseExact(w.Substring(indexMonthStart, 5), "MMMyy", System.Globalization.CultureInfo.InvariantCulture);
                waspStructs.Add(wsp);
            }

            waspNums = waspStructs.OrderBy(q => q.date).ThenBy(q => q.suffixNum).Select(q => q.waspNum).ToList();
            return waspNums;
        }

        /// <summary>
        /// Uses the short name, or the full name when the short name is null, cut to five
        /// characters. An unknown counterparty gives an empty prefix, as in "-MMMyy-1".
        /// </summary>
        private string GetNewWaspNum(int counterpartyId, DateOnly startDate)
        {
            var monthYear = startDate.ToString("MMMyy", System.Globalization.CultureInfo.InvariantCulture);
            var counterparty = db.Counterparties.Where(q => q.Id == counterpartyId).Select(q => q.ShortName ?? q.Name).FirstOrDefault();
            counterparty ??= "";
            if (counterparty.Length > 5)
                counterparty = counterparty.Substring(0, 5);

            return counterparty + "-" + monthYear + "-1";
        }



        /// <summary>
        /// Only BUY_COMPANY counts as a buy. Every other value is priced as a sale.
        /// </summary>
        public double GetWaspPrice(string waspNum, int productId, string dealNum, int? numOfContracts, double? fixedPrice, int? brokerID, int? buyButton, DateOnly? accountingMonth, DateOnly? startDate)
        {
            var isBuy = buyButton == (int)BuyButtonConstants.BUY_COMPANY;
            var result = GetWaspVolAndPrice(dealNum, waspNum, productId, numOfContracts, fixedPrice, brokerID, isBuy, accountingMonth, startDate);
            return result.Price;
        }

        public WaspVolPriceResult GetWaspVolAndPrice(string dealNum, string waspNum, int productId, int? numOfContracts, double? fixedPrice, int? brokerId, bool isBuy, DateOnly? accountingMonth, DateOnly? startDate)
        {
            // When startDate is null, the result keeps its zero values and an empty deal number.
            var result = new WaspVolPriceResult();
            if (startDate != null)
            {
                accountingMonth = accountingMonth ?? new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
                // A wasp number with no cached deals gives an empty sequence, not an error.
                var list = FuturesDealsByWaspNum[waspNum].ToList();
                // Drops the stored copy of this deal, so the values passed in replace it instead
                // of being counted twice.
                if (!string.IsNullOrEmpty(dealNum))
                    list = list.Where(x => x.TicketNum != dealNum).ToList();
                var commission = 0.0;
                if (brokerId.HasValue)
                    commission = BrokerCommissions[brokerId.Value];
                var hedgeFee = GetCalculatedHedgeFee(isBuy, accountingMonth.Value);
                if (numOfContracts != null)
                {
                    // The deal being priced uses the hedge fee calculated now and the current
                    // broker commission, not values stored on the deal.
                    var currentDeal = new WaspStructure() { TicketNum = dealNum, WaspNum = waspNum, Contracts = numOfContracts.GetValueOrDefault(), Price = fixedPrice.GetValueOrDefault(), HedgeFee = hedgeFee, Commission = commission, BuyButton = isBuy ? (int)BuyButtonConstants.BUY_COMPANY : (int)BuyButtonConstants.SELL_COMPANY };
                    list.Add(currentDeal);
                }

                var volumePerContractInBarrels = Valuater.GetVolumePerContract(productId);
                // Net contracts, each weighted by its BuyButton. Example: with BuyButton 1 on
                // deals of 10 contracts at 3.0 and 30 at 4.0, volume is 40, and below val is (30 +
                // 120) / 40 = 3.75.
                var volume = Math.Abs(list.Sum(x => x.Contracts * x.BuyButton));
                var price = 0D;
                // When there are no deals, or the deals offset to zero, the passed fixed price is
                // used and division by zero is avoided.
                if (volume > 0)
                {
                    var val = Math.Abs(list.Sum(x => x.Price * x.Contracts * x.BuyButton) / volume);
                    var hedgeFeeVal = Math.Abs(list.Sum(x => x.HedgeFee * x.Contracts * x.BuyButton) / volume);

                    //if we're buying, the commission is already baked into the hedgeFee. Therefore, only need commission for sales
                    var commisionVal = list.Sum(x => (x.BuyButton == (int)BuyButtonConstants.SELL_COMPANY ? x.Commission : 0) * x.Contracts) / volume * 2 / volumePerContractInBarrels; //times 2 is to have per-Bbl commission for round trip. The divided by contract is to get the right units
                    // Commission example: a sale of 10 contracts with commission 2.5, volume 10
                    // and 1000 barrels per contract gives 2.5 * 10 / 10 * 2 / 1000 = 0.005.
                    price = val - hedgeFeeVal - commisionVal;
                }
                else
                {
                    price = fixedPrice.GetValueOrDefault();
                }

                // Rounded to 10 decimals, away from zero.
                result.Price = Math.Round(price, 10, MidpointRounding.AwayFromZero);
                result.Volume = volume;
                result.HedgeFee = hedgeFee;
                result.PhysicalVolume = ConvertContracts(result.Volume, productId, startDate.Value);
                // A physical deal number is looked up only for an existing deal number. It is the
                // newest physical deal under the same wasp number.
                if (!string.IsNullOrEmpty(dealNum))
                    if (GasDealsByWaspNum.Contains(waspNum))
                        result.PhysicalDealNum = GasDealsByWaspNum[waspNum].First().TicketNum;
            }
            return result;
        }

        /// <summary>
        /// Volume is the absolute net contract count. PhysicalVolume is that count as a daily
        /// volume for the start month.
        /// </summary>
        public class WaspVolPriceResult
        {
            public double Price { get; set; }
            public int Volume { get; set; }
            public double HedgeFee { get; set; }
            public double PhysicalVolume { get; set; }
            public string PhysicalDealNum { get; set; } = "";
        }

        /// <summary>
        /// Only sales pay a fee. It depends on how many months the accounting month is after the
        /// as-of month: 0.01 at one month, plus 0.005 for each further month. Example: three months
        /// ahead gives 0.01 + 2 * 0.005 = 0.02. The same month, an earlier month, or a buy gives 0.
        /// </summary>
        private double GetCalculatedHedgeFee(bool isBuy, DateOnly accountingMonth)
        {
            var diff = (accountingMonth.Year - asOfDate.Year) * 12 + accountingMonth.Month - asOfDate.Month;
            double result = 0;
            if (isBuy)
                result = 0;
            else if (diff > 1)
                result = 0.01 + (diff - 1) * 0.005;
            else if (diff == 1)
                result = 0.01;
            else
                result = 0.000;
            return result;
        }

        /// <summary>
        /// One deal of a wasp group. BuyButton stays the stored integer so it can weight sums.
        /// </summary>
        private class WaspStructure
        {
            public string WaspNum { get; set; } = "";
            public int Contracts { get; set; }
            public string TicketNum { get; set; } = "";
            public double Price { get; set; }
            public double HedgeFee { get; set; }
            public double Commission { get; set; }
            public int BuyButton { get; set; }
        }

        /// <summary>
        /// Sort key built from a wasp number: its month token parsed as a date and its numeric
        /// suffix.
        /// </summary>
        private class WaspNumInfo
        {
            public string waspNum = "";
            public DateOnly date;
            public int suffixNum;
        }
        /// <summary>
        /// Example: 30 contracts of 1000 barrels in a 30-day month give 1000 a day. Results are
        /// rounded to whole units, away from zero.
        /// </summary>
        private double ConvertContracts(int numOfContracts, int productId, DateOnly startDate)
        {
            //convert futures contracts to the equivalent daily physical volume
            var volPerFutures = Valuater.GetVolumePerContract(productId);
            var daysInMonth = DateTime.DaysInMonth(startDate.Year, startDate.Month);
            var result = (double)numOfContracts * volPerFutures / daysInMonth;
            result = Math.Round(result, 0, MidpointRounding.AwayFromZero);
            return result;
        }
    }
}
