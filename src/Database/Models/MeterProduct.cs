/*
 * Maps meter_product rows, each tying a meter to a product from an effective date, with an
 * optional number, source zone and comma-separated plant ids. It links to its Meter and optional
 * Zone and owns a collection of source points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("meter_product")]
public class MeterProduct
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("meter_id")]
    public int MeterId { get; set; }

    [Column("product_id")]
    public int ProductId { get; set; }

    [Column("effective_date")]
    public DateOnly EffectiveDate { get; set; }

    [Column("number", TypeName = "citext")]
    public string? Number { get; set; }

    [Column("source_zone_id")]
    public int? SourceZoneId { get; set; }

    /// <summary>
    /// Comma-separated plant ids.
    /// </summary>
    [Column("plant_ids")]
    public string? PlantIds { get; set; }

    /// <summary>
    /// Required navigation; null! only silences the nullable warning until EF Core loads the meter
    /// or the caller sets it.
    /// </summary>
    [ForeignKey("MeterId")]
    public virtual Meter Meter { get; set; } = null!;

    [ForeignKey("SourceZoneId")]
    public virtual Zone? SourceZone { get; set; }

    /// <summary>
    /// Inverse end of MeterProductSourcePoint.MeterProduct; it starts as an empty list, so a new
    /// instance never has a null collection.
    /// </summary>
    [InverseProperty("MeterProduct")]
    public virtual ICollection<MeterProductSourcePoint> MeterProductSourcePoints { get; set; } = new List<MeterProductSourcePoint>();
}
