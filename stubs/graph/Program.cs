// stubs/graph: a small stand-in for the part of Microsoft Graph that SharePointFileService calls,
// keeping each site's document library in a local folder (<Root>/<site name>/...). Endpoints: the
// client-credentials token (POST /{tenant}/oauth2/v2.0/token), the site by path, its drives, and
// drive items by path (root:/a/b:) or id: get, children (list, create folder), content download,
// simple upload (up to MaxSimpleUploadSize, 4 MiB), upload sessions, delete and move (PATCH).
// Start: dotnet run --project stubs/graph -- [--urls http://127.0.0.1:5101] [--Root DIR]
//        [--ClientId fast] [--ClientSecret fast-local-secret]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

// The content root is the build output, so the program's appsettings.json in the working directory is not read.
var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
var cfg = builder.Configuration;
var app = builder.Build();

string root = Path.GetFullPath(cfg["Root"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
string clientId = cfg["ClientId"] ?? "fast", clientSecret = cfg["ClientSecret"] ?? "fast-local-secret";
long maxSimpleUpload = long.Parse(cfg["MaxSimpleUploadSize"] ?? "4194304");
var tokens = new ConcurrentDictionary<string, DateTime>();
var sessions = new ConcurrentDictionary<string, (string Drive, string Path, string Temp, long Total)>();

IResult Error(int status, string code, string message) =>
    Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

// The id is the path itself in base64, so moving or renaming an item changes its id; Graph keeps
// an item's id through both.
string ItemId(string path) => path == "" ? "root" : Convert.ToBase64String(Encoding.UTF8.GetBytes(path)).Replace('+', '-').Replace('/', '_');
string? IdPath(string id)
{
    if (id == "root") return "";
    try { return Encoding.UTF8.GetString(Convert.FromBase64String(id.Replace('-', '+').Replace('_', '/'))); }
    catch (FormatException) { return null; }
}
// Names of sites, drives and items stay one folder level: no "..", no separators.
bool BadName(string name) => name is "" or "." or ".." || name.Contains('/') || name.Contains('\\');
string Escape(string path) => string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
string Disk(string drive, string path) => Path.Combine(root, drive, path);

JsonObject Item(HttpContext ctx, string drive, string path)
{
    string disk = Disk(drive, path);
    bool isDir = Directory.Exists(disk);
    FileSystemInfo info = isDir ? new DirectoryInfo(disk) : new FileInfo(disk);
    string parent = path.Contains('/') ? path[..path.LastIndexOf('/')] : "";
    var item = new JsonObject
    {
        ["id"] = ItemId(path),
        ["name"] = path == "" ? "root" : info.Name,
        ["size"] = isDir ? 0 : ((FileInfo)info).Length,
        ["createdDateTime"] = info.CreationTimeUtc.ToString("o"),
        ["lastModifiedDateTime"] = info.LastWriteTimeUtc.ToString("o"),
        ["webUrl"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/sites/{Uri.EscapeDataString(drive)}/Shared%20Documents/{Escape(path)}".TrimEnd('/'),
        ["parentReference"] = new JsonObject
        {
            ["driveId"] = drive,
            ["id"] = ItemId(parent),
            ["path"] = $"/drives/{drive}/root:" + (parent == "" ? "" : "/" + Escape(parent))
        }
    };
    if (isDir)
        item["folder"] = new JsonObject { ["childCount"] = Directory.EnumerateFileSystemEntries(disk).Count() };
    else
        item["file"] = new JsonObject { ["mimeType"] = "application/octet-stream" };
    return item;
}

app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    if (form["grant_type"] != "client_credentials")
        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
    // Any tenant in the path is accepted; Entra ID refuses an unknown tenant.
    if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
        return Results.Json(new { error = "invalid_client", error_description = "Invalid client secret provided." }, statusCode: 401);
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = DateTime.UtcNow.AddHours(1);
    return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = token });
});

