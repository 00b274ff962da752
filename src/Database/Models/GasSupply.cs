/*
 * Maps a gas supply nomination for one date, naming its deal or transfer deal, meter and pipeline
 * contract by plain ids with no navigations; GasActual reaches it through SupplyNom. Ptr is a
 * double, unlike the decimal volumes on nominations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("gas_supply")]
public class GasSupply
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("date")]
    public DateOnly Date { get; set; }

    [Column("deal_id")]
    public int? DealId { get; set; }

    [Column("transfer_deal_id")]
    public int? TransferDealId { get; set; }

    [Column("meter_id")]
    public int? MeterId { get; set; }

    [Column("pipeline_contract_id")]
    public int? PipelineContractId { get; set; }

    [Column("ptr")]
    public double? Ptr { get; set; }
}
