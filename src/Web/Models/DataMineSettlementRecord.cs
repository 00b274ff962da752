using System.Globalization;
using System.Text;

namespace Fast.Web.Models;

/// <summary>
/// One data line of a DataMine settlement file (dataset BASPLS_NYMEX). The file follows the CME
/// settlement CSV layout, whose header is
/// BizDt,Sym,ID,StrkPx,SecTyp,MMY,MatDt,PutCall,Exch,Desc,LastTrdDt,BidPrice,OpeningPrice,
/// SettlePrice,SettleDelta,HighLimit,LowLimit,DHighPrice,DLowPrice,HighBid,LowBid,PrevDayVol,
/// PrevDayOI,FixingPrice,UndlyExch,UndlyID,UndlySecTyp,UndlyMMY,BankBusDay;
/// the fields are read at those positions. MMY "yyyyMM" gives the 1st of the month, a dated
/// "yyyyMMdd" gives that day; dates are yyyy-MM-dd (or yyyyMMdd, MM/dd/yyyy); blank or
/// unreadable values give null. Fields may be quoted (Desc can hold commas).
/// </summary>
public class DataMineSettlementRecord
{
    private const int SymIndex = 1, SecTypIndex = 4, MmyIndex = 5, MatDtIndex = 6, SettlePriceIndex = 13;
    private static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyyMMdd", "MM/dd/yyyy" };

    public string Sym { get; set; }
    public string SecTyp { get; set; }
    public DateOnly? MMY { get; set; }
    public DateOnly? MatDt { get; set; }
    public decimal? SettlePrice { get; set; }

    public DataMineSettlementRecord(string line)
    {
        var fields = Split(line.TrimEnd('\r', '\n'));
        string Field(int i) => i < fields.Count ? fields[i].Trim() : "";

        Sym = Field(SymIndex);
        SecTyp = Field(SecTypIndex);
        string mmy = Field(MmyIndex);
        MMY = mmy.Length == 6 ? ParseDate(mmy + "01") : ParseDate(mmy);
        MatDt = ParseDate(Field(MatDtIndex));
        SettlePrice = decimal.TryParse(Field(SettlePriceIndex), NumberStyles.Float, CultureInfo.InvariantCulture, out var price) ? price : null;
    }

    private static DateOnly? ParseDate(string text) =>
        DateOnly.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    private static List<string> Split(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                field.Append(line[++i]);
            else if (c == '"')
                quoted = !quoted;
            else if (c == ',' && !quoted)
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else
                field.Append(c);
        }
        fields.Add(field.ToString());
        return fields;
    }
}
