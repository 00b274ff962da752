/*
 * Maps rows of a deal reporting view onto a keyless EF Core entity, so instances are read through
 * queries and are never tracked or saved. Many view columns have human-readable names with spaces
 * or punctuation, and the Column attributes supply those exact names while giving the properties
 * plain identifiers. Descriptive fields come first, mostly as citext so that PostgreSQL compares
 * them case-insensitively. The numeric ids of the referenced book, counterparty, pipeline, point
 * and other lookups follow at the end. Every value type is nullable, so any column may arrive as
 * null.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Fast.Database.Models;

[Keyless]
public partial class VwRptDeal
{
    /// <summary>
    /// The view names this column with a space, so the explicit name is needed; if this string does
    /// not match the view, every query on the entity fails, not just reads of this property.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Ticket Number", TypeName = "citext")]
    public string TicketNumber { get; set; }

    /// <summary>
    /// This is DateTime rather than DateOnly, unlike the start, end and trade dates, so the month
    /// value arrives with a time-of-day part that comparisons against dates must account for.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Accounting Month")]
    public DateTime? AccountingMonth { get; set; }

    /// <summary>
    /// The column holds a nullable integer rather than text.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Attached LC Language")]
    public int? AttachedLcLanguage { get; set; }

    /// <summary>
    /// There is no Column attribute, so EF Core maps this by the property name. It is a double,
    /// which is binary floating point, so a value such as 0.1 is not held exactly and sums can
    /// drift slightly.
    /// </summary>
    public double? Basis { get; set; }

    /// <summary>
    /// Unit columns carry no citext store type, so EF Core gives them its default string mapping
    /// instead of the case-insensitive one used for most text here.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Unit of Basis Price")]
    public string UnitOfBasisPrice { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Book { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Broker Account", TypeName = "citext")]
    public string BrokerAccount { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Executing Broker", TypeName = "citext")]
    public string ExecutingBroker { get; set; }

    /// <summary>
    /// The slash in the column name works because the PostgreSQL provider quotes identifiers in the
    /// SQL it generates.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Buy/Sell", TypeName = "citext")]
    public string BuySell { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Comments { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Contact { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Contact Phone", TypeName = "citext")]
    public string ContactPhone { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Contact Fax", TypeName = "citext")]
    public string ContactFax { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Counterparty { get; set; }

    /// <summary>
    /// Like the accounting month, this is a DateTime that keeps a time of day; EF Core maps it by
    /// the property name.
    /// </summary>
    public DateTime? Created { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Created By", TypeName = "citext")]
    public string CreatedBy { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Deal Purpose", TypeName = "citext")]
    public string DealPurpose { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Deal Status", TypeName = "citext")]
    public string DealStatus { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Deal Type", TypeName = "citext")]
    public string DealType { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Delivery Mode", TypeName = "citext")]
    public string DeliveryMode { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Commodity { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("End Date")]
    public DateOnly? EndDate { get; set; }

    /// <summary>
    /// This is floating point, like Basis and the premium or discount. Its unit is a separate
    /// string column, so the number alone does not say what it is priced in.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Fixed Price")]
    public double? FixedPrice { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Unit Fixed Price")]
    public string UnitFixedPrice { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Price Type")]
    public string PriceType { get; set; }

    /// <summary>
    /// This text column is separate from the nullable bool column Is Hypothethical below; the two
    /// are mapped independently, and nothing in this class keeps them consistent.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Hypothetical { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Internal Entity", TypeName = "citext")]
    public string InternalEntity { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Internal Entity ShortName", TypeName = "citext")]
    public string InternalEntityShortName { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Internal Memo", TypeName = "citext")]
    public string InternalMemo { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("FM Language", TypeName = "citext")]
    public string FmLanguage { get; set; }

    /// <summary>
    /// The column string must match the view exactly, spelling included; the property name can
    /// change freely because the attribute fixes the column.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Is Hypothethical")]
    public bool? IsHypothethical { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Is Pooled Future Deal")]
    public bool? IsPooledFutureDeal { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Is Variable Volume")]
    public bool? IsVariableVolume { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Master Contract", TypeName = "citext")]
    public string MasterContract { get; set; }

    public int? Contracts { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Title Pipeline", TypeName = "citext")]
    public string TitlePipeline { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Title Point", TypeName = "citext")]
    public string TitlePoint { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Point State", TypeName = "citext")]
    public string PointState { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Source Delivery Pipeline", TypeName = "citext")]
    public string SourceDeliveryPipeline { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Portfolio { get; set; }

    /// <summary>
    /// The unit for this value is held separately, in the Unit Prem Disc Price column.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Premium or Dicount")]
    public double? PremiumOrDicount { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Unit Prem Disc Price")]
    public string UnitPremDiscPrice { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Price Index", TypeName = "citext")]
    public string PriceIndex { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Price Index Unit")]
    public string PriceIndexUnit { get; set; }

    /// <summary>
    /// A second index and its unit sit beside the first, each nullable, so a deal row may have one,
    /// two or no index names.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Price Index 2", TypeName = "citext")]
    public string PriceIndex2 { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Price Index Unit 2")]
    public string PriceIndexUnit2 { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Physical Link", TypeName = "citext")]
    public string PhysicalLink { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Product { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Region { get; set; }

    /// <summary>
    /// The ampersand and spaces in these names rely on the explicit mapping; the values themselves
    /// are citext strings, not numbers.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("T & E MMBTU", TypeName = "citext")]
    public string TEMmbtu { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("T & E Fuel", TypeName = "citext")]
    public string TEFuel { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Settle By", TypeName = "citext")]
    public string SettleBy { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Start Date")]
    public DateOnly? StartDate { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Trader { get; set; }

    /// <summary>
    /// Start, end and trade dates are DateOnly, so they compare by calendar day alone.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Trade Date")]
    public DateOnly? TradeDate { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Transaction Type", TypeName = "citext")]
    public string TransactionType { get; set; }

    /// <summary>
    /// This is a double, so volume totals are subject to the same floating-point rounding as the
    /// prices; the unit is carried as text in Volume Unit.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Contractual Volume")]
    public double? ContractualVolume { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Volume Unit", TypeName = "citext")]
    public string VolumeUnit { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Update Notes", TypeName = "citext")]
    public string UpdateNotes { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Volume Type", TypeName = "citext")]
    public string VolumeType { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("WASP Number", TypeName = "citext")]
    public string WaspNumber { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Strategy { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Pipe Short", TypeName = "citext")]
    public string PipeShort { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Counterparty Nickname", TypeName = "citext")]
    public string CounterpartyNickname { get; set; }

    /// <summary>
    /// From here on, each property is a nullable integer id whose column name ends in ID; each one
    /// is mapped explicitly because quoted PostgreSQL identifiers are case-sensitive and differ
    /// from the property spelling.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("BookID")]
    public int? BookId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("BuyButtonID")]
    public int? BuyButtonId { get; set; }

    /// <summary>
    /// The column is CounterPartyID with a capital P, unlike the CounterpartyId property in the
    /// counterparty view; the attribute keeps the mapping independent of the property spelling.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("CounterPartyID")]
    public int? CounterPartyId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("DealPurposeID")]
    public int? DealPurposeId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("InternalEntityID")]
    public int? InternalEntityId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("PipelineID")]
    public int? PipelineId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("PipelineSourceDeliveryID")]
    public int? PipelineSourceDeliveryId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("PointID")]
    public int? PointId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("PortfolioID")]
    public int? PortfolioId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("RegionID")]
    public int? RegionId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("StrategyID")]
    public int? StrategyId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("TraderID")]
    public int? TraderId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("TransactionTypeID")]
    public int? TransactionTypeId { get; set; }
}
