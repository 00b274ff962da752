/*
 * Holds one day of a valued nomination path as one flat set of properties. Only the names in
 * MyDbContext's pathColumns are read from the path SQL functions: the keys, each side's ids and
 * names, and the nomination volumes. Every other property is ignored by EF Core and comes back
 * after a query as 0, false, null or an empty list. The Receipt and Delivery groups mirror each
 * other, except that only the receipt side has a portfolio id, a transport total, a purchase price
 * and a transport override flag.
 */
namespace Fast.Logic.Valuation;

/// <summary>
/// One valued nomination path for one day: the receipt (supply) side, the delivery (market) side,
/// the transport legs between them (Leg1 to Leg5, from ReceiptTransports) and the keys that find
/// saved actuals (SupplyNomId, MarketNomId, LastTransferDealId).
/// </summary>
public class PathValuationResult
{
    /// <summary>
    /// Read from the day column; each row covers this single date.
    /// </summary>
    public DateOnly Day { get; set; }
    /// <summary>
    /// SupplyNomId and MarketNomId are non-nullable ints: a NULL in these function columns makes EF
    /// Core throw while reading the row, unlike the int? ids below.
    /// </summary>
    public int SupplyNomId { get; set; }
    public int MarketNomId { get; set; }
    public int? LastTransferDealId { get; set; }
    public bool NonJurisdictional { get; set; }
    public bool IsAgency { get; set; }
    public bool IsNetback { get; set; }
    public bool HasTransfers { get; set; }
    /// <summary>
    /// TneMeterId comes from the SQL, but TneMeter is not in pathColumns, so the meter name stays
    /// null after a query.
    /// </summary>
    public int? TneMeterId { get; set; }
    public string? TneMeter { get; set; }
    /// <summary>
    /// Ignored by EF Core, so it comes back empty; the Leg columns give a flat form for five
    /// transports.
    /// </summary>
    public List<TransportItem> ReceiptTransports { get; set; } = [];

    /// <summary>
    /// All receipt ids here are read from the SQL except DealContractId, which stays null after a
    /// query.
    /// </summary>
    public int? ReceiptDealId { get; set; }
    public int? ReceiptProductId { get; set; }
    public int? ReceiptInternalEntityId { get; set; }
    public int? ReceiptCounterpartyId { get; set; }
    public int? ReceiptTransferDealId { get; set; }
    public int? ReceiptPipeId { get; set; }
    public int? ReceiptPointId { get; set; }
    public int? ReceiptPipeContractId { get; set; }
    public int? ReceiptDealContractId { get; set; }
    public int? ReceiptPortfolioId { get; set; }
    /// <summary>
    /// Non-nullable and read from receipt_meter_id, so the function must never return NULL for it.
    /// </summary>
    public int ReceiptMeterId { get; set; }
    /// <summary>
    /// The names from Deal through PipeContract are read from the SQL; BaseOrSwing and the two
    /// contract numbers are not in pathColumns and stay null.
    /// </summary>
    public string? ReceiptDeal { get; set; }
    public string? ReceiptInternalEntity { get; set; }
    public string? ReceiptCounterparty { get; set; }
    public string? ReceiptCounterpartyShort { get; set; }
    public string? ReceiptDealPurpose { get; set; }
    public string? ReceiptPipe { get; set; }
    public string? ReceiptPoint { get; set; }
    public string? ReceiptMeter { get; set; }
    public string? ReceiptPipeContract { get; set; }
    public string? ReceiptBaseOrSwing { get; set; }
    public string? ReceiptInternalContractNum { get; set; }
    public string? ReceiptCounterpartyContractNum { get; set; }
    /// <summary>
    /// The only receipt number read from the SQL; Vol and every price and amount below start at 0.
    /// </summary>
    public decimal ReceiptNomVol { get; set; }
    public decimal ReceiptVol { get; set; }
    public decimal ReceiptContractPrice { get; set; }
    public decimal ReceiptPriceAdj { get; set; }
    public decimal ReceiptTransportTotal { get; set; }
    public decimal ReceiptInvoicePrice { get; set; }
    public decimal ReceiptInvoiceAmount { get; set; }
    public decimal ReceiptCrudeBasePrice { get; set; }
    public decimal ReceiptCrudeRollPrice { get; set; }
    public decimal ReceiptCrudeArgusAdj1 { get; set; }
    public decimal ReceiptCrudeArgusAdj2 { get; set; }
    public decimal ReceiptQbRate { get; set; }
    public decimal ReceiptQbAmount { get; set; }
    public decimal ReceiptAdjustment { get; set; }
    public decimal ReceiptActualFee { get; set; }
    public decimal ReceiptPurchasePrice { get; set; }
    /// <summary>
    /// Nullable, unlike the amounts above, so a missing value stays distinct from zero.
    /// </summary>
    public decimal? ReceiptActualVol { get; set; }
    public decimal? ReceiptPlaRate { get; set; }
    public decimal? ReceiptPlaDeduct { get; set; }
    public decimal? ReceiptPlaPercentage { get; set; }

