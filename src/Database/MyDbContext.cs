/*
 * Defines the EF Core context for a PostgreSQL database: one DbSet per table, two keyless sets
 * over the valuation views, and a keyless PathValuationResult set that is filled only by raw SQL.
 * OnModelCreating enables citext and maps both views. For PathValuationResult it keeps only the
 * properties named in pathColumns, gives each a snake_case column name and ignores the rest.
 * EnsureSchema is meant for an empty database: it builds the tables from this model, then runs the
 * embedded .sql resources in name order, and it does nothing on a database that already has
 * tables.
 */
using System.Text.RegularExpressions;
using Fast.Logic.Valuation;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

public partial class MyDbContext : DbContext
{
    /// <summary>
    /// All configuration, the provider and connection included, arrives through options; the
    /// context adds none of its own.
    /// </summary>
    public MyDbContext(DbContextOptions<MyDbContext> options) : base(options)
    {
    }

    public virtual DbSet<AppSetting> AppSettings { get; set; }
    public virtual DbSet<AppUser> AppUsers { get; set; }
    public virtual DbSet<Book> Books { get; set; }
    public virtual DbSet<BrokerAccount> BrokerAccounts { get; set; }
    public virtual DbSet<Broker> Brokers { get; set; }
    public virtual DbSet<BusinessRelationship> BusinessRelationships { get; set; }
    public virtual DbSet<ContractCrudePoint> ContractCrudePoints { get; set; }
    public virtual DbSet<ContractCrude> ContractCrudes { get; set; }
    public virtual DbSet<ContractStatus> ContractStatuses { get; set; }
    public virtual DbSet<Contract> Contracts { get; set; }
    public virtual DbSet<Counterparty> Counterparties { get; set; }
    public virtual DbSet<CounterpartyProduct> CounterpartyProducts { get; set; }
    public virtual DbSet<CrudeActual> CrudeActuals { get; set; }
    public virtual DbSet<CrudeNomination> CrudeNominations { get; set; }
    public virtual DbSet<DealConfirmation> DealConfirmations { get; set; }
    public virtual DbSet<DealPurposeType> DealPurposeTypes { get; set; }
    public virtual DbSet<DealStatus> DealStatuses { get; set; }
    public virtual DbSet<Deal> Deals { get; set; }
    public virtual DbSet<DealVolume> DealVolumes { get; set; }
    public virtual DbSet<Favorite> Favorites { get; set; }
    public virtual DbSet<GasActual> GasActuals { get; set; }
    public virtual DbSet<GasNomination> GasNominations { get; set; }
    public virtual DbSet<GasSupply> GasSupplies { get; set; }
    public virtual DbSet<Holiday> Holidays { get; set; }
    public virtual DbSet<InvoiceCrude> InvoiceCrudes { get; set; }
    public virtual DbSet<InvoiceGa> InvoiceGas { get; set; }
    public virtual DbSet<Lease> Leases { get; set; }
    public virtual DbSet<MarketIndexAlias> MarketIndexAliases { get; set; }
    public virtual DbSet<MarketIndex> MarketIndices { get; set; }
    public virtual DbSet<MarketPrice> MarketPrices { get; set; }
    public virtual DbSet<MeterProduct> MeterProducts { get; set; }
    public virtual DbSet<MeterPtrExcluded> MeterPtrExcludeds { get; set; }
    public virtual DbSet<MeterPtr> MeterPtrs { get; set; }
    public virtual DbSet<PaymentInstructionDoc> PaymentInstructionDocs { get; set; }
    /// <summary>
    /// The set name ends in Crude, but its type, PathValuationResult, is shared; the keyless,
    /// table-less setup in OnModelCreating applies to it.
    /// </summary>
    public virtual DbSet<PathValuationResult> PathValuationResultsCrude { get; set; }
    public virtual DbSet<PaymentInstruction> PaymentInstructions { get; set; }
    public virtual DbSet<PhysicalDealType> PhysicalDealTypes { get; set; }
    public virtual DbSet<PipeDiscountDoc> PipeDiscountDocs { get; set; }
    public virtual DbSet<PipeRateDoc> PipeRateDocs { get; set; }
    public virtual DbSet<PipelineContract> PipelineContracts { get; set; }
    public virtual DbSet<PipelineRateDiscountedFromTo> PipelineRateDiscountedFromTos { get; set; }
    public virtual DbSet<PipelineRateDiscounted> PipelineRateDiscounteds { get; set; }
    public virtual DbSet<PipelineTariffDatum> PipelineTariffData { get; set; }
    public virtual DbSet<PipelineTariff> PipelineTariffs { get; set; }
    public virtual DbSet<Pipeline> Pipelines { get; set; }
    public virtual DbSet<Plant> Plants { get; set; }
    public virtual DbSet<Point> Points { get; set; }
    public virtual DbSet<Portfolio> Portfolios { get; set; }
    public virtual DbSet<ProductCategoryType> ProductCategories { get; set; }
    public virtual DbSet<ProductExpiration> ProductExpirations { get; set; }
    public virtual DbSet<Product> Products { get; set; }
    public virtual DbSet<PublishedToInternalIndex> PublishedToInternalIndices { get; set; }
    public virtual DbSet<QualityBankAdjustmentDetail> QualityBankAdjustmentDetails { get; set; }
    public virtual DbSet<QualityBankAdjustment> QualityBankAdjustments { get; set; }
    public virtual DbSet<Region> Regions { get; set; }
    public virtual DbSet<SalesTaxExemptionDoc> SalesTaxExemptionDocs { get; set; }
    public virtual DbSet<SalesTaxExemption> SalesTaxExemptions { get; set; }
    public virtual DbSet<Screen> Screens { get; set; }
    public virtual DbSet<SecurityAction> SecurityActions { get; set; }
    public virtual DbSet<SecurityGroupPermission> SecurityGroupPermissions { get; set; }
    public virtual DbSet<SecurityGroup> SecurityGroups { get; set; }
    public virtual DbSet<SecurityUserGroup> SecurityUserGroups { get; set; }
    public virtual DbSet<Strategy> Strategies { get; set; }
    public virtual DbSet<Territory> Territories { get; set; }
    public virtual DbSet<TransactionType> TransactionTypes { get; set; }
    public virtual DbSet<UnitOfMeasureConversion> UnitOfMeasureConversions { get; set; }
    public virtual DbSet<UnitPriceCombination> UnitPriceCombinations { get; set; }
    public virtual DbSet<UserScreenSort> UserScreenSorts { get; set; }
    public virtual DbSet<Zone> Zones { get; set; }

