/*
 * Each test seeds rows through a `fixture.Db()` context, saves them, and closes that context
 * before querying. It then calls the static lookup methods of `DataHelper` and asserts their
 * order, labels and flags. The constructor calls `fixture.Reset()`, and xUnit builds a new
 * instance for every test method, so each test starts from the state `Reset` leaves. The
 * "Database" collection makes xUnit run these classes one after another, so seeds from different
 * tests do not interleave. `AddProducts` and `Cpty` build the shared product catalogue and
 * counterparties. The last tests cover hybrid index formulas, which read indexes from a context,
 * and the encryption, date range and filter parameter helpers, which use no seeded rows.
 */
using Fast.Database.Models;
using Fast.Logic;
using Product = Fast.Database.Models.Product;
using Fast.Models;
using Fast.Models.Enums;
using ProductCategory = Fast.Models.Enums.ProductCategory;

namespace Fast.Tests;

/// <summary>
/// The lookup lists of DataHelper, the hybrid index formulas, Encryption, DateRange and
/// FilterParameterItem, on rows each test inserts.
/// </summary>
[Collection("Database")]
public class LookupTests
{
    /// <summary>
    /// The one `DatabaseFixture` xUnit hands to every class in the collection; tests reach the
    /// database only through it.
    /// </summary>
    private readonly DatabaseFixture fixture;
    /// <summary>
    /// Set once, when the class is first used; inactive dates are placed relative to it, so
    /// "yesterday" and "in ten days" fall on either side of the lookup's active cutoff.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public LookupTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        fixture.Reset();
    }

    /// <summary>Categories gas 1, crude 2, hybrid 3; products Gas (1), Crude (2), Blend (3, hybrid).</summary>
    private static void AddProducts(MyDbContext db)
    {
        // Ids are explicit so product links and assertions can use the literals 1 (gas), 2 (crude)
        // and 3 (the hybrid category).
        db.ProductCategories.AddRange(new ProductCategoryType { Id = 1, Name = "Gas", Prefix = "NG" },
            new ProductCategoryType { Id = 2, Name = "Crude", Prefix = "CR" }, new ProductCategoryType { Id = 3, Name = "Hybrid", Prefix = "HY" });
        db.Products.AddRange(new Product { Id = 1, Name = "Gas", CategoryId = 1, SortIndex = 1 },
            new Product { Id = 2, Name = "Crude", CategoryId = 2, SortIndex = 1 }, new Product { Id = 3, Name = "Blend", CategoryId = 3, SortIndex = 1 });
        db.SaveChanges();
    }

    /// <summary>
    /// Builds an unsaved counterparty with one business relationship and one product link per id. A
    /// null `shortName` lets the tests check the fallback: "Alpha Gas" has none and comes back from
    /// `GetInternalEntitiesAsync` with its full name as `ShortName`.
    /// </summary>
    private static Counterparty Cpty(string name, string? shortName, DateOnly? inactive, int relationship, params int[] productIds)
    {
        var c = new Counterparty { Name = name, ShortName = shortName, InactiveDate = inactive };
        c.CounterpartyRelationships.Add(new CounterpartyRelationship { BusinessRelationshipId = relationship });
        foreach (var id in productIds)
            c.CounterpartyProducts.Add(new CounterpartyProduct { ProductId = id });
        return c;
    }

    [Fact]
    public async Task InternalEntitiesAndCounterparties_ActiveFirstThenInactive()
    {
        using (var db = fixture.Db())
        {
            AddProducts(db);
            var parent = Cpty("Zeta Corp", "ZC", null, 1, 1);
            // The inactive date is ten days ahead, so this counterparty still counts as active.
            var child = Cpty("Alpha Gas", null, Today.AddDays(10), 1, 1);
            // Old Co went inactive yesterday. Crude Only and Producer use relationship 2, so they
            // are not internal entities. Producer's only product is the hybrid one.
            db.Counterparties.AddRange(parent, child, Cpty("Old Co", "OC", Today.AddDays(-1), 1, 2),
                Cpty("Crude Only", null, null, 2, 2), Cpty("Producer", null, null, 2, 3));
            // Saving here gives parent and child their generated Ids, which the
            // `CounterpartyParent` row below needs.
            db.SaveChanges();
            db.Add(new CounterpartyParent { CounterpartyId = child.Id, ParentId = parent.Id });
            db.SaveChanges();
        }

        // A future inactive date still counts as active; sorted by short name on request.
        var entities = await DataHelper.GetInternalEntitiesAsync(orderByShortName: true);
        // Only the three relationship-1 rows come back. The active ones are sorted by short name,
        // and the inactive one is put last with the "{Inactive} " prefix.
        Assert.Equal(["Alpha Gas", "ZC", "{Inactive} OC"], entities.Select(x => x.ShortName));
        Assert.Equal([true, true, false], entities.Select(x => x.IsActive));

        var gas = await DataHelper.GetCounterpartiesAsync(false, ProductCategory.NaturalGasAndLng);
        // Only counterparties linked to product 1 qualify, sorted by full name. Old Co and Crude
        // Only hold crude, and Producer holds only the hybrid product.
        Assert.Equal(["Alpha Gas", "Zeta Corp"], gas.Select(x => x.FullName));
        // The parent link saved above surfaces as the child's `EntityId` in the parent's
        // `ChildIds`.
        Assert.Equal([gas[0].EntityId], gas[1].ChildIds);

        var gasAndCrude = await DataHelper.GetCounterpartiesAsync(false, ProductCategory.CrudeOil, ProductCategory.NaturalGasAndLng);
        // With two categories, active matches come first by name and the inactive crude
        // counterparty comes last. Producer is still absent, since its product is neither gas nor
        // crude.
        Assert.Equal(["Alpha Gas", "Crude Only", "Zeta Corp", "{Inactive} Old Co"], gasAndCrude.Select(x => x.FullName));
        // `All` returns every seeded counterparty, including the hybrid-only producer.
        Assert.Equal(5, (await DataHelper.GetCounterpartiesAsync(false, ProductCategory.All)).Count);

        // Producers (relationship 2): a hybrid product counts for gas only with includeHybrid.
        Assert.Equal(["Producer"], (await DataHelper.GetIndexesAsync(true, false, ProductCategory.NaturalGasAndLng)).Select(x => x.Name));
        // Without the flag Producer has no gas product left, so the list is empty rather than
        // holding a partial row.
        Assert.Empty(await DataHelper.GetIndexesAsync(false, false, ProductCategory.NaturalGasAndLng));
    }

    [Fact]
    public async Task PipelinesAndPoints_FlagsFromProductIds_EmptyListsDoNotThrow()
    {
        using (var db = fixture.Db())
        {
            AddProducts(db);
            // `ProductIds` is comma-separated text. The seeds below cover a trailing comma ("2,"),
            // an empty string, and a null value ("No products").
            var main = new Pipeline { Name = "Main Line", PipeShort = "ML", ProductIds = "1,2" };
            db.Pipelines.AddRange(main, new Pipeline { Name = "Crude inactive", ProductIds = "2," },
                new Pipeline { Name = "Empty", ProductIds = "" }, new Pipeline { Name = "UNALLOCATED", ProductIds = "1" },
                new Pipeline { Name = "No products" });
            db.SaveChanges();
            db.Points.AddRange(new Point { Name = "Hub", IsActive = true, PipelineId = main.Id, ProductIds = "1" },
                new Point { Name = "Tank", IsActive = false, PipelineId = main.Id, ProductIds = "2,,3" },
                new Point { Name = "Blend only", IsActive = true, PipelineId = main.Id, ProductIds = "3" });
            db.SaveChanges();
        }

        var pipes = await DataHelper.GetPipelinesAsync(false);
        // "No products" with null `ProductIds` is absent, and UNALLOCATED appears only when the
        // argument is true.
        Assert.Equal(["Empty", "Main Line", "Crude inactive"], pipes.Select(x => x.PipeName));
        // "1,2" sets both flags, since product 1 is in the gas category and product 2 in the crude
        // category.
        Assert.Equal(("ML", true, true), (pipes[1].PipeShort, pipes[1].IsGasPipe, pipes[1].IsCrudePipe));
        Assert.Equal((false, true), (pipes[2].IsGasPipe, pipes[2].IsCrudePipe));
        // The empty entry after the trailing comma in "2," is dropped rather than failing to
        // parse.
        Assert.Equal([2], pipes[2].ProductIds);
        Assert.Empty(pipes[0].ProductIds);
        Assert.Contains(await DataHelper.GetPipelinesAsync(true), x => x.PipeName == "UNALLOCATED");

        var points = await DataHelper.GetPointsAsync(true, ProductCategory.All);
        // Names are "pipe short / point name", with the inactive prefix in front. "Blend only",
        // whose only product is the hybrid 3, is not listed even for `All`.
        Assert.Equal(["ML / Hub", "{Inactive} ML / Tank"], points.Select(x => x.PointName));
        // "2,,3" parses to [2, 3] because the empty middle entry is skipped.
        Assert.Equal([2, 3], points[1].ProductIds);
        // The crude filter still returns the inactive Tank; the prefix is stripped only to compare
        // the bare name.
        Assert.Equal(["Tank"], (await DataHelper.GetPointsAsync(false, ProductCategory.CrudeOil)).Select(x => x.PointName.Replace("{Inactive} ", "")));
    }

    [Fact]
    public async Task MetersByProduct_UseTheRowsInForceOnTheAsOfDate()
    {
        // A fixed reference date, so the effective dates and the inactive date below are exact
        // offsets from it.
        var d = new DateOnly(2024, 1, 1);
        int meterId;
        using (var db = fixture.Db())
        {
            AddProducts(db);
            var pipe = new Pipeline { Name = "P" };
            db.Pipelines.Add(pipe);
            db.SaveChanges();
            var zone = new Zone { Name = "Z", PipelineId = pipe.Id };
            // Well 1 goes inactive six months after `d` and has an empty producer list. It gets
            // two crude rows: "A" from `d` with a source zone, and "B" from `d` plus three months
            // with plants "4,5".
            var meter = new Meter { Name = "Well 1", ProducerIds = "", InactiveDate = d.AddMonths(6) };
            // "7, 8" has a space after the comma and is still expected to parse to [7, 8].
            var gasMeter = new Meter { Name = "Gas 1", ProducerIds = "7, 8" };
            db.AddRange(new MeterProduct { Meter = meter, ProductId = 2, EffectiveDate = d, Number = "A", SourceZone = zone, PlantIds = "" },
                new MeterProduct { Meter = meter, ProductId = 2, EffectiveDate = d.AddMonths(3), Number = "B", PlantIds = "4,5" },
                new MeterProduct { Meter = gasMeter, ProductId = 1, EffectiveDate = d, Number = "G" });
            db.SaveChanges();
            meterId = meter.Id;
        }

        // At `d` plus one month only row A is in force for Well 1, and the meters come back sorted
        // by name.
        var early = await DataHelper.GetMetersByProductAsync(ProductCategory.All, null, d.AddMonths(1));
        Assert.Equal(["Gas 1", "Well 1"], early.Select(x => x.MeterName));
        var well = early[1];
        // `MeterNameAndNum` joins name and number with "/"; the crude flag comes from product 2's
        // category.
        Assert.Equal(("A", "Well 1/A", true), (well.MeterNum, well.MeterNameAndNum, well.IsCrudeMeter));
        // The zone comes from row A's `SourceZone`, and the pipe comes from that zone's pipeline.
        Assert.True(well.ZoneId > 0 && well.PipeId > 0);
        Assert.Empty(well.PlantIds);
        Assert.Equal([7, 8], early[0].ProducerIds);

        // At `d` plus seven months row B (from month three) is in force and the six-month inactive
        // date has passed. The list is also narrowed to the one meter id.
        var late = await DataHelper.GetMetersByProductAsync(ProductCategory.CrudeOil, [meterId], d.AddMonths(7));
        var single = Assert.Single(late);
        // Row B has no source zone, so `ZoneId` is 0 rather than an exception.
        Assert.Equal(("{Inactive} Well 1", "B", 0), (single.MeterName, single.MeterNum, single.ZoneId));
        Assert.Equal([4, 5], single.PlantIds);
    }

    [Fact]
    public async Task SimpleLists_ProductsPriceUnitsZonesMonths()
    {
        using (var db = fixture.Db())
        {
            AddProducts(db);
            // One currency object is shared by both combinations, so EF inserts it once.
            var usd = new CurrencyType { Symbol = "$" };
            db.UnitPriceCombinations.AddRange(new UnitPriceCombination { CurrencyType = usd, UnitOfMeasure = new UnitOfMeasure { Symbol = "MMBtu" } },
                new UnitPriceCombination { CurrencyType = usd, UnitOfMeasure = new UnitOfMeasure { Symbol = "Bbl" } });
            var pipe = new Pipeline { Name = "P" };
            db.Pipelines.Add(pipe);
            db.SaveChanges();
            db.Zones.AddRange(new Zone { Name = "North", PipelineId = pipe.Id }, new Zone { Name = "East", PipelineId = pipe.Id });
            db.SaveChanges();
        }

        // By default each name is "category prefix - product name"; passing false gives the bare
        // names in the same order.
        Assert.Equal(["NG - Gas", "CR - Crude", "HY - Blend"], (await DataHelper.GetProductsAsync()).Select(x => x.Name));
        Assert.Equal(["Gas", "Crude", "Blend"], (await DataHelper.GetProductsAsync(false)).Select(x => x.Name));
        // Each price unit name is the currency symbol, "/", and the unit symbol, in insertion
        // order.
        Assert.Equal(["$/MMBtu", "$/Bbl"], (await DataHelper.GetPriceUnits()).Select(x => x.Name));
        // Zones come back sorted by name: East before North.
        Assert.Equal(["East", "North"], (await DataHelper.GetZonesAsync()).Select(x => x.ZoneName));
        var months = DataHelper.GetMonths();
        Assert.Equal((12, "January", "December"), (months.Count, months[0].Name, months[11].Name));
    }

    [Fact]
    public void HybridIndexFormulas_NamesIdsTestsAndDeterminations()
    {
        int ng, cl;
        using (var db = fixture.Db())
        {
            // Both base indexes have type 1. CL is tied to the hybrid product 3; that matters only
            // to its own lookups, not to the formula text.
            var ngIndex = new MarketIndex { Name = "NG", IndexTypeId = 1, ProductId = 1, PriceDetermination = "Platts" };
            var clIndex = new MarketIndex { Name = "CL", IndexTypeId = 1, ProductId = 3, PriceDetermination = "NYMEX" };
            db.MarketIndices.AddRange(ngIndex, clIndex);
            db.SaveChanges();
            (ng, cl) = (ngIndex.Id, clIndex.Id);
            // Saved in a second step, because its definition embeds the ids generated by the first
            // save, written as "[id]" with any "•" suffix kept.
            db.MarketIndices.Add(new MarketIndex { Name = "Spread", IndexTypeId = 2, ProductId = 1, HybridIndexDefinition = $"[{ng}]-[{cl}•CM]" });
            db.SaveChanges();
        }

        using var context = fixture.Db();
        var helper = new HybridIndexHelper(context);
        // Each bracketed index name becomes its id, and text after "•" stays. "[BDT]" is not an
        // index name and is left as is; if NG got id 5 and CL id 6, the result is
        // "[5]*2+[6•CM]/[BDT]".
        string withIds = helper.GetFormulaWithIds("[NG]*2+[CL•CM]/[BDT]");
        Assert.Equal($"[{ng}]*2+[{cl}•CM]/[BDT]", withIds);
        Assert.Equal("[NG]*2+[CL•CM]/[BDT]", helper.GetFormulaWithNames(withIds));
        // Each referenced index's `PriceDetermination` is taken in formula order and joined with
        // "; ".
        Assert.Equal("Platts; NYMEX", helper.GetHybridDetermination(withIds));
        // `Assert.Throws` checks the exact type, so an unknown name must raise `System.Exception`
        // itself.
        Assert.Throws<Exception>(() => helper.GetFormulaWithIds("[XX]"));

        var good = helper.TestFormula("([NG]+[CL•CM])/2*[BD1]/[BDT]");
        Assert.True(good.IsValid, good.Message);
        // A hybrid index may appear inside another formula; the message shows it expanded into its
        // own definition in parentheses, with names.
        var nested = helper.TestFormula("[Spread]+[NG]");
        Assert.True(nested.IsValid, nested.Message);
        Assert.Contains("([NG]-[CL•CM])+[NG]", nested.Message);

        // The message names the unknown token so the user can find it.
        var unknown = helper.TestFormula("[NG]+[XX]");
        Assert.False(unknown.IsValid);
        Assert.Contains("[XX]", unknown.Message);
        // A dangling operator fails evaluation even though every name resolves.
        Assert.False(helper.TestFormula("[NG]+*").IsValid);
    }

    [Fact]
    public void Encryption_DecryptGivesBackTheText()
    {
        // Encrypt and Decrypt without a key use the same default key, so the round trip gives the
        // text back.
        string secret = Encryption.Encrypt("account 12345");
        Assert.NotEqual("account 12345", secret);
        Assert.Equal("account 12345", Encryption.Decrypt(secret));
        // A short explicit key still round-trips, and accented characters survive the trip.
        Assert.Equal("x", Encryption.Decrypt(Encryption.Encrypt("x", "short"), "short"));
        Assert.Equal("café Zürich", Encryption.Decrypt(Encryption.Encrypt("café Zürich")));
        // `ThrowsAny` accepts any `CryptographicException` subtype raised when the key is wrong.
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Encryption.Decrypt(secret, "another key"));
    }

    [Fact]
    public void DateRange_TextAndValue()
    {
        var jan5 = new DateOnly(2024, 1, 5);
        // With equal start and end, the display is one M/d/yyyy date, and the value is yyyy/MM/dd.
        var one = new DateRange(DateStyle.OneDate, jan5, jan5);
        Assert.Equal(("1/5/2024", "2024/01/05"), (one.DisplayText, one.StringValue));
        // A span joins both dates with " to " for display and with "-" for the value.
        var span = new DateRange(DateStyle.OneDate, jan5, new DateOnly(2024, 1, 9));
        Assert.Equal(("1/5/2024 to 1/9/2024", "2024/01/05-2024/01/09"), (span.DisplayText, span.StringValue));
        // Month style ignores the day: January 5 to 31 collapses to one month, and January to
        // March shows both months.
        Assert.Equal("January 2024", new DateRange(DateStyle.MonthRange, jan5, new DateOnly(2024, 1, 31)).DisplayText);
        Assert.Equal("January 2024 to March 2024", new DateRange(DateStyle.MonthRange, jan5, new DateOnly(2024, 3, 31)).DisplayText);
        // An unknown style throws when the text is read, not when the range is built.
        Assert.Throws<Exception>(() => new DateRange(DateStyle.Unknown, jan5, jan5).DisplayText);
    }

    [Fact]
    public void FilterParameterItem_RoundTripKeepsEveryField()
    {
        // Every field gets a distinct value, so a field dropped or swapped in either conversion
        // would break the tuple comparison.
        var param = new ReportFilterParameter { Id = 3, Name = "Book", FilterId = 9, Preview = "Book: A", DataSourceId = 4, Value1 = "1,2", Value2 = "x" };
        var item = FilterParameterItem.ConvertDbParamToParamItem(param);
        var back = FilterParameterItem.ConvertParamItemsToDbParams<ReportFilterParameter>([item]).Single();
        Assert.Equal((3, "Book", 9, "Book: A", 4, "1,2", "x"), (back.Id, back.Name, back.FilterId, back.Preview, back.DataSourceId, back.Value1, back.Value2));
    }
}
