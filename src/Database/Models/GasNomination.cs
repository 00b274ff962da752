using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

/// <summary>
/// One nominated leg for one day, from a supply nomination to a market nomination. A leg that
/// starts or ends at a transfer deal names it in ReceiptTransferDealId or DeliveryTransferDealId
/// (the transfer is also the leg's receipt or delivery deal, so legs chain by ticket number).
/// </summary>
[Table("gas_nomination")]
public class GasNomination
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("day")]
    public DateOnly Day { get; set; }

    /// <summary>
    /// The supply nomination (gas_supply) the receipt side comes from; with MarketNomId the key of
    /// the saved actuals.
    /// </summary>
    [Column("supply_nom_id")]
    public int SupplyNomId { get; set; }

    /// <summary>
    /// The market nomination the delivery side goes to.
    /// </summary>
    [Column("market_nom_id")]
    public int MarketNomId { get; set; }

    [Column("receipt_deal_id")]
    public int? ReceiptDealId { get; set; }

    [Column("receipt_transfer_deal_id")]
    public int? ReceiptTransferDealId { get; set; }

    [Column("receipt_pipe_id")]
    public int? ReceiptPipeId { get; set; }

    [Column("receipt_point_id")]
    public int? ReceiptPointId { get; set; }

    [Column("receipt_meter_id")]
    public int ReceiptMeterId { get; set; }

    [Column("receipt_pipe_contract_id")]
    public int? ReceiptPipeContractId { get; set; }

    [Column("receipt_nom_vol")]
    public decimal? ReceiptNomVol { get; set; }

    [Column("delivery_deal_id")]
    public int? DeliveryDealId { get; set; }

    [Column("delivery_transfer_deal_id")]
    public int? DeliveryTransferDealId { get; set; }

    [Column("delivery_pipe_id")]
    public int? DeliveryPipeId { get; set; }

    [Column("delivery_point_id")]
    public int? DeliveryPointId { get; set; }

    [Column("delivery_meter_id")]
    public int DeliveryMeterId { get; set; }

    [Column("delivery_nom_vol")]
    public decimal? DeliveryNomVol { get; set; }

    [ForeignKey("ReceiptDealId")]
    public virtual Deal? ReceiptDeal { get; set; }

    [ForeignKey("ReceiptPipeId")]
    public virtual Pipeline? ReceiptPipe { get; set; }

    [ForeignKey("ReceiptPointId")]
    public virtual Point? ReceiptPoint { get; set; }

    [ForeignKey("ReceiptMeterId")]
    public virtual Meter? ReceiptMeter { get; set; }

    [ForeignKey("ReceiptPipeContractId")]
    public virtual PipelineContract? ReceiptPipeContract { get; set; }

    [ForeignKey("DeliveryDealId")]
    public virtual Deal? DeliveryDeal { get; set; }

    [ForeignKey("DeliveryPipeId")]
    public virtual Pipeline? DeliveryPipe { get; set; }

    [ForeignKey("DeliveryPointId")]
    public virtual Point? DeliveryPoint { get; set; }

    [ForeignKey("DeliveryMeterId")]
    public virtual Meter? DeliveryMeter { get; set; }
}