// Upload session chunks carry no token: the upload URL itself is the permission.
app.MapPut("/upload/{id}", async (HttpContext ctx, string id) =>
{
    // Sessions never expire here, although an expirationDateTime is given; Graph drops a session
    // once it expires.
    if (!sessions.TryGetValue(id, out var s))
        return Error(404, "itemNotFound", "The upload session was not found.");
    var range = System.Text.RegularExpressions.Regex.Match(ctx.Request.Headers.ContentRange.ToString(), @"^bytes (\d+)-(\d+)/(\d+)$");
    long received = new FileInfo(s.Temp).Length;
    if (s.Total < 0 && range.Success)
        sessions[id] = s = s with { Total = long.Parse(range.Groups[3].Value) };
    if (!range.Success || long.Parse(range.Groups[1].Value) != received || long.Parse(range.Groups[3].Value) != s.Total)
        return Error(416, "invalidRange", $"Expected bytes from {received} of {s.Total}.");
    await using (var temp = new FileStream(s.Temp, FileMode.Append))
        await ctx.Request.Body.CopyToAsync(temp);
    received = new FileInfo(s.Temp).Length;
    if (received < s.Total)
        return Results.Json(new { expirationDateTime = DateTime.UtcNow.AddHours(1).ToString("o"), nextExpectedRanges = new[] { $"{received}-" } }, statusCode: 202);
    sessions.TryRemove(id, out _);
    string disk = Disk(s.Drive, s.Path);
    Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
    File.Move(s.Temp, disk, true);
    return Results.Json(Item(ctx, s.Drive, s.Path), statusCode: 201);
});

