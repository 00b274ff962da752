/*
 * Checks that DataMineSettlementRecord reads fields by column position, including quoted commas,
 * doubled quotes, a trailing carriage return, blanks and a short line.
 */
using Fast.Web.Models;

namespace Fast.Tests;

public class DataMineSettlementRecordTests
{
    [Fact]
    public void ReadsTheSettlementLayoutWithQuotesCarriageReturnAndBlanks()
    {
        // Desc holds a comma inside quotes, so Split must keep it as one field, or SettlePrice
        // would shift off column 13.
        var record = new DataMineSettlementRecord(
            "2024-12-24,NG,NG,,FUT,202502,2025-01-29,,NYMEX,\"Henry Hub, \"\"Feb\"\" 25\",2025-01-29,,,3.514,0.1,,,,,,,,,,,,,,\r");
        // The six-digit MMY 202502 gets "01" appended, giving 2025-02-01.
        Assert.Equal(("NG", "FUT", new DateOnly(2025, 2, 1), new DateOnly(2025, 1, 29), 3.514m),
            (record.Sym, record.SecTyp, record.MMY!.Value, record.MatDt!.Value, record.SettlePrice!.Value));

        // A dated contract keeps its day (so the job skips it); blanks and a cut-off line give nulls.
        var weekly = new DataMineSettlementRecord("2024-12-24,NG,NG,,FUT,20250107,,,NYMEX,Weekly,,,,\r");
        Assert.Equal(new DateOnly(2025, 1, 7), weekly.MMY);
        Assert.Null(weekly.MatDt);
        Assert.Null(weekly.SettlePrice);
        // Only three fields exist, so Field(5) is empty and ParseDate returns null.
        Assert.Null(new DataMineSettlementRecord("2024-12-24,HO,HO").MMY);
    }
}
