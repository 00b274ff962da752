namespace Fast.Logic.Valuation;

/// <summary>
/// One transport leg of a path: the delivered volume, the pipe rate and amount, and the fuel
/// percent and amount, with the leg's receipt pipe, meter and contract for display.
/// </summary>
public class TransportItem
{
    public decimal NomVol { get; set; }
    public decimal PipeRate { get; set; }
    public decimal PipeAmount { get; set; }
    public decimal FuelRate { get; set; }
    public decimal FuelAmount { get; set; }
    public int ReceiptMeterId { get; set; }
    public string? ReceiptPipe { get; set; }
    public string? ReceiptMeter { get; set; }
    public string? PipeContract { get; set; }
}
