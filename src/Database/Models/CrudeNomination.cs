using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

/// <summary>
/// One nominated crude leg for one day, from a supply nomination (crude_supply) to a market
/// nomination. A leg that starts or ends at a transfer deal names it in ReceiptTransferDealId or
/// DeliveryTransferDealId (the transfer is also the leg's receipt or delivery deal, so legs chain
/// by ticket number). The path functions of the Sql folder read it.
/// </summary>
[Table("crude_nomination")]
public class CrudeNomination
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("day")]
    public DateOnly Day { get; set; }

    [Column("supply_nom_id")]
    public int SupplyNomId { get; set; }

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

    [Column("non_jurisdictional")]
    public bool NonJurisdictional { get; set; }

    [Column("is_agency")]
    public bool IsAgency { get; set; }

    /// <summary>
    /// The receipt side is priced from the delivery side (PathValuaterCrude).
    /// </summary>
    [Column("is_netback")]
    public bool IsNetback { get; set; }
}
