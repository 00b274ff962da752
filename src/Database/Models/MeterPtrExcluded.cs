/*
 * Maps meter_ptr_excluded rows, each pairing a meter_ptr row id with a counterparty id; neither id
 * has a navigation property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("meter_ptr_excluded")]
public class MeterPtrExcluded
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("meter_ptr_id")]
    public int MeterPtrId { get; set; }

    [Column("counterparty_id")]
    public int CounterpartyId { get; set; }
}
