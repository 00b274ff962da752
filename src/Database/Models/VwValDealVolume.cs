using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

/// <summary>
/// Read-only view vw_val_deal_volume: the variable volumes of deals, one row per deal and
/// DateKey (the first of the month for Total-type volumes, otherwise the day), with the deal's
/// filter columns.
/// </summary>
[Keyless]
public class VwValDealVolume : ValItemRow
{
    [Column("deal_id")]
    public int? DealId { get; set; }

    [Column("date_key")]
    public DateOnly? DateKey { get; set; }

    [Column("physical_volume")]
    public double? PhysicalVolume { get; set; }

    [Column("financial_volume")]
    public double? FinancialVolume { get; set; }
}
