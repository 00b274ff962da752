namespace Fast.Web.Models;

/// <summary>
/// The DataMine file list: the JSON body of list_entitlements_files, { "files": [ ... ] }.
/// </summary>
public class DataMineListResponse
{
    public List<DataMineFileDetail> Files { get; set; } = new();
}