    public int? DeliveryDealId { get; set; }
    public int? DeliveryProductId { get; set; }
    public int? DeliveryInternalEntityId { get; set; }
    public int? DeliveryCounterpartyId { get; set; }
    public int? DeliveryTransferDealId { get; set; }
    public int? DeliveryPipeId { get; set; }
    public int? DeliveryPointId { get; set; }
    public int? DeliveryPipeContractId { get; set; }
    public int? DeliveryDealContractId { get; set; }
    /// <summary>
    /// Non-nullable like ReceiptMeterId, so delivery_meter_id must never be NULL in the function
    /// output.
    /// </summary>
    public int DeliveryMeterId { get; set; }
    public string? DeliveryDeal { get; set; }
    public string? DeliveryInternalEntity { get; set; }
    public string? DeliveryCounterparty { get; set; }
    public string? DeliveryCounterpartyShort { get; set; }
    public string? DeliveryDealPurpose { get; set; }
    public string? DeliveryPipe { get; set; }
    public string? DeliveryPoint { get; set; }
    public string? DeliveryMeter { get; set; }
    public string? DeliveryPipeContract { get; set; }
    public string? DeliveryBaseOrSwing { get; set; }
    public string? DeliveryInternalContractNum { get; set; }
    public string? DeliveryCounterpartyContractNum { get; set; }
    /// <summary>
    /// As on the receipt side, only the nomination volume comes from the SQL; the rest start at 0
    /// or null.
    /// </summary>
    public decimal DeliveryNomVol { get; set; }
    public decimal DeliveryVol { get; set; }
    public decimal DeliveryContractPrice { get; set; }
    public decimal DeliveryPriceAdj { get; set; }
    public decimal DeliveryInvoicePrice { get; set; }
    public decimal DeliveryInvoiceAmount { get; set; }
    public decimal DeliveryCrudeBasePrice { get; set; }
    public decimal DeliveryCrudeRollPrice { get; set; }
    public decimal DeliveryCrudeArgusAdj1 { get; set; }
    public decimal DeliveryCrudeArgusAdj2 { get; set; }
    public decimal DeliveryQbRate { get; set; }
    public decimal DeliveryQbAmount { get; set; }
    public decimal DeliveryAdjustment { get; set; }
    public decimal DeliveryActualFee { get; set; }
    public decimal? DeliveryActualVol { get; set; }
    public decimal? DeliveryPlaRate { get; set; }
    public decimal? DeliveryPlaDeduct { get; set; }
    public decimal? DeliveryPlaPercentage { get; set; }

    /// <summary>
    /// Override flags default to false and none is read from the SQL. The receipt side has five,
    /// one more than the delivery side, for its transport total.
    /// </summary>
    public bool IsReceiptTransportOverridden { get; set; }
    public bool IsReceiptContractPriceOverridden { get; set; }
    public bool IsReceiptPriceAdjOverridden { get; set; }
    public bool IsReceiptAdjustmentOverridden { get; set; }
    public bool IsReceiptActualFeeOverridden { get; set; }
    public bool IsDeliveryContractPriceOverridden { get; set; }
    public bool IsDeliveryPriceAdjOverridden { get; set; }
    public bool IsDeliveryAdjustmentOverridden { get; set; }
    public bool IsDeliveryActualFeeOveridden { get; set; }

    /// <summary>
    /// Five fixed legs with the same eight fields: volume, pipe rate and amount, fuel rate and
    /// amount, and pipe, meter and contract names. None is mapped, so all read 0 or null after a
    /// query.
    /// </summary>
    public decimal Leg1Vol { get; set; }
    public decimal Leg1PipeRate { get; set; }
    public decimal Leg1PipeAmount { get; set; }
    public decimal Leg1FuelRate { get; set; }
    public decimal Leg1FuelAmount { get; set; }
    public string? Leg1Pipe { get; set; }
    public string? Leg1Meter { get; set; }
    public string? Leg1PipeContract { get; set; }
    public decimal Leg2Vol { get; set; }
    public decimal Leg2PipeRate { get; set; }
    public decimal Leg2PipeAmount { get; set; }
    public decimal Leg2FuelRate { get; set; }
    public decimal Leg2FuelAmount { get; set; }
    public string? Leg2Pipe { get; set; }
    public string? Leg2Meter { get; set; }
    public string? Leg2PipeContract { get; set; }
    public decimal Leg3Vol { get; set; }
    public decimal Leg3PipeRate { get; set; }
    public decimal Leg3PipeAmount { get; set; }
    public decimal Leg3FuelRate { get; set; }
    public decimal Leg3FuelAmount { get; set; }
    public string? Leg3Pipe { get; set; }
    public string? Leg3Meter { get; set; }
    public string? Leg3PipeContract { get; set; }
    public decimal Leg4Vol { get; set; }
    public decimal Leg4PipeRate { get; set; }
    public decimal Leg4PipeAmount { get; set; }
    public decimal Leg4FuelRate { get; set; }
    public decimal Leg4FuelAmount { get; set; }
    public string? Leg4Pipe { get; set; }
    public string? Leg4Meter { get; set; }
    public string? Leg4PipeContract { get; set; }
    public decimal Leg5Vol { get; set; }
    public decimal Leg5PipeRate { get; set; }
    public decimal Leg5PipeAmount { get; set; }
    public decimal Leg5FuelRate { get; set; }
    public decimal Leg5FuelAmount { get; set; }
    public string? Leg5Pipe { get; set; }
    public string? Leg5Meter { get; set; }
    public string? Leg5PipeContract { get; set; }
}