    /// <summary>
    /// Keyless view sets: EF Core returns their rows untracked and cannot insert, update or delete
    /// through them.
    /// </summary>
    public virtual DbSet<VwValDeal> VwValDeals { get; set; }
    public virtual DbSet<VwValDealVolume> VwValDealVolumes { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Registers the citext extension, so that EnsureCreated creates it before the tables whose
        // columns are typed citext.
        modelBuilder.HasPostgresExtension("citext");
        // ToView maps the entity for reading and keeps EnsureCreated from making a table for it,
        // so the view itself has to come from the SQL files that EnsureSchema runs afterwards.
        modelBuilder.Entity<VwValDeal>().ToView("vw_val_deal");
        modelBuilder.Entity<VwValDealVolume>().ToView("vw_val_deal_volume");
        // Crude path rows, read only through FromSql (Queries.Valuation.Paths): no table, and only
        // the columns the path functions return, in snake case; the rest is worked out in code.
        var path = modelBuilder.Entity<PathValuationResult>().HasNoKey().ToView(null);
        // Walks every public property. Any property not in pathColumns is ignored, so EF Core
        // neither expects it in the function output nor tries to map types such as the
        // ReceiptTransports list.
        foreach (var property in typeof(PathValuationResult).GetProperties())
        {
            // The regex puts an underscore between a lowercase letter or digit and the capital
            // after it, then lowercases the whole name: ReceiptDealId becomes receipt_deal_id and
            // TneMeterId becomes tne_meter_id. A run of capitals would not be split, but none of
            // the listed names has one.
            if (!pathColumns.Contains(property.Name))
                path.Ignore(property.Name);
            else
                path.Property(property.Name).HasColumnName(Regex.Replace(property.Name, "(?<=[a-z0-9])(?=[A-Z])", "_").ToLowerInvariant());
        }
    }

    /// <summary>
    /// Ten shared names, plus nineteen per-side names prefixed first with Receipt and then with
    /// Delivery, for 48 in all: "DealId" yields ReceiptDealId and DeliveryDealId. PortfolioId
    /// exists only on the receipt side, so it is listed alone. A property added to
    /// PathValuationResult stays unmapped until its name is added here, and the SQL functions must
    /// then return the matching snake_case column.
    /// </summary>
    static readonly string[] pathColumns = ["Day", "SupplyNomId", "MarketNomId", "LastTransferDealId", "NonJurisdictional",
        "IsAgency", "IsNetback", "HasTransfers", "TneMeterId", "ReceiptPortfolioId",
        .. new[] { "Receipt", "Delivery" }.SelectMany(side => new[] { "DealId", "Deal", "ProductId", "InternalEntityId", "InternalEntity",
            "CounterpartyId", "Counterparty", "CounterpartyShort", "DealPurpose", "TransferDealId", "PipeId", "Pipe", "PointId", "Point",
            "MeterId", "Meter", "PipeContractId", "PipeContract", "NomVol" }.Select(x => side + x))];

    /// <summary>
    /// Creates the model's tables on a database that has none, then runs the SQL files of the Sql
    /// folder (views, functions and the rows the code needs) in the order of their names.
    /// Returns false when the database already had tables.
    /// </summary>
    public bool EnsureSchema()
    {
        // EnsureCreated returns false and changes nothing when tables already exist, so an
        // existing database never receives newer SQL files through this method.
        if (!Database.EnsureCreated())
            return false;
        var assembly = typeof(MyDbContext).Assembly;
        // Resource names carry the namespace and folder prefix, so Order() sorts on the full
        // names, with the default culture-sensitive string comparer. Numeric prefixes such as 200_
        // set the run order, and a name ending in capital ".SQL" is skipped.
        foreach (var name in assembly.GetManifestResourceNames().Where(x => x.EndsWith(".sql")).Order())
        {
            // The null-forgiving ! rests on the name having come from this assembly's own resource
            // list; disposing the reader also closes the stream.
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
            // ExecuteSqlRaw reads braces as format placeholders, so each { and } is doubled to
            // pass through literally, and the whole file runs as one command. If a file fails, the
            // exception ends the loop: the tables and the earlier files stay, and a later call
            // returns false without running them again.
            Database.ExecuteSqlRaw(reader.ReadToEnd().Replace("{", "{{").Replace("}", "}}"));
        }
        return true;
    }
}