app.Map("/v1.0/{**rest}", async (HttpContext ctx) =>
{
    string auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth[7..], out var expires) || expires < DateTime.UtcNow)
        return Error(401, "InvalidAuthenticationToken", "Access token is empty or not valid.");

    string raw = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
    string target = raw.Split('?')[0]["/v1.0/".Length..];
    string method = ctx.Request.Method;

    if (target.StartsWith("sites/"))
    {
        // The site is "host:/sites/name" (its id "host,name"); its one drive is the "Documents" library.
        string site = Uri.UnescapeDataString(target["sites/".Length..]);
        if (site.EndsWith("/drives"))
        {
            string name = site[..^"/drives".Length].Split(',').Last();
            if (BadName(name))
                return Error(400, "invalidRequest", "Invalid site id.");
            Directory.CreateDirectory(Disk(name, ""));
            return Results.Json(new { value = new[] { new { id = name, name = "Documents", driveType = "documentLibrary" } } });
        }
        int at = site.IndexOf(":/sites/");
        if (at < 0)
            return Error(400, "invalidRequest", "Expected a site path host:/sites/name.");
        string siteName = site[(at + ":/sites/".Length)..].Trim('/');
        if (BadName(siteName))
            return Error(400, "invalidRequest", "Invalid site name.");
        return Results.Json(new { id = $"{site[..at]},{siteName}", name = siteName, webUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/sites/{siteName}" });
    }

    var parts = target.Split('/', 3);
    if (parts.Length < 3 || parts[0] != "drives")
        return Error(400, "invalidRequest", "Unsupported request.");
    string drive = Uri.UnescapeDataString(parts[1]), rest = parts[2], action = "";
    string? path;
    if (rest.StartsWith("root:"))
    {
        string p = rest[5..];
        int colon = p.IndexOf(':');
        if (colon >= 0) { action = p[(colon + 1)..].Trim('/'); p = p[..colon]; }
        path = string.Join("/", p.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));
    }
    else if (rest == "root" || rest.StartsWith("root/"))
    {
        path = "";
        action = rest[4..].Trim('/');
    }
    else if (rest.StartsWith("items/"))
    {
        var idParts = rest["items/".Length..].Split('/', 2);
        path = IdPath(Uri.UnescapeDataString(idParts[0]));
        action = idParts.Length > 1 ? idParts[1] : "";
    }
    else
        return Error(400, "invalidRequest", "Unsupported request.");
    if (path == null || BadName(drive) || (path != "" && path.Split('/').Any(BadName)))
        return Error(400, "invalidRequest", "Invalid item path.");
    if (!Directory.Exists(Disk(drive, "")))
        return Error(404, "itemNotFound", "The drive was not found.");

    string disk = Disk(drive, path);
    bool exists = File.Exists(disk) || Directory.Exists(disk);
    string conflict = ctx.Request.Query["@microsoft.graph.conflictBehavior"].FirstOrDefault() ?? "";
    string Child(string name) => path == "" ? name : path + "/" + name;

    switch (method, action)
    {
        case ("GET", ""):
            return exists ? Results.Json(Item(ctx, drive, path)) : Error(404, "itemNotFound", "The resource could not be found.");
        case ("DELETE", ""):
            if (!exists || path == "") return Error(404, "itemNotFound", "The resource could not be found.");
            // Deletion is permanent here; Graph moves a SharePoint item to the recycle bin.
            if (Directory.Exists(disk)) Directory.Delete(disk, true); else File.Delete(disk);
            return Results.StatusCode(204);
        case ("PATCH", ""):
        {
            // Move and/or rename: parentReference.id is the new parent folder, name the new name.
            var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())!;
            if (!exists) return Error(404, "itemNotFound", "The resource could not be found.");
            string? parentId = body["parentReference"]?["id"]?.GetValue<string>();
            string? parent = parentId == null ? (path.Contains('/') ? path[..path.LastIndexOf('/')] : "") : IdPath(parentId);
            if (parent == null || !Directory.Exists(Disk(drive, parent)))
                return Error(404, "itemNotFound", "The parent folder could not be found.");
            string name = body["name"]?.GetValue<string>() ?? Path.GetFileName(disk);
            if (BadName(name))
                return Error(400, "invalidRequest", "Invalid item name.");
            string newPath = parent == "" ? name : parent + "/" + name, newDisk = Disk(drive, newPath);
            if (newPath != path && (File.Exists(newDisk) || Directory.Exists(newDisk)))
            {
                if (conflict != "replace" || Directory.Exists(newDisk))
                    return Error(409, "nameAlreadyExists", "The specified item name already exists.");
                File.Delete(newDisk);
            }
            if (Directory.Exists(disk)) Directory.Move(disk, newDisk); else File.Move(disk, newDisk);
            return Results.Json(Item(ctx, drive, newPath));
        }
        case ("GET", "children"):
            if (!Directory.Exists(disk)) return Error(404, "itemNotFound", "The resource could not be found.");
            // All children come in one response; Graph pages them and adds @odata.nextLink.
            var children = new JsonArray(Directory.EnumerateFileSystemEntries(disk).Order()
                .Select(e => (JsonNode)Item(ctx, drive, Child(Path.GetFileName(e)))).ToArray());
            return Results.Json(new JsonObject { ["value"] = children });
        case ("POST", "children"):
        {
            var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())!;
            string name = body["name"]!.GetValue<string>();
            if (!Directory.Exists(disk)) return Error(404, "itemNotFound", "The parent folder could not be found.");
            if (body["folder"] == null || BadName(name))
                return Error(400, "invalidRequest", "Only folders with a valid name can be created here.");
            string folder = Disk(drive, Child(name));
            if (File.Exists(folder) || (Directory.Exists(folder) && body["@microsoft.graph.conflictBehavior"]?.GetValue<string>() == "fail"))
                return Error(409, "nameAlreadyExists", "The specified item name already exists.");
            bool created = !Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            return Results.Json(Item(ctx, drive, Child(name)), statusCode: created ? 201 : 200);
        }
        case ("GET", "content"):
            return File.Exists(disk) ? Results.File(disk, "application/octet-stream") : Error(404, "itemNotFound", "The resource could not be found.");
        case ("PUT", "content"):
        {
            if (Directory.Exists(disk) || (File.Exists(disk) && conflict == "fail"))
                return Error(409, "nameAlreadyExists", "The specified item name already exists.");
            if (ctx.Request.ContentLength > maxSimpleUpload)
                return Error(413, "requestTooLarge", $"Simple upload is limited to {maxSimpleUpload} bytes; use an upload session.");
            Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
            await using (var file = new FileStream(disk, FileMode.Create))
                await ctx.Request.Body.CopyToAsync(file);
            return Results.Json(Item(ctx, drive, path), statusCode: exists ? 200 : 201);
        }
        case ("POST", "createUploadSession"):
        {
            var body = JsonNode.Parse(ctx.Request.ContentLength > 0 ? await new StreamReader(ctx.Request.Body).ReadToEndAsync() : "{}")!;
            string behavior = body["item"]?["@microsoft.graph.conflictBehavior"]?.GetValue<string>() ?? "replace";
            if (Directory.Exists(disk) || (File.Exists(disk) && behavior == "fail"))
                return Error(409, "nameAlreadyExists", "The specified item name already exists.");
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            string temp = Path.Combine(root, ".sessions", id);
            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
            File.WriteAllBytes(temp, []);
            sessions[id] = (drive, path, temp, -1);
            return Results.Json(new { uploadUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/upload/{id}", expirationDateTime = DateTime.UtcNow.AddHours(1).ToString("o"), nextExpectedRanges = new[] { "0-" } });
        }
        default:
            return Error(400, "invalidRequest", $"{method} {action} is not supported here.");
    }
});

app.Run(cfg["urls"] ?? "http://127.0.0.1:5101");
