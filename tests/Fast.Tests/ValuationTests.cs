/*
 * Seeds gas deals, index prices, a holiday and unit conversions, then checks Valuater, Pricer,
 * UnitConverter and the WASP helpers against numbers worked by hand from that seed. The
 * constructor resets the shared database and reruns the seed, so every test starts from the same
 * rows and keeps any extra rows it inserts to itself. Valuation tests call GetValuationValues,
 * which turns each deal into day or month position rows carrying contract, market and PnL values.
 * The grouped tests check sums and averages of those same rows. Pricer tests load a Pricer
 * directly and read posted, forward, averaged and hybrid prices from it.
 */
using Fast.Logic;
using Fast.Logic.Valuation;
using Fast.Models.Enums;
using Microsoft.EntityFrameworkCore;

namespace Fast.Tests;

/// <summary>
/// Deal valuation as of Wed 2025-03-12 (Mon 03-10 a holiday) over March and April 2025, on
/// natural gas priced in USD/MMBtu (unit 1; unit 2 is the therm, 10 to the MMBtu).
/// Indexes: 10 daily, 11 the futures default (its forward rows are the settlements), 12 monthly,
/// 13 hybrid ([10] + [12]) / 2, 14/15 the calendar-month average of 11 over all days / trade days,
/// 16 without prices, 17 hybrid [12] + [16].
/// </summary>
[Collection("Database")]
public class ValuationTests
{
    /// <summary>
    /// Every valuation and pricer here uses this as-of date; postings, curves and trades dated
    /// after it are what the tests expect to be left out.
    /// </summary>
    private static readonly DateOnly AsOf = new(2025, 3, 12);
    private readonly DatabaseFixture fixture;

