using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

/// <summary>
/// A variable-volume deal's volume for one day (or, for Total-type deals, a month's total from
/// its first to its last day). Read through vw_val_deal_volume.
/// </summary>
[Table("deal_volume")]
public class DealVolume
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("deal_id")]
    public int DealId { get; set; }

    [Column("start_date")]
    public DateOnly StartDate { get; set; }

    [Column("end_date")]
    public DateOnly EndDate { get; set; }

    [Column("physical_volume")]
    public double? PhysicalVolume { get; set; }

    [Column("financial_volume")]
    public double? FinancialVolume { get; set; }

    [ForeignKey("DealId")]
    public virtual Deal Deal { get; set; } = null!;
}
