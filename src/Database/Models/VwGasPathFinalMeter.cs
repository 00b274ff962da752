/*
 * Keyless read-only pairs of a gas path id and its final meter id; either value may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwGasPathFinalMeter
{
    [Column("path_id")]
    public int? PathId { get; set; }

    [Column("final_meter_id")]
    public int? FinalMeterId { get; set; }
}