    public ValuationTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        fixture.Reset();
        using var db = fixture.Db();
        db.Database.ExecuteSqlRaw(Seed);
    }

    /// <summary>
    /// Every row priced 9.99 is dated, published or traded after the as-of date, so a 9.99 turning
    /// up in any result means a later price was used. The update flags deals 10 and 11 as variable
    /// volume after the insert, and their deal_volume rows carry the volumes the tests read.
    /// </summary>
    private const string Seed = """
        insert into currency_type (id, symbol) values (1, 'USD');
        insert into unit_of_measure (id, symbol) values (1, 'MMBtu'), (2, 'Therm');
        insert into unit_price_combination (id, currency_type_id, unit_of_measure_id) values (1, 1, 1), (2, 1, 2);
        insert into unit_of_measure_conversion (id, from_unit_of_measure_id, to_unit_of_measure_id, conversion_factor) values (1, 1, 2, 10);
        insert into product_category (id, name) values (1, 'Natural Gas');
        insert into product (id, name, category_id, unit_price_id) values (1, 'Natural Gas', 1, 1);
        insert into counterparty (id, name, short_name) values (1, 'Acme Energy', 'ACME'), (2, 'Other Co', 'OTHER');
        insert into broker (id, name, commission) values (1, 'Broker', 2.0);
        insert into deal_purpose_type (id, name) values (1, 'Asset Corporate');
        insert into volume_type (id, name) values (1, 'As Entered'), (2, 'Total');
        insert into holiday (id, holiday_date, is_weekend) values (1, '2025-03-10', false);
        insert into product_expiration (id, product_id, contract_month, benchmark_id, expiration_date) values
            (1, 1, '2025-03-01', 1, '2025-02-26'), (2, 1, '2025-04-01', 1, '2025-03-27'), (3, 1, '2025-05-01', 1, '2025-04-28');
        insert into market_index (id, name, index_type_id, hybrid_index_definition, is_future_default, product_id, unit_price_id) values
            (10, 'HH Daily', 0, null, false, 1, 1), (11, 'NYMEX HH', 1, null, true, 1, 1), (12, 'HSC Monthly', 1, null, false, 1, 1),
            (13, 'Hybrid', 2, '([10] + [12]) / 2', false, 1, 1), (14, 'HH CMAD', 2, '[11•CMAD]', false, 1, 1),
            (15, 'HH CMTD', 2, '[11•CMTD]', false, 1, 1), (16, 'No Prices', 0, null, false, 1, 1), (17, 'Part Missing', 2, '[12] + [16]', false, 1, 1);
        insert into market_price (index_id, market_type_id, price_date, contract_month, publish_date, price, data_inputer_id, data_input_time)
        select i, t, p::date, c::date, u::date, x, 48, now() from (values
            (10, 2, '2025-03-03', '2025-03-01', null, 3.00), (10, 2, '2025-03-04', '2025-03-01', null, 3.10), (10, 2, '2025-03-05', '2025-03-01', null, 3.20),
            (10, 2, '2025-03-06', '2025-03-01', null, 3.30), (10, 2, '2025-03-07', '2025-03-01', null, 3.40), (10, 2, '2025-03-11', '2025-03-01', null, 3.50),
            (10, 2, '2025-03-12', '2025-03-01', null, 3.60), (10, 2, '2025-03-13', '2025-03-01', null, 9.99),
            (10, 1, '2025-03-03', '2025-03-01', null, 3.40), (10, 1, '2025-03-03', '2025-04-01', null, 3.40),
            (10, 1, '2025-03-11', '2025-03-01', null, 3.55), (10, 1, '2025-03-11', '2025-04-01', null, 3.70), (10, 1, '2025-03-11', '2025-08-01', null, 3.90), (10, 1, '2025-03-14', '2025-04-01', null, 9.99),
            (11, 1, '2025-03-07', '2025-04-01', null, 3.70), (11, 1, '2025-03-08', '2025-04-01', null, 3.72), (11, 1, '2025-03-10', '2025-04-01', null, 3.74),
            (11, 1, '2025-03-11', '2025-04-01', null, 3.80), (12, 1, '2025-03-11', '2025-04-01', null, 3.65),
            (12, 3, '2025-03-01', '2025-03-01', '2025-02-28', 3.25), (12, 3, '2025-04-01', '2025-04-01', '2025-03-31', 9.99)
        ) v(i, t, p, c, u, x);
        insert into deal (id, ticket_num, transaction_type_id, trading_date, start_date, end_date, buy_button, product_id, counterparty_id, broker_id,
            price_index_id, price_index_id2, fixed_price_button, fixed_price, unit_fixed_price_id, volume, volume_type_id, settle_type_id,
            market_posting_index_id, premium_or_discount, unit_prem_disc_price_id, num_of_contracts, wasp_num, is_pooled_future_deal, hedge_fee, deal_purpose_id) values
            (1, 'GAS1', 1, '2025-02-20', '2025-03-01', '2025-04-30', 1, 1, 1, 0, null, null, 1, 3.00, 1, 10000, 1, null, 10, null, null, null, null, null, null, null),
            (2, 'GAS2', 1, '2025-02-25', '2025-03-03', '2025-03-07', -1, 1, 2, 0, 10, null, 0, null, null, 5000, 1, null, 10, 0.05, 1, null, null, null, null, null),
            (3, 'SWP1', 6, '2025-02-21', '2025-03-01', '2025-04-30', 1, 1, 1, 0, 12, null, null, 3.00, 1, 1000, 1, 2, null, null, null, null, null, null, null, null),
            (4, 'FUT1', 3, '2025-03-05', '2025-04-01', '2025-04-30', 1, 1, 1, 1, null, null, null, 3.00, null, null, null, null, null, null, null, 10, 'ACME-Apr25-1', 0, 0.01, 1),
            (5, 'BAS1', 7, '2025-02-21', '2025-03-01', '2025-04-30', 1, 1, 2, 0, 12, 10, null, null, null, 1000, 1, 1, null, -0.10, null, null, null, null, null, 1),
            (6, 'FUT2', 3, '2025-03-06', '2025-04-01', '2025-04-30', 1, 1, 1, 1, null, null, null, 3.30, null, null, null, null, null, null, null, 5, 'ACME-Apr25-1', 0, 0.02, 1),
            (7, 'FUT3', 3, '2025-03-07', '2025-04-01', '2025-04-30', -1, 1, 1, 1, null, null, null, 3.50, null, null, null, null, null, null, null, 3, 'ACME-Apr25-1', 1, 0, 1),
            (8, 'GAS4', 1, '2025-03-01', '2025-05-01', '2025-05-31', 1, 1, 1, 1, null, null, 1, 3.00, 1, 100, 1, null, 10, null, null, null, 'ACME-Apr25-1', null, null, null),
            (9, 'FUT4', 3, '2025-04-02', '2025-04-01', '2025-04-30', 1, 1, 1, 1, null, null, null, 9.99, null, null, null, null, null, null, null, 50, 'ACME-Apr25-1', 0, 0, 1),
            (10, 'VAR1', 1, '2025-02-20', '2025-03-03', '2025-03-05', 1, 1, 1, 0, null, null, 1, 3.00, 1, null, 1, null, 10, null, null, null, null, null, null, null),
            (11, 'VAR2', 1, '2025-02-20', '2025-03-01', '2025-03-31', 1, 1, 1, 0, null, null, 1, 3.00, 1, null, 2, null, 10, null, null, null, null, null, null, null);
        update deal set is_variable_volume = true where id in (10, 11);
        insert into deal_volume (deal_id, start_date, end_date, physical_volume) values
            (10, '2025-03-03', '2025-03-03', 7000), (10, '2025-03-04', '2025-03-04', 8000), (11, '2025-03-01', '2025-03-31', 31000);
        """;

    /// <summary>
    /// A null unit keeps results in the product's own unit, MMBtu, as the 3.00-style prices in most
    /// tests show. Passing 2 asks for therms, where volumes grow tenfold and prices shrink tenfold.
    /// </summary>
    private static ValParams Params(int? unit = null) => new()
    {
        AsOfDate = AsOf,
        PositionDateRanges = [Range(new(2025, 3, 1), new(2025, 4, 30))],
        UnitOfMeasureId = unit,
        CurrencyId = 1,
    };

    private static DateRange Range(DateOnly from, DateOnly to) => new(DateStyle.Unknown, from, to);

    /// <summary>
    /// Builds a pricer over the same March to April range, with unit 1 and currency 1 as the last
    /// two arguments, and loads it before returning, since the direct pricer tests read prices
    /// straight away.
    /// </summary>
    private static async Task<Pricer> LoadedPricer()
    {
        var pricer = new Pricer(AsOf, [Range(new(2025, 3, 1), new(2025, 4, 30))], 1, 1);
        await pricer.Load();
        return pricer;
    }

    /// <summary>
    /// Single throws when a ticket has no row, or more than one row, starting on that day, so each
    /// lookup also asserts that the day is a row of its own.
    /// </summary>
    private static ValuationResult Row(List<ValuationResult> rows, string ticket, DateOnly day) =>
        rows.Single(x => x.TicketNum == ticket && x.PositionStartDate == day);

    [Fact]
    public async Task GetValuationValues_ValuesEachDealByDayOrMonth()
    {
        var rows = await new Valuater().GetValuationValues(Params());

        // FUT4, traded after the as-of date, and GAS4, which starts in May outside the position
        // range, are both absent.
        Assert.Equal(["BAS1", "FUT1", "FUT2", "FUT3", "GAS1", "GAS2", "SWP1", "VAR1", "VAR2"], rows.Select(x => x.TicketNum).Distinct().Order());
        // Variable volumes: VAR1 only on the days that have one; VAR2's March total spread over
        // its 31 days.
        Assert.Equal([(3, 7000d), (4, 8000d)], rows.Where(x => x.TicketNum == "VAR1").OrderBy(x => x.PositionStartDate).Select(x => (x.PositionStartDate.Day, x.PositionAmount)));
        Assert.Equal(31, rows.Count(x => x.TicketNum == "VAR2" && x.PositionAmount == 1000));
        // Fixed price 3.00 buy of 10000 a day against daily index 10: posted on 03-05, the 03-07
        // price over the weekend and the holiday, the last posted price after the as-of date in
        // March, the March forward before the first posting, the April forward in April.
        Assert.Equal(61, rows.Count(x => x.TicketNum == "GAS1"));
        // The offsets count from March 1: day 10 is the holiday, day 20 lies after the as-of date,
        // day 1 precedes the first posting on the 3rd, and day 45 is April 14. The pairs follow
        // the order of the comment above.
        foreach (var (day, market) in new[] { (5, 3.20), (10, 3.40), (20, 3.60), (1, 3.55), (45, 3.70) })
        {
            var r = Row(rows, "GAS1", new DateOnly(2025, 3, 1).AddDays(day - 1));
            Assert.Equal((3.00, 10000d, 30000d), (r.ContractPrice, r.PositionAmount, r.NotionalAmount));
            Assert.Equal(market, r.MarketPrice, 9);
            // PnL is the position times market less contract price; on day 45, 10000 × (3.70 −
            // 3.00) = 7000.
            Assert.Equal(10000 * (market - 3.00), r.PnL, 6);
        }
        // Sell of 5000 a day at daily index 10 plus 0.05.
        var gas2 = Row(rows, "GAS2", new(2025, 3, 5));
        // For an index deal the contract price is the day's index price, 3.20, and the invoice
        // price adds the 0.05 premium. PnL = −5000 × (3.20 − 3.25) = 250, so the sell gains what
        // the premium adds.
        Assert.Equal((-5000d, 3.20, 3.25, 3.20, true), (gas2.PositionAmount, gas2.ContractPrice, gas2.InvoicePrice, gas2.MarketPrice, gas2.IsPosted));
        Assert.Equal(250, gas2.PnL, 6);
        // Fixed price 3.00 swap on monthly index 12: March posted 3.25 over 31 days, April's
        // price is published after the as-of date, so the forward 3.65.
        var swpMar = Row(rows, "SWP1", new(2025, 3, 1));
        var swpApr = Row(rows, "SWP1", new(2025, 4, 1));
        // March is 31 days × 1000 = 31000, and 31000 × (3.25 − 3.00) = 7750.
        Assert.Equal((31000d, 3.00, 3.25, true, 7750d), (swpMar.PositionAmount, swpMar.ContractPrice, swpMar.MarketPrice, swpMar.IsPosted, swpMar.PnL));
        Assert.Equal((30000d, 3.65, false), (swpApr.PositionAmount, swpApr.MarketPrice, swpApr.IsPosted));
        // April is 30 days × 1000 = 30000, and 30000 × (3.65 − 3.00) = 19500.
        Assert.Equal(19500, swpApr.PnL, 6);
        // 10 futures at 3.00 against the 03-11 settlement 3.80 of the futures default index.
        var fut = Row(rows, "FUT1", new(2025, 4, 1));
        // Each contract counts as 10000, so 10 contracts give 100000, and 100000 × (3.80 − 3.00) =
        // 80000.
        Assert.Equal((100000d, 3.00, 3.80, false), (fut.PositionAmount, fut.ContractPrice, fut.MarketPrice, fut.IsSettled));
        Assert.Equal(80000, fut.PnL, 6);
        // Basis swap 12 - 10 at -0.10, settled by business day: one row per business day up to
        // the as-of date (not the holiday), then forward months from April.
        Assert.Equal([3, 4, 5, 6, 7, 11, 12, 1], rows.Where(x => x.TicketNum == "BAS1").OrderBy(x => x.PositionStartDate).Select(x => x.PositionStartDate.Day));
        var basis = Row(rows, "BAS1", new(2025, 3, 5));
        // On March 5 the market spread is index 12's March 3.25 less index 10's 3.20 = 0.05, and
        // PnL = 1000 × (0.05 − (−0.10)) = 150.
        Assert.Equal((1000d, -0.10, 0.05), (basis.PositionAmount, basis.ContractPrice, basis.MarketPrice));
        Assert.Equal(150, basis.PnL, 6);
        var basisApr = Row(rows, "BAS1", new(2025, 4, 1));
        // April takes both forward curves, 3.65 − 3.70 = −0.05, over 30 days of 1000: 30000 ×
        // (−0.05 + 0.10) = 1500.
        Assert.Equal((30000d, -0.05, false), (basisApr.PositionAmount, Math.Round(basisApr.MarketPrice, 9), basisApr.IsPosted));
        Assert.Equal(1500, basisApr.PnL, 6);
    }

    [Fact]
    public async Task GetValuationValues_FiltersNarrowTheDeals()
    {
        // Every call starts from fresh Params and sets one filter, so the filters checked below
        // never combine.
        async Task<string[]> Tickets(Action<ValParams> set)
        {
            var p = Params();
            set(p);
            return (await new Valuater().GetValuationValues(p)).Select(x => x.TicketNum).Distinct().Order().ToArray();
        }

        Assert.Equal(["GAS2"], await Tickets(p => p.TicketNum = "GAS2"));
        Assert.Equal(["BAS1", "GAS2"], await Tickets(p => p.CounterpartyIds = [2]));
        // No product 3 is seeded, so nothing matches.
        Assert.Empty(await Tickets(p => p.ProductIds = [3]));
        Assert.Equal(["BAS1", "SWP1"], await Tickets(p => p.TradeDateRanges = [Range(new(2025, 2, 21), new(2025, 2, 21))]));
        // Only March 3 is valued, which leaves out the futures, whose positions all lie in April.
        Assert.Equal(["BAS1", "GAS1", "GAS2", "SWP1", "VAR1", "VAR2"], await Tickets(p => p.PositionDateRanges = [Range(new(2025, 3, 3), new(2025, 3, 3))]));
        // Without any position date range the call fails with a plain Exception instead of
        // returning no rows.
        var ex = await Assert.ThrowsAsync<Exception>(() => new Valuater().GetValuationValues(new ValParams { AsOfDate = AsOf }));
        Assert.Equal("Valuation requires a position date range", ex.Message);
    }

    [Fact]
    public async Task GetValuationValues_InAnotherUnit_ConvertsVolumesAndPrices()
    {
        var rows = await new Valuater().GetValuationValues(Params(unit: 2));

        // There are ten therms to the MMBtu, so 100000 becomes 1000000, and 3.00 and 3.80 become
        // 0.30 and 0.38. The PnL stays 80000 because 1000000 × 0.08 equals 100000 × 0.80.
        var fut = Row(rows, "FUT1", new(2025, 4, 1));
        Assert.Equal((1000000d, 0.30, 0.38), (fut.PositionAmount, Math.Round(fut.ContractPrice, 9), Math.Round(fut.MarketPrice, 9)));
        Assert.Equal(80000, fut.PnL, 6);
        var swp = Row(rows, "SWP1", new(2025, 3, 1));
        Assert.Equal((310000d, 0.30, 0.325), (swp.PositionAmount, Math.Round(swp.ContractPrice, 9), Math.Round(swp.MarketPrice, 9)));
        // A suffix average is converted once, whether or not a converted one was read before.
        var pricer = new Pricer(AsOf, [Range(new(2025, 3, 1), new(2025, 4, 30))], 2, 1);
        await pricer.Load();
        // This is index 14's 3.74 divided by 10; a second conversion would give 0.0374, so both
        // reads must return 0.374.
        Assert.Equal(0.374, pricer.GetPostedOrForwardPrice(14, new(2025, 3, 5)).Price!.Value, 9);
        Assert.Equal(0.374, pricer.GetPostedAvgPrice(14, [new(2025, 3, 5)]).Price!.Value, 9);
        // A missing suffix average stays missing rather than being converted.
        Assert.Equal(-99999, pricer.GetPostedOrForwardPrice(14, new(2025, 4, 5)).Price);
    }

    [Fact]
    public async Task GetValuationValues_ForATicket_ValuesItsOwnPositions()
    {
        // The overload taking a ticket number values GAS2 alone, one row per day from March 3 to
        // 7. Contract and market are the same index price each day, so every row's PnL comes from
        // the premium alone: −5000 × −0.05 = 250.
        var rows = await new Valuater().GetValuationValues("GAS2");

        Assert.Equal([3.00, 3.10, 3.20, 3.30, 3.40], rows.OrderBy(x => x.PositionStartDate).Select(x => x.ContractPrice));
        Assert.All(rows, x => Assert.Equal(250, x.PnL, 6));
    }

    [Fact]
    public async Task GetValuationValues_ADealStartingMidMonthKeepsThatMonth()
    {
        using (var db = fixture.Db())
        {
            // MID1 prices on monthly index 12 from June 16, and MID2 on daily index 10 from July
            // 16, valued as of June 18. MID1 has 15 June days × 100 × (3.20 − 3.00) = 300, and
            // 3100 in July × (3.40 − 3.00) = 1240.
            db.Database.ExecuteSqlRaw("""
                insert into market_price (index_id, market_type_id, price_date, contract_month, publish_date, price, data_inputer_id, data_input_time) values
                    (12, 3, '2025-06-01', '2025-06-01', '2025-05-31', 3.20, 48, now()), (12, 1, '2025-06-17', '2025-07-01', null, 3.40, 48, now()),
                    (10, 1, '2025-06-17', '2025-07-01', null, 3.50, 48, now());
                insert into deal (id, ticket_num, transaction_type_id, trading_date, start_date, end_date, buy_button, product_id, counterparty_id, broker_id,
                    price_index_id, fixed_price, unit_fixed_price_id, volume, volume_type_id, settle_type_id) values
                    (20, 'MID1', 6, '2025-06-02', '2025-06-16', '2025-07-31', 1, 1, 1, 0, 12, 3.00, 1, 100, 1, 2),
                    (21, 'MID2', 6, '2025-06-02', '2025-07-16', '2025-08-31', 1, 1, 1, 0, 10, 3.00, 1, 100, 1, 2);
                """);
        }
        var rows = await new Valuater().GetValuationValues(new ValParams
        {
            AsOfDate = new(2025, 6, 18),
            PositionDateRanges = [Range(new(2025, 6, 1), new(2025, 8, 31))],
            CurrencyId = 1,
        });

        // Monthly index: June from the 16th, 15 days at 3.20; July whole at 3.40.
        Assert.Equal([(new DateOnly(2025, 6, 16), new DateOnly(2025, 6, 30), 1500d, 300d), (new(2025, 7, 1), new(2025, 7, 31), 3100d, 1240d)],
            rows.Where(x => x.TicketNum == "MID1").OrderBy(x => x.PositionStartDate).Select(x => (x.PositionStartDate, x.PositionEndDate, x.PositionAmount, Math.Round(x.PnL, 6))));
        // Daily index, forward months only: July from the 16th.
        var july = rows.Where(x => x.TicketNum == "MID2").MinBy(x => x.PositionStartDate)!;
        // July 16 to 31 is 16 days of 100 = 1600, and 1600 × (3.50 − 3.00) = 800 at index 10's
        // July forward.
        Assert.Equal((new DateOnly(2025, 7, 16), new DateOnly(2025, 7, 31), 1600d), (july.PositionStartDate, july.PositionEndDate, july.PositionAmount));
        Assert.Equal(800, july.PnL, 6);
    }

    [Fact]
    public async Task GetValuationValues_ATotalVariableVolumeCoversEveryDayOfItsRow()
    {
        using (var db = fixture.Db())
        {
            db.Database.ExecuteSqlRaw("""
                insert into deal (id, ticket_num, transaction_type_id, trading_date, start_date, end_date, buy_button, product_id, counterparty_id, broker_id,
                    price_index_id, fixed_price, unit_fixed_price_id, volume, volume_type_id, settle_type_id, is_variable_volume) values
                    (22, 'VAR3', 6, '2025-02-20', '2025-03-01', '2025-03-31', 1, 1, 1, 0, 10, 3.00, 1, 500, 2, 2, true);
                insert into deal_volume (deal_id, start_date, end_date, physical_volume) values (22, '2025-03-01', '2025-03-31', 31000);
                """);
        }
        // VAR3's March total is 31000, against a deal volume of 500. Twelve rows cover March 1
        // through the as-of 12th, weekend and holiday included, each with 31000 / 31 = 1000.
        var rows = await new Valuater().GetValuationValues(Params());

        // Daily rows up to the as-of date, each with a 31st of the month's total, not the deal's 500.
        Assert.Equal(Enumerable.Repeat(1000d, 12), rows.Where(x => x.TicketNum == "VAR3").Select(x => x.Volume));
    }

    [Fact]
    public async Task GroupedResults_AverageByPositionAndSumPerDealAndMonth()
    {
        var valuater = new Valuater();
        var grouped = await valuater.GetValuationValuesGrouped(Params());
        var rows = await new Valuater().GetValuationValues(Params());

        var gas1 = grouped.Single(x => x.TicketNum == "GAS1");
        // March: 2 days at 3.55, 03-03..03-07 at 3.00..3.40, 3 days at 3.40, 03-11 at 3.50,
        // 20 days at 3.60; April: 30 days at 3.70; all less 3.00 times 10000.
        Assert.Equal((610000d, 3.00, true), (gas1.SumPositionAmount, gas1.AvgContractPrice, gas1.MinIsPosted));
        Assert.Equal(368000, gas1.SumPnL, 6);
        // With the same 10000 every day, the average market price equals 3.00 plus PnL over total
        // volume: 368000 / 610000 ≈ 0.6033.
        Assert.Equal(3.00 + 368000 / 610000d, gas1.AvgMarketPrice, 9);
        var gas2 = grouped.Single(x => x.TicketNum == "GAS2");
        // Five days of −5000 make −25000, and the contract prices 3.00 to 3.40 average 3.20.
        Assert.Equal((-25000d, 3.20, 3.25), (gas2.SumPositionAmount, Math.Round(gas2.AvgContractPrice, 9), Math.Round(gas2.AvgInvoicePrice, 9)));
        // The notional is −25000 × 3.25, which is the invoice price, not the contract price.
        Assert.Equal(-81250, gas2.SumNotionalAmount, 6);
        var swp = grouped.Single(x => x.TicketNum == "SWP1");
        // MinIsPosted is false because April's row uses the forward price; the monthly contract
        // price is the fixed 3.00.
        Assert.Equal((false, 3.00), (swp.MinIsPosted, swp.MonthlyContractPrice));
        // The basis swap's daily and monthly rows make one group, with its purpose and premium.
        var bas = grouped.Single(x => x.TicketNum == "BAS1");
        Assert.Equal((1, -0.10, -0.10), (bas.DealPurposeId, Math.Round(bas.AvgPremDisc, 9), bas.MonthlyContractPrice));

        // GroupResultsByMonth is static and groups the raw rows. March's PnL of 158000 and April's
        // 210000 add up to the 368000 of the whole-deal group above.
        var byMonth = Valuater.GroupResultsByMonth(rows).Where(x => x.TicketNum == "GAS1").OrderBy(x => x.Month).ToList();
        Assert.Equal([new DateOnly(2025, 3, 1), new DateOnly(2025, 4, 1)], byMonth.Select(x => x.Month));
        Assert.Equal((310000d, 300000d), (byMonth[0].SumPositionAmount, byMonth[1].SumPositionAmount));
        Assert.Equal((158000d, 210000d), (Math.Round(byMonth[0].SumPnL, 6), Math.Round(byMonth[1].SumPnL, 6)));
        Assert.Equal(3.70, byMonth[1].AvgMarketPrice, 9);
    }

    [Fact]
    public void UnitConverter_ConvertsBothWaysAndThrowsWithoutAFactor()
    {
        // Both directions of a pair, and a unit to itself, are stored too.
        using (var db = fixture.Db())
            db.Database.ExecuteSqlRaw("insert into unit_of_measure_conversion (id, from_unit_of_measure_id, to_unit_of_measure_id, conversion_factor) values (2, 2, 1, 0.1), (3, 1, 1, 1)");
        // After the extra conversion rows are inserted, and before the converter is built, this
        // sets the private static LastDataRefresh back to DateTime.MinValue through reflection. If
        // the field were renamed, GetField would return null and SetValue would throw despite the
        // null-forgiving operator.
        typeof(UnitConverter).GetField("LastDataRefresh", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, DateTime.MinValue);
        var converter = new UnitConverter();

        // The factor from unit 1 to unit 2 is 10, so 5 MMBtu is 50 therms, and a price of 3 per
        // MMBtu is 0.3 per therm: the volume factor applied inversely.
        Assert.Equal((50d, 5d), (converter.GetVolume(1, 2, 5), converter.GetVolume(2, 1, 50)));
        Assert.Equal((0.3, 3.0), (Math.Round(converter.GetPrice(1, 2, 3), 9), Math.Round(converter.GetPrice(2, 1, 0.3), 9)));
        // Units 3 and 99 have no stored factor with unit 1, so both volume and price lookups throw
        // KeyNotFoundException rather than returning a default.
        Assert.Throws<KeyNotFoundException>(() => converter.GetVolume(1, 3, 5));
        Assert.Throws<KeyNotFoundException>(() => converter.GetPrice(1, 99, 3));
    }

    [Fact]
    public async Task Pricer_PostedOrForwardByAsOfDate()
    {
        var pricer = await LoadedPricer();

        // Posted up to the as-of date (the 03-13 posting is later), then the newest curve dated on
        // or before it: 03-11's 3.70, not 03-03's 3.40 nor 03-14's 9.99.
        Assert.Equal((3.60, true), (pricer.GetPostedOrForwardPrice(10, new(2025, 3, 12)).Price, pricer.GetPostedOrForwardPrice(10, new(2025, 3, 12)).IsPosted));
        Assert.Equal(3.60, pricer.GetPostedOrForwardPrice(10, new(2025, 3, 13)).Price);
        var april = pricer.GetPostedOrForwardPrice(10, new(2025, 4, 2));
        Assert.Equal((3.70, false), (april.Price, april.IsPosted));
        Assert.False(pricer.GetPostedOrForwardPrice(10, new(2025, 4, 2)).IsPosted); // again, from the cache
        // Index 12's March price, published before the as-of date, is posted. April's is published
        // after it, so April falls to the 3.65 curve, while GetMostRecentPostedPrice still returns
        // March's 3.25 for an April day.
        Assert.Equal(3.25, pricer.GetPostedOrForwardPrice(12, new(2025, 3, 20)).Price);
        Assert.Equal(3.65, pricer.GetPostedOrForwardPrice(12, new(2025, 4, 20)).Price);
        Assert.Equal(3.25, pricer.GetMostRecentPostedPrice(12, new(2025, 4, 20)).Price);
        // Positions more than three months after the as-of date still get the as-of curve.
        var august = new Pricer(AsOf, [Range(new(2025, 8, 1), new(2025, 8, 31))], 1, 1);
        // An August position lies outside the range of the shared pricer, so this one is built and
        // loaded for August alone. It reads the 3.90 August point of the curve dated March 11.
        await august.Load();
        Assert.Equal(3.90, august.GetForwardPrice(10, new(2025, 8, 15)).Price);
    }

    [Fact]
    public async Task Pricer_EvaluatesHybridsAndAveragesBusinessDays()
    {
        var pricer = await LoadedPricer();

        // March 5 gives (3.20 + 3.25) / 2 = 3.225, from index 10's posting and index 12's March
        // price. April gives (3.70 + 3.65) / 2 = 3.675 from the two curves, and only the first
        // case counts as posted.
        var posted = pricer.GetPostedOrForwardPrice(13, new(2025, 3, 5));
        Assert.Equal((3.225, true), (Math.Round(posted.Price!.Value, 9), posted.IsPosted));
        var forward = pricer.GetPostedOrForwardPrice(13, new(2025, 4, 10));
        Assert.Equal((3.675, false), (Math.Round(forward.Price!.Value, 9), forward.IsPosted));
        // Neither the forward fallback nor an average over days changes a day's posted price.
        Assert.True(pricer.IsMissingPrice(pricer.GetPostedPrice(13, new(2025, 4, 10)).Price));
        // March 4 gives (3.10 + 3.25) / 2 = 3.175 and March 5 gives 3.225, and their mean is 3.20.
        Assert.Equal(3.20, pricer.GetPostedAvgPrice(13, [new(2025, 3, 4), new(2025, 3, 5)]).Price!.Value, 9);
        Assert.Equal(3.175, pricer.GetPostedAvgPrice(13, [new(2025, 3, 4)]).Price!.Value, 9);
        Assert.Equal(3.175, pricer.GetPostedOrForwardPrice(13, new(2025, 3, 4)).Price!.Value, 9);
        // April contract of index 11 from 03-01 to its expiration 03-27: 3.70 (Fri), 3.72 (Sat),
        // 3.74 (holiday), 3.80 (Tue); the trade-day average keeps Friday and Tuesday.
        Assert.Equal(3.74, pricer.GetPostedOrForwardPrice(14, new(2025, 3, 5)).Price!.Value, 9);
        // Over all days, (3.70 + 3.72 + 3.74 + 3.80) / 4 = 3.74; over trade days only, (3.70 +
        // 3.80) / 2 = 3.75.
        Assert.Equal(3.75, pricer.GetPostedOrForwardPrice(15, new(2025, 3, 5)).Price!.Value, 9);
        // The holiday takes the last posted price, 03-07's 3.40.
        Assert.Equal((3.10 + 3.20 + 3.40) / 3, pricer.GetPostedAvgPrice(10, [new(2025, 3, 4), new(2025, 3, 5), new(2025, 3, 10)]).Price!.Value, 9);
    }

    [Fact]
    public async Task Pricer_MissingPricesGiveTheMissingValue()
    {
        var pricer = await LoadedPricer();

        // Index 16 has no prices at all, and hybrid 17 adds it to index 12, so one missing part
        // makes the whole hybrid missing.
        Assert.Equal(-99999, pricer.GetPostedOrForwardPrice(16, new(2025, 3, 5)).Price);
        Assert.Equal(-99999, pricer.GetPostedOrForwardPrice(17, new(2025, 3, 5)).Price);
        // Index 12's only curve point is April, so March has no forward price even though a March
        // posting exists.
        Assert.Equal(-99999, pricer.GetForwardPrice(12, new(2025, 3, 5)).Price);
        Assert.True(pricer.IsMissingPrice(pricer.GetPostedPrice(10, new(2025, 3, 1)).Price));
        // One missing day makes the whole average missing; with skipMissingValues the missing
        // March 1 is dropped, and only March 3's 3.00 remains.
        Assert.Equal(-99999, pricer.GetPostedAvgPrice(10, [new(2025, 3, 1), new(2025, 3, 3)]).Price);
        Assert.Equal(3.00, pricer.GetPostedAvgPrice(10, [new(2025, 3, 1), new(2025, 3, 3)], skipMissingValues: true).Price);
        var none = pricer.GetPostedAvgPrice(16, [new(2025, 3, 5)], skipMissingValues: true);
        // When skipping leaves no day at all, the result is still the missing value and is not
        // marked posted.
        Assert.Equal((-99999, false), (none.Price, none.IsPosted));
        Assert.Equal(-99999, pricer.GetPostedAvgPrice(17, [new(2025, 3, 5)]).Price);
    }

    [Fact]
    public void Wasp_PricesFuturesSharingANumber()
    {
        using var db = fixture.Db();
        var helper = new WASPHelper(db, AsOf);

        // The month part is written as an English month abbreviation, which the culture test below
        // checks under French.
        Assert.Equal(["ACME-Apr25-1", "ACME-Apr25-2"], helper.GetWaspNums(1, 1, new(2025, 4, 1), 3, true));
        Assert.Equal(["ACME-Apr25-1", "ACME-May25-1"], helper.GetWaspNums(1, 1, new(2025, 5, 1), 3, false));
        // FUT1 (buy 10 at 3.00, now without hedge fee), FUT2 (buy 5 at 3.30, fee 0.02) and FUT3
        // (sell 3 at 3.50, commission 2.00 a contract); FUT4 trades after March.
        var r = helper.GetWaspVolAndPrice("FUT1", "ACME-Apr25-1", 1, 10, 3.00, 1, true, new(2025, 4, 1), new(2025, 5, 1));
        // Volume 12 is 10 + 5 − 3 contracts, and the traded prices average (30 + 16.5 − 10.5) / 12
        // = 3.00 before fees. The 0.1 is FUT2's 0.02 fee times its 5 contracts. The comparer
        // allows a rounding difference at the tenth decimal.
        Assert.Equal((12, 3.00 - 0.1 / 12 - 2.0 * 3 / 12 * 2 / 10000, 0d), (r.Volume, r.Price, r.HedgeFee), new TupleComparer(10));
        // 12 contracts of 10000 over May's 31 days is 3870.97 a day.
        Assert.Equal((3871d, "GAS4"), (r.PhysicalVolume, r.PhysicalDealNum));

        // WASPPricer leaves out the pooled FUT3 and takes the hedge fee as given.
        var pricer = new WASPPricer(db, AsOf);
        // Without FUT3 the volume is 10 + 5 = 15, and the average is (30 + 16.5) / 15 = 3.10. The
        // 0.2 is FUT1's given 0.01 and FUT2's 0.02, each times its contracts: 0.1 + 0.1.
        var buy = pricer.GetWaspVolPrice("ACME-Apr25-1", 1, "FUT1", 10, 3.00, 0.01, 1, 1, new(2025, 5, 1));
        Assert.Equal((15, Math.Round((30 + 16.5) / 15 - 0.2 / 15, 10), 0d), (buy.Volume, buy.Price, buy.HedgeFee));
        var sell = pricer.GetWaspVolPrice("ACME-Apr25-1", 1, "FUT1", 10, 3.00, 0.02, 1, -1, new(2025, 6, 1));
        Assert.Equal((5, Math.Round((30 - 16.5) / 5 - 0.1 / 5 - 0.0008, 10), 0.02), (sell.Volume, sell.Price, sell.HedgeFee));
        // Without a product there is no volume per contract to spread a commission over.
        Assert.Equal(buy.Price, pricer.GetWaspVolPrice("ACME-Apr25-1", null, "FUT1", 10, 3.00, 0.01, 1, 1, new(2025, 5, 1)).Price);
    }

    [Fact]
    public void GetWaspNums_UnderAnotherCulture_NamesMonthsInEnglish()
    {
        // CurrentCulture is restored in the finally block, so a failed assertion cannot leave
        // French formatting for later tests on the same thread.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new("fr-FR");
        try
        {
            using var db = fixture.Db();
            Assert.Equal(["ACME-Apr25-1", "ACME-Apr25-2"], new WASPHelper(db, AsOf).GetWaspNums(1, 1, new(2025, 4, 1), 3, true));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Compares the contract count exactly, and each double by rounding the difference to the given
    /// digits.
    /// </summary>
    private class TupleComparer(int digits) : IEqualityComparer<(int, double, double)>
    {
        public bool Equals((int, double, double) x, (int, double, double) y) =>
            x.Item1 == y.Item1 && Math.Round(x.Item2 - y.Item2, digits) == 0 && Math.Round(x.Item3 - y.Item3, digits) == 0;
        /// <summary>
        /// The hash uses only the count, so tuples the comparer treats as equal still hash alike.
        /// </summary>
        public int GetHashCode((int, double, double) obj) => obj.Item1;
    }
}
