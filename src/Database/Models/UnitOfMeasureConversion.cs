/*
 * Maps the unit_of_measure_conversion table: each row holds a factor for converting from one unit
 * of measure id to another, kept as plain integer ids without navigation properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("unit_of_measure_conversion")]
public class UnitOfMeasureConversion
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("from_unit_of_measure_id")]
    public int FromUnitOfMeasureId { get; set; }

    [Column("to_unit_of_measure_id")]
    public int ToUnitOfMeasureId { get; set; }

    [Column("conversion_factor")]
    public double ConversionFactor { get; set; }
}
