/*
 * Keyless read-only summary of a pipe contract's receipt and delivery coverage, given as zones and
 * meters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwPipeContractOverviewInfo
{
    [Column("pipe_contract_id")]
    public int? PipeContractId { get; set; }

    /// <summary>
    /// The four is_all flags are nullable booleans, so null stays distinct from false and callers
    /// must decide how to treat it. The matching zone and meter lists are citext strings.
    /// </summary>
    [Column("is_all_receipt_zone")]
    public bool? IsAllReceiptZone { get; set; }

    [Column("is_all_receipt_meter")]
    public bool? IsAllReceiptMeter { get; set; }

    [Column("is_all_delivery_zone")]
    public bool? IsAllDeliveryZone { get; set; }

    [Column("is_all_delivery_meter")]
    public bool? IsAllDeliveryMeter { get; set; }

    [Column("receipt_zones", TypeName = "citext")]
    public string? ReceiptZones { get; set; }

    [Column("receipt_meters", TypeName = "citext")]
    public string? ReceiptMeters { get; set; }

    [Column("delivery_zones", TypeName = "citext")]
    public string? DeliveryZones { get; set; }

    [Column("delivery_meters", TypeName = "citext")]
    public string? DeliveryMeters { get; set; }
}
