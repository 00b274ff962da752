namespace Fast.Web.Models;

/// <summary>
/// One entry of the DataMine file list. Period sorts newest last as text (yyyy-MM-dd); Yyyymmdd
/// is the business date of the file; Fid is the id the download takes.
/// </summary>
public class DataMineFileDetail
{
    public string Dataset { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Period { get; set; } = "";
    public string Yyyymmdd { get; set; } = "";
    public string Fid { get; set; } = "";
}
