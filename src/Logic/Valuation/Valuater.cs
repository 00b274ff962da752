/*
 * Builds valuation position rows for the deals selected by a set of valuation parameters, and
 * rolls those rows up per deal. The GetValuationValues(ValParams) overload sets the parameters,
 * expands the position ranges into sets of days and months, and then loads five things in
 * parallel: deals, variable volumes, weekday holidays, expired contract months and prices. It then
 * spreads the deals across threads. Each deal goes to a daily, monthly or mixed builder based on
 * its transaction type, and the builders add rows to one shared concurrent bag. GroupResults and
 * GroupResultsByMonth turn those rows into per-deal or per-deal-and-month totals with
 * volume-weighted average prices. The parameters and the day and month sets must be in place
 * before the loads start, and a Pricer must exist before any row is created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fast.Database.Models;
using Fast.Logic.Extensions;
using Fast.Logic.Valuation.Pairs;
using Fast.Shared;
using Microsoft.EntityFrameworkCore;

namespace Fast.Logic.Valuation
{
    /// <summary>
    /// Holds the per-run state that the loaders fill and the position builders read, so one
    /// instance should run one valuation at a time.
    /// </summary>
    public class Valuater
    {
        /// <summary>
        /// The numeric values are compared against MarketPrice.MarketTypeId in GetForwardCurves and
        /// GetDailyIndexes.
        /// </summary>
        public enum IndexType { Forward = 1, Daily = 2 }

        /// <summary>
        /// When left null, GetPriceData builds and loads one from the current parameters during a
        /// valuation.
        /// </summary>
        public Pricer Pricer { get; set; }
        /// <summary>
        /// Replaced by GetWeekdayHolidays during each run; CreatePositions uses it to drop
        /// non-business days for business-settled deals.
        /// </summary>
        public HashSet<DateOnly> WeekdayHolidays { get; set; } = new HashSet<DateOnly>();
        /// <summary>
        /// Copied from ValParams.UnitOfMeasureId at the start of a run and passed to every result
        /// and to the price load.
        /// </summary>
        private int? ToUnitOfMeasureId;
        /// <summary>
        /// Passed unchanged into every ValuationResult that GetNewResult creates.
        /// </summary>
        public bool IsForMeterDetail { get; set; } = false;
        /// <summary>
        /// A concurrent bag, because the builders add to it from the Parallel.ForEach threads; it
        /// is reset at the start of each run.
        /// </summary>
        private ConcurrentBag<ValuationResult> valuationResults = new ConcurrentBag<ValuationResult>();
        /// <summary>
        /// Every deal row returned by the filtered query, including multi-trigger parents with Id
        /// 0.
        /// </summary>
        private IEnumerable<VwValDeal> DealResults = new List<VwValDeal>();

        /// <summary>
        /// Deal rows by Id, excluding Id 0; GetVariableVolume reads it to learn a deal's volume
        /// type.
        /// </summary>
        private Dictionary<int, VwValDeal> Deals = new();

        /// <summary>
        /// Summed parent volume per master deal and month, filled by SetMultiTriggerVolumesByMonth.
        /// </summary>
        private Dictionary<DealIdDatePair, double> MultiTriggerVolumesByMonth = new();

        /// <summary>
        /// Variable volume rows keyed by deal id and date key; the date is a month start for
        /// Total-volume deals and a day otherwise.
        /// </summary>
        private Dictionary<DealIdDatePair, VwValDealVolume> VariableDealVolumes = new();
        /// <summary>
        /// Expiration date per product id and contract month, loaded up to the as-of date and
        /// handed to every result.
        /// </summary>
        private Dictionary<IntegerDatePair, DateOnly> ExpiredContractMonths = new();

        /// <summary>
        /// The parameters of the current run; the filter methods and the price load read this field
        /// rather than taking parameters.
        /// </summary>
        private ValParams valParams = new ValParams();
        /// <summary>
        /// Every day covered by any position range; the daily builders walk it.
        /// </summary>
        public HashSet<DateOnly> allPositionDays = new HashSet<DateOnly>();
        /// <summary>
        /// Every month start covered by any position range; the monthly builders and the
        /// multi-trigger summing walk it.
        /// </summary>
        public HashSet<DateOnly> allPositionMonths = new HashSet<DateOnly>();


        /// <summary>
        /// Working row for SetMultiTriggerVolumesByMonth: one parent volume in one month, and later
        /// the sum per master deal and month.
        /// </summary>
        private class MultiTriggerVolume
        {
            public int MasterDealId;
            public DateOnly Month;
            public Double Volume;
        }

        /// <summary>
        /// Passing a loaded Pricer lets several runs share prices, since GetPriceData only loads
        /// one when this is null.
        /// </summary>
        public Valuater(Pricer pricer = null)
        {
            Pricer = pricer;
        }

        /// <summary>
        /// Every result gets references to the run's shared lookups and settings, so this is only
        /// usable after the load tasks have finished.
        /// </summary>
        private ValuationResult GetNewResult()
        {
            // Pricer is null only when none was passed in and GetPriceData has not yet run.
            if (Pricer == null)
            {
                throw new Exception("Valuation Error: failed getting new result");
            }

            return new ValuationResult(Pricer.FuturesDefaultIndexes, WeekdayHolidays, ExpiredContractMonths,
                Pricer.UnitConverter, IsForMeterDetail, ToUnitOfMeasureId, Pricer.UnitPriceId,
                Pricer, valParams);
        }

        /// <summary>
        /// Values one ticket, with today as the as-of date because AsOfDate is left at its default.
        /// </summary>
        public async Task<List<ValuationResult>> GetValuationValues(string TicketNum)
        {
            // When the ticket has no row with both dates, the range list stays empty and the next
            // call throws.
            var newValParams = new ValParams { TicketNum = TicketNum };
            // The ticket is valued over its own positions, from its start to its end date.
            using (var db = ProgramShared.CreateContext(false))
                newValParams.PositionDateRanges = db.VwValDeals.Where(x => x.TicketNum == TicketNum && x.StartDate != null && x.EndDate != null).AsEnumerable()
                    .Select(x => new DateRange(Fast.Models.Enums.DateStyle.Unknown, x.StartDate!.Value, x.EndDate!.Value)).ToList();
            return await GetValuationValues(newValParams);
        }

        /// <summary>
        /// Static wrapper for callers that already hold result rows and only need the per-deal
        /// roll-up.
        /// </summary>
        public static List<ValuationResultGrouped> GetValuationValuesGrouped(List<ValuationResult> Vals)
        {
            return GroupResults(Vals);
        }

        /// <summary>
        /// Keyed by product and contract month; ToDictionary throws if two matching expirations
        /// share one product and month.
        /// </summary>
        private static Dictionary<IntegerDatePair, DateOnly> GetExpiredContractMonths(DateOnly LastExpirationDate)
        {
            List<int> benchmarkIds;
            using (var db = ProgramShared.CreateContext())
            {
                // Only expirations with these benchmark ids are loaded.
                benchmarkIds = new List<int>() { 1, 2 };
                return db.ProductExpirations.Where(q => q.ExpirationDate <= LastExpirationDate && q.ExpirationDate != null
                    && benchmarkIds.Contains(q.BenchmarkId)
                    )
                    .Select(q => new { q.ProductId, q.ContractMonth, q.ExpirationDate })
                    .ToDictionary(n => new IntegerDatePair(n.ProductId, n.ContractMonth)
                    , n => n.ExpirationDate.Value);
            }
        }
        /// <summary>
        /// Runs a full valuation and returns one grouped row per deal key instead of the per-day
        /// and per-month rows.
        /// </summary>
        public async Task<List<ValuationResultGrouped>> GetValuationValuesGrouped(ValParams valParams)
        {
            var Rows = await GetValuationValues(valParams);
            return GroupResults(Rows);
        }

        /// <summary>
        /// Sums and averages the position rows per deal key and picks a fallback contract price for
        /// each group.
        /// </summary>
        public static List<ValuationResultGrouped> GroupResults(List<ValuationResult> valuationResults)
        {
            // Rows with a zero contract price are dropped here. The order puts the highest
            // TicketSort value first and, within a ticket, the latest position first, so the first
            // row of any ticket is its most recent nonzero price.
            var nonZeroContractPrices = valuationResults
              .Where(q => q.ContractPrice != 0)
              .OrderByDescending(q => q.TicketNum.TicketSort()) // Group first by deal ticket number descending, then group by position start date descending. These will be the most recent rows.
              .ThenByDescending(q => q.PositionStartDate)
              .Select(q => new { TicketNum = q.TicketNum, PositionStartDate = q.PositionStartDate, ContractPrice = q.ContractPrice })
              .ToList();
            // A lookup keeps the source order inside each ticket, so First() on a ticket's entries
            // is its latest nonzero price.
            var nonZeroContractPricesByDeal = nonZeroContractPrices
                .ToLookup(x => x.TicketNum, x => x.ContractPrice);
            // Fallback for tickets with no nonzero price: the first row overall, meaning the
            // highest-sorting ticket's latest price, or 0 when every price is zero.
            var mostRecentNonZeroContractPrice = nonZeroContractPrices.Any() ? nonZeroContractPrices.First().ContractPrice : 0;

            // Each Select wraps the previous object in a new field a and adds one value. The
            // number of .a steps in the final projection chooses the layer: there are 15 layers
            // over the group, so six steps (a.a.a.a.a.a) reach SumPositionAmount and sixteen reach
            // the group g.
            return valuationResults.GroupBy(v => new
            {
                DealId = v.DealId,
                MasterDealId = v.MasterDealId,
                MultiTriggerId = v.MultiTriggerId,
                TicketNum = v.TicketNum,
                MasterTicketNum = v.MasterTicketNum,
                DealPurposeId = v.DealPurposeId,
            })
                .Select(g => new
                {
                    g,
                })
                .Select(a => new
                {
                    a,
                    DealId = a.g.Key.DealId,
                })
                .Select(a => new
                {
                    a,
                    MasterDealId = a.a.g.Key.MasterDealId,
                })
                .Select(a => new
                {
                    a,
                    MultiTriggerId = a.a.a.g.Key.MultiTriggerId,
                })
                .Select(a => new
                {
                    a,
                    TicketNum = a.a.a.a.g.Key.TicketNum,
                })
                .Select(a => new
                {
                    a,
                    MasterTicketNum = a.a.a.a.a.g.Key.MasterTicketNum,
                })
                .Select(a => new
                {
                    a,
                    DealPurposeId = a.a.a.a.a.a.g.Key.DealPurposeId,
                })
                .Select(a => new
                {
                    a,
                    SumContractAmount = a.a.a.a.a.a.a.g.Sum(v => v.ContractPrice * v.PositionAmount)
                })
                .Select(a => new
                {
                    a,
                    SumInvoiceAmount = a.a.a.a.a.a.a.a.g.Sum(v => v.InvoicePrice * v.PositionAmount),
                })
                .Select(a => new
                {
                    a,
                    SumMarketAmount = a.a.a.a.a.a.a.a.a.g.Sum(v => v.MarketPrice * v.PositionAmount),
                })
                .Select(a => new
                {
                    a,
                    SumPositionAmount = a.a.a.a.a.a.a.a.a.a.g.Sum(v => v.PositionAmount),
                })
                .Select(a => new
                {
                    a,
                    SumNotionalAmount = a.a.a.a.a.a.a.a.a.a.a.g.Sum(v => v.NotionalAmount),
                })
                .Select(a => new
                {
                    a,
                    SumPnL = a.a.a.a.a.a.a.a.a.a.a.a.g.Sum(v => v.PnL),
                })
                .Select(a => new
                {
                    a,
                    MinIsPosted = a.a.a.a.a.a.a.a.a.a.a.a.a.g.MinBool(v => v.IsPosted),
                })
                .Select(a => new
                {
                    a,
                    AvgVolume = a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.Average(v => v.PositionAmount),
                })
                .Select(a => new
                {
                    a,
                    IsMonthlyIndexDeal = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.MinBool(v => v.IsMonthlyIndexDeal),
                })
                .Select(a => new ValuationResultGrouped
                {
                    DealId = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.DealId,
                    MasterDealId = a.a.a.a.a.a.a.a.a.a.a.a.a.a.MasterDealId,
                    MultiTriggerId = a.a.a.a.a.a.a.a.a.a.a.a.a.MultiTriggerId,
                    TicketNum = a.a.a.a.a.a.a.a.a.a.a.a.TicketNum,
                    MasterTicketNum = a.a.a.a.a.a.a.a.a.a.a.MasterTicketNum,
                    AvgContractPrice = a.a.a.a.a.a.SumPositionAmount == 0 ? 0 : a.a.a.a.a.a.a.a.a.SumContractAmount / a.a.a.a.a.a.SumPositionAmount,
                    AvgInvoicePrice = a.a.a.a.a.a.SumPositionAmount == 0 ? 0 : a.a.a.a.a.a.a.a.SumInvoiceAmount / a.a.a.a.a.a.SumPositionAmount,
                    AvgMarketPrice = a.a.a.a.a.a.SumPositionAmount == 0 ? 0 : a.a.a.a.a.a.a.SumMarketAmount / a.a.a.a.a.a.SumPositionAmount,
                    SumPositionAmount = a.a.a.a.a.a.SumPositionAmount,
                    SumNotionalAmount = a.a.a.a.a.SumNotionalAmount,
                    SumPnL = a.a.a.a.SumPnL,
                    MinIsPosted = a.a.a.MinIsPosted,
                    AvgVolume = a.a.AvgVolume,
                    IsMonthlyIndexDeal = a.IsMonthlyIndexDeal,
                    DealPurposeId = a.a.a.a.a.a.a.a.a.a.DealPurposeId,
                    LastNonZeroContractPrice = nonZeroContractPricesByDeal.Contains(a.a.a.a.a.a.a.a.a.a.a.a.TicketNum) ? nonZeroContractPricesByDeal[a.a.a.a.a.a.a.a.a.a.a.a.TicketNum].First() : mostRecentNonZeroContractPrice,
                    MonthlyContractPrice = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.First().ContractPrice,
                    AvgBasis = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.Average(v => v.BasisPrice),
                    AvgPremDisc = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.Average(v => v.PremOrDisc),
                })
               .ToList();
        }


        /// <summary>
        /// Same roll-up as GroupResults, but each group is also split by the calendar month of
        /// PositionStartDate.
        /// </summary>
        public static List<ValuationResultGroupedByMonth> GroupResultsByMonth(List<ValuationResult> valuationResults)
        {
            // Built over all rows, not per month, so a month's fallback price can come from a
            // later month of the same ticket.
            var nonZeroContractPrices = valuationResults
              .Where(q => q.ContractPrice != 0)
              .OrderByDescending(q => q.TicketNum.TicketSort())
              .ThenByDescending(q => q.PositionStartDate)
              .Select(q => new { TicketNum = q.TicketNum, PositionStartDate = q.PositionStartDate, ContractPrice = q.ContractPrice })
              .ToList();
            var nonZeroContractPricesByDeal = nonZeroContractPrices
                .ToLookup(x => x.TicketNum, x => x.ContractPrice);
            var mostRecentNonZeroContractPrice = nonZeroContractPrices.Any() ? nonZeroContractPrices.First().ContractPrice : 0;

            // Year and month come from the position start, so a row is counted entirely in the
            // month it starts.
            return valuationResults.GroupBy(v => new
            {
                DealId = v.DealId,
                MasterDealId = v.MasterDealId,
                MultiTriggerId = v.MultiTriggerId,
                TicketNum = v.TicketNum,
                MasterTicketNum = v.MasterTicketNum,
                DealPurposeId = v.DealPurposeId,
                Month = v.PositionStartDate.Month,
                Year = v.PositionStartDate.Year
            })
                .Select(g => new
                {
                    g,
                })
                .Select(a => new
                {
                    a,
                    DealId = a.g.Key.DealId,
                })
                .Select(a => new
                {
                    a,
                    MasterDealId = a.a.g.Key.MasterDealId,
                })
                .Select(a => new
                {
                    a,
                    MultiTriggerId = a.a.a.g.Key.MultiTriggerId,
                })
                .Select(a => new
                {
                    a,
                    TicketNum = a.a.a.a.g.Key.TicketNum,
                })
                .Select(a => new
                {
                    a,
                    MasterTicketNum = a.a.a.a.a.g.Key.MasterTicketNum,
                })
                .Select(a => new
                {
                    a,
                    DealPurposeId = a.a.a.a.a.a.g.Key.DealPurposeId,
                })
                .Select(a => new
                {
                    a,
                    SumContractAmount = a.a.a.a.a.a.a.g.Sum(v => v.ContractPrice * v.PositionAmount)
                })
                .Select(a => new
                {
                    a,
                    SumInvoiceAmount = a.a.a.a.a.a.a.a.g.Sum(v => v.InvoicePrice * v.PositionAmount),
                })
                .Select(a => new
                {
                    a,
                    SumMarketAmount = a.a.a.a.a.a.a.a.a.g.Sum(v => v.MarketPrice * v.PositionAmount),
                })
                .Select(a => new
                {
                    a,
                    SumPositionAmount = a.a.a.a.a.a.a.a.a.a.g.Sum(v => v.PositionAmount),
                })
                .Select(a => new
                {
                    a,
                    SumNotionalAmount = a.a.a.a.a.a.a.a.a.a.a.g.Sum(v => v.NotionalAmount),
                })
                .Select(a => new
                {
                    a,
                    SumPnL = a.a.a.a.a.a.a.a.a.a.a.a.g.Sum(v => v.PnL),
                })
                .Select(a => new
                {
                    a,
                    MinIsPosted = a.a.a.a.a.a.a.a.a.a.a.a.a.g.MinBool(v => v.IsPosted),
                })
                .Select(a => new
                {
                    a,
                    AvgVolume = a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.Average(v => v.PositionAmount),
                })
                .Select(a => new
                {
                    a,
                    IsMonthlyIndexDeal = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.MinBool(v => v.IsMonthlyIndexDeal),
                })
                .Select(a => new ValuationResultGroupedByMonth
                {
                    DealId = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.DealId,
                    MasterDealId = a.a.a.a.a.a.a.a.a.a.a.a.a.a.MasterDealId,
                    MultiTriggerId = a.a.a.a.a.a.a.a.a.a.a.a.a.MultiTriggerId,
                    TicketNum = a.a.a.a.a.a.a.a.a.a.a.a.TicketNum,
                    MasterTicketNum = a.a.a.a.a.a.a.a.a.a.a.MasterTicketNum,
                    AvgContractPrice = a.a.a.a.a.a.SumPositionAmount == 0 ? 0 : a.a.a.a.a.a.a.a.a.SumContractAmount / a.a.a.a.a.a.SumPositionAmount,
                    AvgInvoicePrice = a.a.a.a.a.a.SumPositionAmount == 0 ? 0 : a.a.a.a.a.a.a.a.SumInvoiceAmount / a.a.a.a.a.a.SumPositionAmount,
                    AvgMarketPrice = a.a.a.a.a.a.SumPositionAmount == 0 ? 0 : a.a.a.a.a.a.a.SumMarketAmount / a.a.a.a.a.a.SumPositionAmount,
                    SumPositionAmount = a.a.a.a.a.a.SumPositionAmount,
                    SumNotionalAmount = a.a.a.a.a.SumNotionalAmount,
                    SumPnL = a.a.a.a.SumPnL,
                    MinIsPosted = a.a.a.MinIsPosted,
                    AvgVolume = a.a.AvgVolume,
                    IsMonthlyIndexDeal = a.IsMonthlyIndexDeal,
                    DealPurposeId = a.a.a.a.a.a.a.a.a.a.DealPurposeId,
                    LastNonZeroContractPrice = nonZeroContractPricesByDeal.Contains(a.a.a.a.a.a.a.a.a.a.a.a.TicketNum) ? nonZeroContractPricesByDeal[a.a.a.a.a.a.a.a.a.a.a.a.TicketNum].First() : mostRecentNonZeroContractPrice,
                    MonthlyContractPrice = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.First().ContractPrice,
                    Month = new DateOnly(a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.Key.Year, a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.Key.Month, 1),
                    AvgBasis = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.Average(v => v.BasisPrice),
                    AvgPremDisc = a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.a.g.Average(v => v.PremOrDisc),
                })
               .ToList();
        }

        /// <summary>
        /// Main entry point for a valuation. The rows this returns are in the order the concurrent
        /// bag yields them, not in deal or date order.
        /// </summary>
        public async Task<List<ValuationResult>> GetValuationValues(ValParams valParams)
        {
            // An unset as-of date means today.
            if (valParams.AsOfDate == DateOnly.MinValue)
            {
                valParams.AsOfDate = DateOnly.FromDateTime(DateTime.Today);
            }

            // Both the date filters and the day and month sets depend on at least one range, so an
            // empty list stops the run here.
            if (!valParams.PositionDateRanges.Any())
            {
                throw new Exception("Valuation requires a position date range");
            }

            // Ranges are sorted by start date before the day and month sets are built from them.
            valParams.PositionDateRanges = valParams.PositionDateRanges.OrderBy(x => x.FromDate).ToList();

            // Overlapping ranges add each day once because the set keeps unique values.
            allPositionDays = new HashSet<DateOnly>();
            foreach (var dateRange in valParams.PositionDateRanges)
            {
                foreach (DateOnly d in Util.Date.EachDay(dateRange.FromDate, dateRange.ToDate))
                {
                    if (!allPositionDays.Contains(d))
                    {
                        allPositionDays.Add(d);
                    }
                }
            }
            allPositionDays = allPositionDays.OrderBy(x => x).ToHashSet();

            // Holds the month values that Util.Date.EachMonth yields for each range; the builders
            // test these against a deal's dates as month starts.
            allPositionMonths = new HashSet<DateOnly>();
            foreach (DateRange dateRange in valParams.PositionDateRanges)
            {
                foreach (DateOnly d in Util.Date.EachMonth(dateRange.FromDate, dateRange.ToDate))
                {
                    if (!allPositionMonths.Contains(d))
                    {
                        allPositionMonths.Add(d);
                    }
                }
            }
            allPositionMonths = allPositionMonths.OrderBy(x => x).ToHashSet();


            // Must be set before the load tasks start, because GetQueryWithFilters and
            // GetPriceData read this field instead of the parameter.
            this.valParams = valParams;
            ToUnitOfMeasureId = valParams.UnitOfMeasureId;

            // The five loads run at once, each on its own database context. LoadDeals also depends
            // on allPositionMonths being built above.
            var loadTasks = new List<Task>
                {
                    Task.Run(() => LoadDeals()),
                    Task.Run(() => LoadDealVolumes()),
                    Task.Run(() => WeekdayHolidays = GetWeekdayHolidays()),
                    Task.Run(() => ExpiredContractMonths = GetExpiredContractMonths(valParams.AsOfDate)),
                    Task.Run(() => GetPriceData(ToUnitOfMeasureId ?? 0, valParams.CurrencyId)),
                };

            // If any load throws, the await rethrows and no rows are built.
            await Task.WhenAll(loadTasks);

            // A fresh bag so rows from an earlier call on this instance are not returned again.
            valuationResults = [];

            // Each deal is handled on a pool thread. The builders only read the loaded
            // dictionaries and add to the concurrent bag.
            Parallel.ForEach(DealResults, deal =>
            {
                switch (deal.TransactionTypeId)
                {
                    // Physical-style deals get one row per day of the deal within the position
                    // days.
                    case (int)TransactionTypes.Physical:
                    case (int)TransactionTypes.Freight:
                    case (int)TransactionTypes.CrudeFixedPrice: CreateDailyPositions(deal); break;
                    // Futures EFP deals get one row per month, with volume taken from contracts
                    // when no variable volume exists.
                    case (int)TransactionTypes.FuturesEFP: CreateMonthlyPositions(deal); break;
                    // Swaps on a fixed index get daily rows up to the as-of date and monthly rows
                    // after it; other swaps get monthly rows only.
                    case (int)TransactionTypes.BasisBuySwap:
                        if (deal.PriceIndexType == (int)PriceIndexTypes.Fixed)
                            CreatePositions(deal);
                        else
                            CreateMonthlyPositions(deal);
                        break;
                    case (int)TransactionTypes.FixedPriceSwap:
                        if (deal.PriceIndexType == (int)PriceIndexTypes.Fixed)
                            CreatePositions(deal);
                        else
                            CreateMonthlyPositions(deal);
                        break;
                    // A basis deal goes the daily-then-monthly way when either of its two index
                    // legs is fixed.
                    case (int)TransactionTypes.Basis:
                        if (deal.PriceIndexType == (int)PriceIndexTypes.Fixed || deal.PriceIndexType2 == (int)PriceIndexTypes.Fixed)
                            CreatePositions(deal);
                        else
                            CreateMonthlyPositions(deal);
                        break;
                    // Transaction types not listed produce no rows.
                    default: break;
                }
            });

            return valuationResults.ToList();
        }

        /// <summary>
        /// Every stored market price dated on or before the as-of date, of any market type.
        /// </summary>
        public static IQueryable<MarketPrice> Market_AsOf(DateOnly asOfDate, MyDbContext db)
        {
            return db.MarketPrices.Where(n => n.PriceDate <= asOfDate);
        }
        /// <summary>
        /// Rows with a null index id use 0, so two such rows for one contract month would share a
        /// key and make ToDictionary throw.
        /// </summary>
        public static Dictionary<IndexDatePair, double> ConvertToPriceDictionary(IQueryable<MarketPrice> prices)
        {
            return prices
               .Select(p => new { key = new IndexDatePair(p.IndexId.GetValueOrDefault(), p.ContractMonth), value = p.Price })
               .ToDictionary(n => n.key, n => n.value, new IndexDateComparer()); //The index date comparer just makes sure that the Key is not considered a duplicate in memory
        }

        /// <summary>
        /// Gives, for each forward index and contract month, the rows carrying its latest price
        /// date on or before the as-of date.
        /// </summary>
        public static IQueryable<MarketPrice> GetForwardCurves(DateOnly asOfDate, MyDbContext db)
        {
            var forwardTypeId = (int)IndexType.Forward;
            // Groups forward prices by index and contract month and keeps the newest price date in
            // each group.
            var latestPrices = Market_AsOf(asOfDate, db).Where(q => q.MarketTypeId == forwardTypeId)
            .GroupBy(q => new { q.IndexId, q.ContractMonth })
            .Select(g => new { g.Key.IndexId, g.Key.ContractMonth, MaxPriceDate = g.Max(x => x.PriceDate) });
            // Joins back to the price table to fetch the full rows that match that newest date.
            return db.MarketPrices.Join(latestPrices,
                q => new { q.IndexId, q.ContractMonth, q.PriceDate },
                d => new { d.IndexId, d.ContractMonth, PriceDate = d.MaxPriceDate },
                (q, d) => q
            );
        }

        /// <summary>
        /// Unlike GetForwardCurves, this keeps every daily price up to the as-of date rather than
        /// only the latest.
        /// </summary>
        public static IQueryable<MarketPrice> GetDailyIndexes(DateOnly asOfDate, MyDbContext db)
        {
            return Market_AsOf(asOfDate, db).Where(n => n.MarketTypeId == Convert.ToInt32(IndexType.Daily));
        }

        /// <summary>
        /// Only holidays not flagged as weekends are loaded, which is why the business-day test
        /// checks the weekday separately.
        /// </summary>
        public static HashSet<DateOnly> GetWeekdayHolidays()
        {
            using (var db = ProgramShared.CreateContext())
            {
                return db.Holidays.Where(x => x.IsWeekend == false).Select(x => x.HolidayDate.Value).ToHashSet();
            }
        }

        /// <summary>
        /// Natural gas uses 10000 units per contract; every other product uses 1000.
        /// </summary>
        public static int GetVolumePerContract(int productId)
        {
            return productId == (int)Product.NaturalGas ? 10000 : 1000;
        }

        /// <summary>
        /// Converts to Gd Mcf, rounding to zero decimal places.
        /// </summary>
        private int ConvertContracts(int Contracts, int ProductId, DateOnly StartDate, bool ConvertToMonthly = false, int RoundTo = 0)
        {
            // Example: 5 natural gas contracts give 50000 monthly, or 50000 / 31 ≈ 1612.9, rounded
            // to 1613, per day in a 31-day month. The start date is only used for the daily split.
            var volumePerContract = GetVolumePerContract(ProductId);
            double newVolume;
            if (ConvertToMonthly)
            {
                newVolume = (Contracts * volumePerContract);
            }
            else
            {
                var daysInMonth = DateTime.DaysInMonth(StartDate.Year, StartDate.Month);
                newVolume = (Contracts * volumePerContract) / (double)daysInMonth;
            }

            // Midpoints round away from zero, so 1612.5 becomes 1613.
            newVolume = Math.Round(newVolume, RoundTo, MidpointRounding.AwayFromZero);
            return Convert.ToInt32(newVolume);
        }

        /// <summary>
        /// Runs as one of the parallel loads; a Pricer supplied to the constructor is kept and
        /// nothing is loaded.
        /// </summary>
        public async Task GetPriceData(int unitOfMeasureId, int currencyId)
        {
            if (Pricer == null)
            {
                Pricer = new Pricer(valParams.AsOfDate, valParams.PositionDateRanges, unitOfMeasureId, currencyId);
                await Pricer.Load();
            }
        }

        /// <summary>
        /// Returns null when the deal or its volume row is missing, or when a monthly row does not
        /// cover the date; callers then fall back to the deal's fixed volume.
        /// </summary>
        private double? GetVariableVolume(int dealId, DateOnly date, bool perDayVolume)
        {
            // Multi-trigger parents have Id 0 and are not in Deals, so they never get a variable
            // volume.
            if (dealId == 0 || Deals == null || !Deals.ContainsKey(dealId))
            {
                return null;
            }

            // Total-volume deals store one row per month, keyed by the month's first day.
            bool VolumeIsMonthly = Deals[dealId].VolumeTypeId == (int)PhysicalVolumeType.Total;
            DateOnly volumeDate;
            if (VolumeIsMonthly)
            {
                volumeDate = Util.Date.FirstDayOfMonth(date);
            }
            else
            {
                volumeDate = date;
            }

            // The key built here must match the one LoadDealVolumes builds from DealId and
            // DateKey.
            var pair = new DealIdDatePair(dealId, volumeDate);
            if (!VariableDealVolumes.ContainsKey(pair))
            {
                return null;
            }

            // Both the start and end date must be set on the row, or these casts throw.
            var volumeRow = VariableDealVolumes[pair];
            var varStart = (DateOnly)volumeRow.StartDate;
            var varEnd = (DateOnly)volumeRow.EndDate;
            if (VolumeIsMonthly)
            {
                // The requested date must fall within the volume row.
                if (varStart <= date && date <= varEnd)
                {
                    if (perDayVolume)
                    {
                        Double? physicalVolume = volumeRow.PhysicalVolume;
                        // The day count is inclusive: a row from 2024-04-01 to 2024-04-30 with
                        // 30000 spans 30 days and gives 1000 per day.
                        double totalDays = (varEnd.ToDateTime(TimeOnly.MinValue) - varStart.ToDateTime(TimeOnly.MinValue)).TotalDays + 1;
                        return physicalVolume == null ? null : (Double)physicalVolume / totalDays;
                    }
                    else
                    {
                        return volumeRow.PhysicalVolume;
                    }
                }

                return null;
            }

            // Non-monthly rows are keyed by exact day, so their volume is already the day's figure
            // and may still be null.
            return volumeRow.PhysicalVolume;
        }

        // For Future then Index Bal Month and For Future and Index Plus Percent - resulting in price calculated from index avg of month
        private void CreatePositions(VwValDeal Deal)
        {
            // The deal's start and end dates must be set; a null date makes these casts throw.
            DateOnly dealStart = (DateOnly)Deal.StartDate;
            DateOnly dealEnd = (DateOnly)Deal.EndDate;
            // Builds settled daily rows: only days inside the deal and on or before the as-of
            // date.
            foreach (DateOnly t in allPositionDays)
            {
                if (dealStart <= t && t <= dealEnd && t <= valParams.AsOfDate)
                {
                    // A day counts as a business day only when it is not Saturday, not Sunday
                    // and not a weekday holiday; weekend holidays are never loaded, so the
                    // weekday test already covers them.
                    bool isBusinessDay = t.DayOfWeek != DayOfWeek.Saturday & t.DayOfWeek != DayOfWeek.Sunday & !WeekdayHolidays.Contains(t);
                    // Calendar settlement keeps every day and business settlement keeps only
                    // business days. Any other settle type skips all days, so such deals get only
                    // the forward monthly rows.
                    if (Deal.SettleTypeId != (int)SettleTypes.Calendar)
                    {
                        if (!(Deal.SettleTypeId == (int)SettleTypes.Business & isBusinessDay))
                        {
                            continue;
                        }
                    }

                    var v = GetNewResult();
                    v.DealId = Deal.Id;
                    v.MasterDealId = Deal.MasterDealId;
                    v.MultiTriggerId = null;
                    v.TicketNum = Deal.TicketNum ?? "";
                    v.MasterTicketNum = Deal.MasterTicketNum ?? "";
                    v.PositionStartDate = t;
                    v.PositionEndDate = t;
                    v.BuyButton = Convert.ToInt32(Deal.BuyButton);
                    v.Deal = Deal;
                    v.TransactionTypeId = Convert.ToInt32(Deal.TransactionTypeId);
                    v.DealPurposeId = Deal.DealPurposeId;
                    // A variable volume for the day is divided across the row's date span when the
                    // deal's volume is a monthly total.
                    var variableVolume = GetVariableVolume((int)Deal.Id, t, true);
                    if (variableVolume != null)
                    {
                        v.Volume = (double)variableVolume;
                    }
                    else
                    {
                        v.Volume = Deal.Volume ?? 0;
                    }

                    v.BasisPrice = Deal.Basis ?? 0;
                    v.PremOrDisc = Deal.PremiumOrDiscount ?? 0;
                    valuationResults.Add(v);
                }
            }

            // Forward months start at the first month wholly after the as-of date: with AsOfDate
            // 2024-03-31, firstForwardMonth is 2024-04-01; with 2024-03-15, firstForwardMonth is
            // also 2024-04-01, so the rest of March gets no monthly row and days after the as-of
            // date get no daily row.
            DateOnly firstForwardMonth = Util.Date.FirstDayOfMonth(valParams.AsOfDate).AddMonths(1);
            foreach (DateOnly t in allPositionMonths)
            {
                // A month is kept when any of its days falls inside the deal.
                if (dealStart <= Util.Date.LastDayOfMonth(t) && t <= dealEnd && t >= firstForwardMonth)
                {
                    // Rows are clipped to the deal: a deal from 2024-05-10 to 2024-07-20 gives May
                    // as 05-10 to 05-31 and June as 06-01 to 06-30.
                    var positionStart = dealStart >= t ? dealStart : t;
                    var positionEnd = dealEnd <= Util.Date.LastDayOfMonth(t) ? dealEnd : Util.Date.LastDayOfMonth(t);

                    var v = GetNewResult();
                    v.DealId = Deal.Id;
                    v.MasterDealId = Deal.MasterDealId;
                    v.MultiTriggerId = null;
                    v.TicketNum = Deal.TicketNum ?? "";
                    v.MasterTicketNum = Deal.MasterTicketNum ?? "";
                    v.PositionStartDate = positionStart;
                    v.PositionEndDate = positionEnd;
                    v.BuyButton = Convert.ToInt32(Deal.BuyButton);
                    v.Deal = Deal;
                    v.TransactionTypeId = Convert.ToInt32(Deal.TransactionTypeId);
                    v.DealPurposeId = Deal.DealPurposeId;
                    v.BasisPrice = Deal.Basis ?? 0;
                    v.PremOrDisc = Deal.PremiumOrDiscount ?? 0;
                    // Asks for the whole-row figure, not a per-day one, since this row covers the
                    // month.
                    var variableVolume = GetVariableVolume((int)Deal.Id, positionStart, false);
                    if (variableVolume != null)
                    {
                        v.Volume = (double)variableVolume;
                    }
                    else
                    {
                        v.Volume = Deal.Volume ?? 0;
                    }
                    
                    valuationResults.Add(v);
                }
            }
        }
        //
        // Price Daily calculations
        private void CreateDailyPositions(VwValDeal Deal)
        {
            // One key is reused for every day; only its date changes.
            var pair = new DealIdDatePair { DealId = (int)Deal.Id };
            DateOnly dealStart = (DateOnly)Deal.StartDate;
            DateOnly dealEnd = (DateOnly)Deal.EndDate;
            // Unlike CreatePositions, days are not cut off at the as-of date and the settle type
            // is ignored.
            foreach (DateOnly t in allPositionDays)
            {
                pair.Date = Deal.VolumeTypeId == (int)PhysicalVolumeType.Total ? Util.Date.FirstDayOfMonth(t) : t;
                // A variable-volume deal with no volume row for the day or month gets no row for
                // that day. IsVariableVolume must be set, or the cast throws.
                var missingVolume = (bool)Deal.IsVariableVolume && !VariableDealVolumes.ContainsKey(pair);
                if (dealStart <= t && t <= dealEnd && !missingVolume)
                {
                    var v = GetNewResult();
                    v.DealId = Deal.Id;
                    v.MasterDealId = Deal.MasterDealId;
                    v.MultiTriggerId = null;
                    v.TicketNum = Deal.TicketNum ?? "";
                    v.MasterTicketNum = Deal.MasterTicketNum ?? "";
                    v.PositionStartDate = t;
                    v.PositionEndDate = t;
                    v.BuyButton = Convert.ToInt32(Deal.BuyButton);
                    v.Deal = Deal;
                    v.TransactionTypeId = Convert.ToInt32(Deal.TransactionTypeId);
                    v.DealPurposeId = Deal.DealPurposeId;
                    pair.Date = Deal.VolumeTypeId == (int)PhysicalVolumeType.Total ? Util.Date.FirstDayOfMonth(t) : t;
                    if ((bool)Deal.IsVariableVolume && VariableDealVolumes.ContainsKey(pair))
                    {
                        double physicalVolume = VariableDealVolumes[pair].PhysicalVolume ?? 0;
                        double financialVolume = VariableDealVolumes[pair].FinancialVolume ?? 0;
                        // Volume type values other than the three below leave Volume and
                        // FinancialVolume unset by this method.
                        switch (Deal.VolumeTypeId)
                        {
                            case (int)PhysicalVolumeType.AsEntered:
                                v.Volume = physicalVolume;
                                v.FinancialVolume = financialVolume;
                                break;
                            case (int)PhysicalVolumeType.Total:
                                // Total volumes are spread over the calendar month: 31000 in March
                                // gives 1000 per day.
                                v.Volume = physicalVolume / Convert.ToDouble(DateTime.DaysInMonth(t.Year, t.Month));
                                v.FinancialVolume = financialVolume / Convert.ToDouble(DateTime.DaysInMonth(t.Year, t.Month));
                                break;
                            case (int)PhysicalVolumeType.MonthlyRateSpread:
                                // Spread over the deal's own inclusive length: 5000 on a deal from
                                // 2024-03-01 to 2024-03-10 gives 500 per day.
                                v.Volume = physicalVolume / ((dealEnd.ToDateTime(TimeOnly.MinValue) - dealStart.ToDateTime(TimeOnly.MinValue)).TotalDays + 1);
                                v.FinancialVolume = financialVolume / ((dealEnd.ToDateTime(TimeOnly.MinValue) - dealStart.ToDateTime(TimeOnly.MinValue)).TotalDays + 1);
                                break;
                        }
                    }
                    else
                    {
                        // Fixed-volume deals use the same three rules, but set no financial
                        // volume.
                        Double dealVolume = Deal.Volume ?? 0;
                        switch (Deal.VolumeTypeId)
                        {
                            case (int)PhysicalVolumeType.AsEntered:
                                v.Volume = dealVolume;
                                break;
                            case (int)PhysicalVolumeType.Total:
                                v.Volume = dealVolume / Convert.ToDouble(DateTime.DaysInMonth(t.Year, t.Month));
                                break;
                            case (int)PhysicalVolumeType.MonthlyRateSpread:
                                v.Volume = dealVolume / ((dealEnd.ToDateTime(TimeOnly.MinValue) - dealStart.ToDateTime(TimeOnly.MinValue)).TotalDays + 1);
                                break;
                        }
                    }

                    v.BasisPrice = Deal.Basis ?? 0;
                    v.PremOrDisc = Deal.PremiumOrDiscount ?? 0;
                    valuationResults.Add(v);
                }
            }
        }
        //                
        // Price Monthly calculations
        private void CreateMonthlyPositions(VwValDeal Deal)
        {
            // Gives one row per overlapping month regardless of the as-of date, clipped to the
            // deal's dates like the forward rows in CreatePositions.
            DateOnly dealStart = (DateOnly)Deal.StartDate;
            DateOnly dealEnd = (DateOnly)Deal.EndDate;
            foreach (DateOnly t in allPositionMonths)
            {
                // A month is kept when it overlaps the deal at all, including partial first and
                // last months.
                if (dealStart <= Util.Date.LastDayOfMonth(t) && t <= dealEnd)
                {
                    var positionStart = dealStart >= t ? dealStart : t; //Start Date

                    var positionEnd = dealEnd <= Util.Date.LastDayOfMonth(t) ? dealEnd : Util.Date.LastDayOfMonth(t); //End Date

                    var v = GetNewResult();
                    v.DealId = Deal.Id;
                    v.MasterDealId = Deal.MasterDealId;
                    v.MultiTriggerId = null;
                    v.TicketNum = Deal.TicketNum ?? "";
                    v.MasterTicketNum = Deal.MasterTicketNum ?? "";
                    v.PositionStartDate = positionStart;
                    v.PositionEndDate = positionEnd;
                    v.BuyButton = Convert.ToInt32(Deal.BuyButton);
                    v.Deal = Deal;
                    v.TransactionTypeId = Convert.ToInt32(Deal.TransactionTypeId);
                    v.DealPurposeId = Deal.DealPurposeId;
                    v.BasisPrice = Deal.Basis ?? 0;
                    v.PremOrDisc = Deal.PremiumOrDiscount ?? 0;
                    // For Total-volume deals the lookup turns a mid-month start such as 05-10 into
                    // the 05-01 key and checks that the row covers 05-10.
                    var variableVolume = GetVariableVolume((int)Deal.Id, positionStart, false);
                    if (variableVolume != null)
                    {
                        v.Volume = (double)variableVolume;
                    }
                    else if (Deal.TransactionTypeId == (int)TransactionTypes.FuturesEFP)
                    {
                        // Contracts become a monthly quantity, for example 3 natural gas contracts
                        // give 30000. The date argument has no effect when converting to monthly.
                        v.Volume = ConvertContracts(Deal.NumOfContracts ?? 0, (int)Deal.ProductId, dealStart, true, 0);
                    }
                    else
                    {
                        v.Volume = Deal.Volume ?? 0;
                    }

                    valuationResults.Add(v);
                }
            }
        }

        /// <summary>
        /// Runs as one of the parallel loads and fills DealResults, Deals and then the
        /// multi-trigger sums.
        /// </summary>
        private void LoadDeals()
        {
            using (var db = ProgramShared.CreateContext())
            {
                IQueryable<VwValDeal> query = db.VwValDeals.AsNoTracking();
                // The view rows are filtered through their shared ValItem shape, so one filter
                // method serves both deal and volume views.
                query = GetQueryWithFilters(query.Cast<ValItem>()).Cast<VwValDeal>();

                DealResults = query.ToList();
                // Deals are keyed by Id; a null Id throws. Multi-trigger parents (Id 0) are left
                // out, as several may share that Id.
                Deals = DealResults.Where(q => q.Id != 0).ToDictionary(x => x.Id.Value);
                // Must follow the assignment of DealResults, which it reads, and relies on
                // allPositionMonths having been built before the loads started.
                SetMultiTriggerVolumesByMonth();
            }
        }
        /// <summary>
        /// Runs in parallel with LoadDeals, applying the same filters so only volumes of deals in
        /// scope are loaded.
        /// </summary>
        private void LoadDealVolumes()
        {
            using (var db = ProgramShared.CreateContext())
            {
                IQueryable<VwValDealVolume> query = db.VwValDealVolumes.Select(q => q);
                query = GetQueryWithFilters(query.Cast<ValItem>()).Cast<VwValDealVolume>();

                var Results = query.ToList();
                // DealId must be set on each row; a null DateKey becomes the default date. Two
                // rows with the same key under this comparer make ToDictionary throw.
                VariableDealVolumes = Results.ToDictionary(x => new DealIdDatePair(x.DealId.Value, x.DateKey.GetValueOrDefault()),
                    new DealIdDateComparer());
            }
        }
        /// <summary>
        /// Turns every set parameter into a Where clause; an empty list or null value leaves its
        /// column unfiltered.
        /// </summary>
        public IQueryable<ValItem> GetQueryWithFilters(IQueryable<ValItem> query)
        {
            // Read from the field, so valParams must be assigned before this is called.
            var vp = valParams;

            if (!string.IsNullOrWhiteSpace(vp.TicketNum))
            {
                query = query.Where(x => x.TicketNum == vp.TicketNum);
            }

            // Keeps rows whose StartDate and EndDate satisfy the expression that the helper builds
            // from the sorted position ranges.
            var dateFilter1 = Util.Date.GetDateRangeExpression<ValItem>(vp.PositionDateRanges, "StartDate", "EndDate");
            query = query.Where(dateFilter1);

            // Rows with status 17 are kept only when IncludeSosDeals is set.
            query = query.Where(x => vp.IncludeSosDeals || x.DealStatusId != 17);

            query = query.Where(x => !x.TradingDate.HasValue || x.TradingDate <= vp.AsOfDate); //Filters out pipeline/hypothetical deals

            // The accounting-month and trade-date filters are only added when ranges are given.
            if (vp.AccountingMonthRanges.Any())
            {
                var accountingMonthFilter = Util.Date.GetDateRangeExpression<ValItem>(vp.AccountingMonthRanges, "AccountingMonth", true);
                query = query.Where(accountingMonthFilter);
            }

            if (vp.TradeDateRanges.Any())
            {
                var tradeMonthFilter = Util.Date.GetDateRangeExpression<ValItem>(vp.TradeDateRanges, "TradingDate", true);
                query = query.Where(tradeMonthFilter);
            }

            // For most id lists below, a row whose column is null still passes, so unassigned
            // deals are not dropped by that filter.
            if (vp.BookIds.Any())
            {
                query = query.Where(x => x.BookId == null || vp.BookIds.Contains((int)x.BookId));
            }

            if (vp.BrokerIds.Any())
            {
                query = query.Where(x => x.BrokerId == null || vp.BrokerIds.Contains((int)x.BrokerId));
            }

            if (vp.BrokerAccountIds.Any())
            {
                query = query.Where(x => x.BrokerAccountId == null || vp.BrokerAccountIds.Contains((int)x.BrokerAccountId));
            }

            if (vp.BuySell != null)
            {
                query = query.Where(x => x.BuyButton == null || x.BuyButton == vp.BuySell);
            }

            // Product, price index, transaction type and status filters have no null pass-through;
            // a null product id fails the cast inside the query.
            if (vp.ProductIds.Any())
            {
                query = query.Where(x => vp.ProductIds.Contains((int)x.ProductId));
            }

            if (vp.CounterpartyIds.Any())
            {
                query = query.Where(x => x.CounterpartyId == null || vp.CounterpartyIds.Contains((int)x.CounterpartyId));
            }

            if (vp.DealPurposeIds.Any())
            {
                query = query.Where(x => x.DealPurposeId == null || vp.DealPurposeIds.Contains((int)x.DealPurposeId));
            }

            if (vp.DealStatusIds.Any())
            {
                // Status is the one list here that explicitly rejects null values.
                query = query.Where(x => x.DealStatusId != null && vp.DealStatusIds.Contains((int)x.DealStatusId));
            }

            if (vp.DealTypeIds.Any())
            {
                query = query.Where(x => x.PhysicalDealTypeId == null || vp.DealTypeIds.Contains((int)x.PhysicalDealTypeId));
            }

            // A null hypothetical id counts as 0, so asking for 0 also keeps rows with no id.
            if (vp.Hypothetical != null)
            {
                query = query.Where(x => (x.HypotheticalId ?? 0) == vp.Hypothetical);
            }

            if (vp.InternalEntityIds.Any())
            {
                query = query.Where(x => x.InternalEntityId == null || vp.InternalEntityIds.Contains((int)x.InternalEntityId));
            }

            if (vp.PipelineIds.Any())
            {
                // Matches on either the pipeline or the source/delivery pipeline; a null
                // source/delivery id is tested as 0.
                query = query.Where(x => x.PipelineId == null || vp.PipelineIds.Contains((int)x.PipelineId) || vp.PipelineIds.Contains((int)(x.PipelineSourceDeliveryId ?? 0)));
            }

            if (vp.PointIds.Any())
            {
                query = query.Where(x => x.PointId == null || vp.PointIds.Contains((int)x.PointId));
            }

            if (vp.PortfolioIds.Any())
            {
                query = query.Where(x => x.PortfolioId == null || vp.PortfolioIds.Contains((int)x.PortfolioId));
            }

            if (vp.PriceIndexIds.Any())
            {
                // Matches when either index leg is in the list; a null leg is tested as 0.
                query = query.Where(x => vp.PriceIndexIds.Contains((int)(x.PriceIndexId ?? 0)) || vp.PriceIndexIds.Contains((int)(x.PriceIndexId2 ?? 0)));
            }

            if (vp.RegionIds.Any())
            {
                query = query.Where(x => x.RegionId == null || vp.RegionIds.Contains((int)x.RegionId));
            }

            if (vp.StrategyIds.Any())
            {
                query = query.Where(x => x.StrategyId == null || vp.StrategyIds.Contains((int)x.StrategyId));
            }

            if (vp.TraderIds.Any())
            {
                query = query.Where(x => x.TraderId == null || vp.TraderIds.Contains((int)x.TraderId));
            }

            if (vp.TransactionTypeIds.Any())
            {
                query = query.Where(x => vp.TransactionTypeIds.Contains((int)(x.TransactionTypeId ?? 0)));
            }

            // The stored flag is compared as 1 or 0, so other values pass neither choice.
            if (vp.IsPooledFutureDeal != null)
            {
                query = query.Where(x => ((bool)vp.IsPooledFutureDeal
                    ? (x.IsPooledFutureDeal == 1)
                    : (x.IsPooledFutureDeal == 0))
                );
            }
            // True keeps rows without a WaspNum, false keeps rows with one.
            if (vp.IsWaspNumNull != null)
            {
                query = query.Where(x => ((bool)vp.IsWaspNumNull
                    ? x.WaspNum == null
                    : x.WaspNum != null)
                );
            }

            // Rows are only read, so change tracking is turned off.
            return query.AsNoTracking();
        }

        /// <summary>
        /// Applies the same filters to the Deal table, with three differences: the status filter
        /// has no null check, the hypothetical filter compares the id directly without the 0
        /// default, and the query is returned tracked.
        /// </summary>
        public IQueryable<Deal> GetQueryWithFilters(IQueryable<Deal> query)
        {
            var vp = valParams;
            if (!string.IsNullOrWhiteSpace(vp.TicketNum))
            {
                query = query.Where(x => x.TicketNum == vp.TicketNum);
            }

            // Add in a date range filter expression.
            var dateFilter1 = Util.Date.GetDateRangeExpression<Deal>(vp.PositionDateRanges, "StartDate", "EndDate");
            query = query.Where(dateFilter1);

            query = query.Where(x => vp.IncludeSosDeals || x.DealStatusId != 17);

            query = query.Where(x => !x.TradingDate.HasValue || x.TradingDate <= vp.AsOfDate); //Filters out pipeline/hypothetical deals

            if (vp.AccountingMonthRanges.Any())
            {
                var accountingMonthFilter = Util.Date.GetDateRangeExpression<Deal>(vp.AccountingMonthRanges, "AccountingMonth", true);
                query = query.Where(accountingMonthFilter);
            }

            if (vp.TradeDateRanges.Any())
            {
                var tradeMonthFilter = Util.Date.GetDateRangeExpression<Deal>(vp.TradeDateRanges, "TradingDate", true);
                query = query.Where(tradeMonthFilter);
            }

            if (vp.BookIds.Any())
            {
                query = query.Where(x => x.BookId == null || vp.BookIds.Contains((int)x.BookId));
            }

            if (vp.BrokerIds.Any())
            {
                query = query.Where(x => x.BrokerId == null || vp.BrokerIds.Contains((int)x.BrokerId));
            }

            if (vp.BrokerAccountIds.Any())
            {
                query = query.Where(x => x.BrokerAccountId == null || vp.BrokerAccountIds.Contains((int)x.BrokerAccountId));
            }

            if (vp.BuySell != null)
            {
                query = query.Where(x => x.BuyButton == null || x.BuyButton == vp.BuySell);
            }

            if (vp.ProductIds.Any())
            {
                query = query.Where(x => vp.ProductIds.Contains((int)x.ProductId));
            }

            if (vp.CounterpartyIds.Any())
            {
                query = query.Where(x => x.CounterpartyId == null || vp.CounterpartyIds.Contains((int)x.CounterpartyId));
            }

            if (vp.DealPurposeIds.Any())
            {
                query = query.Where(x => x.DealPurposeId == null || vp.DealPurposeIds.Contains((int)x.DealPurposeId));
            }

            if (vp.DealStatusIds.Any())
            {
                query = query.Where(x => vp.DealStatusIds.Contains((int)x.DealStatusId));
            }

            if (vp.DealTypeIds.Any())
            {
                query = query.Where(x => x.PhysicalDealTypeId == null || vp.DealTypeIds.Contains((int)x.PhysicalDealTypeId));
            }

            if (vp.Hypothetical != null)
            {
                query = query.Where(x => x.HypotheticalId == vp.Hypothetical);
            }

            if (vp.InternalEntityIds.Any())
            {
                query = query.Where(x => x.InternalEntityId == null || vp.InternalEntityIds.Contains((int)x.InternalEntityId));
            }

            if (vp.PipelineIds.Any())
            {
                query = query.Where(x => x.PipelineId == null || vp.PipelineIds.Contains((int)x.PipelineId) || vp.PipelineIds.Contains((int)(x.PipelineSourceDeliveryId ?? 0)));
            }

            if (vp.PointIds.Any())
            {
                query = query.Where(x => x.PointId == null || vp.PointIds.Contains((int)x.PointId));
            }

            if (vp.PortfolioIds.Any())
            {
                query = query.Where(x => x.PortfolioId == null || vp.PortfolioIds.Contains((int)x.PortfolioId));
            }

            if (vp.PriceIndexIds.Any())
            {
                query = query.Where(x => vp.PriceIndexIds.Contains((int)(x.PriceIndexId ?? 0)) || vp.PriceIndexIds.Contains((int)(x.PriceIndexId2 ?? 0)));
            }

            if (vp.RegionIds.Any())
            {
                query = query.Where(x => x.RegionId == null || vp.RegionIds.Contains((int)x.RegionId));
            }

            if (vp.StrategyIds.Any())
            {
                query = query.Where(x => x.StrategyId == null || vp.StrategyIds.Contains((int)x.StrategyId));
            }

            if (vp.TraderIds.Any())
            {
                query = query.Where(x => x.TraderId == null || vp.TraderIds.Contains((int)x.TraderId));
            }

            if (vp.TransactionTypeIds.Any())
            {
                query = query.Where(x => vp.TransactionTypeIds.Contains((int)(x.TransactionTypeId ?? 0)));
            }

            if (vp.IsPooledFutureDeal != null)
            {
                query = query.Where(x => ((bool)vp.IsPooledFutureDeal
                    ? (x.IsPooledFutureDeal == 1)
                    : (x.IsPooledFutureDeal == 0))
                );
            }
            if (vp.IsWaspNumNull != null)
            {
                query = query.Where(x => ((bool)vp.IsWaspNumNull
                    ? x.WaspNum == null
                    : x.WaspNum != null)
                );
            }

            return query;
        }

        /// <summary>
        /// Populates a cached dictionary for any Month/Year where we need to know the volume on a multiTrigger deal
        /// </summary>
        private void SetMultiTriggerVolumesByMonth()
        {
            //Only include MultiTrigger Parent deals which are those that have an Id of 0.
            var parentDeals = DealResults.Where(q => q.Id == 0);
            // Parents are rows with Id 0. Each one adds its volume to every position month from
            // its start month through its end month.
            var list = new List<MultiTriggerVolume>();

            foreach (var d in parentDeals)
            {
                // Both ends are moved to month starts so a parent ending 2024-06-15 still counts
                // for June. Its dates must be set, or .Value throws.
                var startDate = Util.Date.FirstDayOfMonth(d.StartDate.Value);
                var endDate = Util.Date.FirstDayOfMonth(d.EndDate.Value);
                foreach (var m in allPositionMonths)
                {
                    if (startDate <= m && m <= endDate)
                    {
                        // The master deal id must be set on each parent. A missing volume counts
                        // as 0.
                        var v = new MultiTriggerVolume { MasterDealId = d.MasterDealId.Value, Month = m, Volume = d.Volume.GetValueOrDefault() };
                        list.Add(v);
                    }
                }
            }

            //Sum the multiTrigger volume by MasterDealId/Month
            var QryMultiTriggerVolumes = list.GroupBy(q => new { q.MasterDealId, q.Month })
                            .Select(g => new MultiTriggerVolume
                            {
                                MasterDealId = g.Key.MasterDealId,
                                Month = g.Key.Month,
                                Volume = g.Sum(x => x.Volume)
                            });

            // Example: two parents of master deal 7 covering April with volumes 100 and 250 give
            // the key (7, April) the value 350.
            MultiTriggerVolumesByMonth = QryMultiTriggerVolumes.ToDictionary(x => new DealIdDatePair(x.MasterDealId, x.Month),
                x => x.Volume, new DealIdDateComparer());
        }
    }
}
