/*
 * Stores a saved crude actual for one supply and market nomination pair: the volume, price, adder,
 * fee, adjustment and transport rate entered, and who saved it and when. ActualTypeId separates
 * the receipt row from the delivery row for the same pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("crude_actual")]
public class CrudeActual
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// 1 receipt, -1 delivery.
    /// </summary>
    [Column("actual_type_id")]
    public int ActualTypeId { get; set; }

    [Column("supply_nom_id")]
    public int SupplyNomId { get; set; }

    /// <summary>
    /// MarketNomId has no navigation here; only the supply side loads its row, through SupplyNom.
    /// </summary>
    [Column("market_nom_id")]
    public int MarketNomId { get; set; }

    [Column("last_transfer_id")]
    public int? LastTransferId { get; set; }

    [Column("volume")]
    public decimal? Volume { get; set; }

    [Column("price")]
    public decimal? Price { get; set; }

    [Column("adder")]
    public decimal? Adder { get; set; }

    [Column("actual_fee")]
    public decimal? ActualFee { get; set; }

    [Column("adjustment")]
    public decimal? Adjustment { get; set; }

    [Column("transport_rate")]
    public decimal? TransportRate { get; set; }

    [Column("is_linked")]
    public bool IsLinked { get; set; }

    [Column("saved_by")]
    public int SavedBy { get; set; }

    [Column("save_date")]
    public DateOnly SaveDate { get; set; }

    /// <summary>
    /// LastUpdate keeps a time of day, unlike SaveDate, which holds only the date.
    /// </summary>
    [Column("last_update")]
    public DateTime? LastUpdate { get; set; }

    [Column("tne_meter_id")]
    public int? TneMeterId { get; set; }

    [ForeignKey("SupplyNomId")]
    public virtual CrudeSupply SupplyNom { get; set; } = null!;

    [ForeignKey("TneMeterId")]
    public virtual Meter? TneMeter { get; set; }
}
