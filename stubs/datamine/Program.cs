// DataMine stand-in: the two CME DataMine endpoints the settlement download calls, served from the
// settlement CSV files of a data folder (setting DataFolder, default ./data) behind Basic
// authentication (settings User and Password, default the client's credentials).
//   GET /api/list_entitlements_files -> { "files": [ { dataset, fileName, period, yyyymmdd, fid } ] }
//   GET /cme/api/v2/download?fid=... -> the file's text
// A file's dataset is "BASPLS_" + the Exch column and its date the BizDt column of its first data
// line; its fid is the file name without ".csv". Listens on http://127.0.0.1:5103 (setting Urls).
using System.Globalization;
using System.Text;

// The content root is the build output, so an appsettings.json in the working folder is not read.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5103");
var app = builder.Build();
var config = app.Configuration;
string dataFolder = Path.GetFullPath(config["DataFolder"] ?? "data");
string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(
    $"{config["User"] ?? "YOUR_DATAMINE_USERNAME"}:{config["Password"] ?? "YOUR_DATAMINE_PASSWORD"}"));

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != expected)
    {
        context.Response.StatusCode = 401;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"DataMine\"";
        return;
    }
    await next();
});

app.MapGet("/api/list_entitlements_files", () => new { files = ListFiles().Select(x => x.Entry) });

app.MapGet("/cme/api/v2/download", (string fid) =>
{
    var file = ListFiles().FirstOrDefault(x => x.Entry.fid == fid);
    return file.Path == null ? Results.NotFound() : Results.Text(File.ReadAllText(file.Path), "text/csv");
});

app.Run();

List<(string Path, FileEntry Entry)> ListFiles()
{
    var files = new List<(string, FileEntry)>();
    if (!Directory.Exists(dataFolder))
        return files;
    foreach (var path in Directory.GetFiles(dataFolder, "*.csv").Order())
    {
        var lines = File.ReadLines(path).Where(x => x.Trim().Length > 0).Take(2).ToList();
        if (lines.Count < 2)
            continue;
        // The columns up to Exch come before Desc, the only one that may hold commas.
        var header = lines[0].Trim().Split(',').Select(x => x.Trim('"')).ToList();
        var row = lines[1].Trim().Split(',').Select(x => x.Trim('"')).ToList();
        string exch = row[header.IndexOf("Exch")].ToUpperInvariant();
        if (!DateOnly.TryParseExact(row[header.IndexOf("BizDt")], new[] { "yyyy-MM-dd", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            continue;
        string fileName = Path.GetFileName(path);
        files.Add((path, new FileEntry("BASPLS_" + exch, fileName, date.ToString("yyyy-MM-dd"), date.ToString("yyyyMMdd"), Path.GetFileNameWithoutExtension(fileName))));
    }
    return files;
}

record FileEntry(string dataset, string fileName, string period, string yyyymmdd, string fid);
