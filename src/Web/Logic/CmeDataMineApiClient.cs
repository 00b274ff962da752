using Fast.Shared.Logic.FileService;
using Fast.Web.Models;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text;

namespace Fast.Web.Logic;

/// <summary>
/// Thin client for the DataMine list and download endpoints, using Basic authentication.
/// </summary>
public class CmeDataMineApiClient
{
    // The start sets these from the settings DataMine:ListUrl and DataMine:DownloadUrl.
    public static string BaseListUrl { get; set; } = "https://datamine.new.cmegroup.com/api/list_entitlements_files";
    public static string BaseDownloadUrl { get; set; } = "https://datamine.new.cmegroup.com/cme/api/v2/download";
    private const string Username = "YOUR_DATAMINE_USERNAME";
    private const string Password = "YOUR_DATAMINE_PASSWORD";

    public readonly IWebHostEnvironment env;
    private readonly FileService fileService;

    private AuthenticationHeaderValue AuthenticationHeader { get; set; }

    public CmeDataMineApiClient(IWebHostEnvironment env, FileService fileService)
    {
        this.env = env;
        this.fileService = fileService;

        // Create an AuthenticationHeaderValue with Basic Authentication
        string credentials = $"{Username}:{Password}";
        // Basic authentication sends base64 of "user:password". ASCII encoding turns any non-ASCII
        // character into '?'.
        string credentialsBase64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials));
        AuthenticationHeader = new AuthenticationHeaderValue("Basic", credentialsBase64);
    }

    public async Task<DataMineListResponse> GetListResponseAsync()
    {
        // A new HttpClient is created and disposed on every call, and the shared Authorization
        // header is set on each one.
        using (var client = new HttpClient())
        {
            // Set the username and password for Basic Authentication
            client.DefaultRequestHeaders.Authorization = AuthenticationHeader;

            var response = await client.GetAsync(BaseListUrl);

            // Ensure the request was successful
            response.EnsureSuccessStatusCode();

            string jsonResponse = await response.Content.ReadAsStringAsync();

            // Deserialize the JSON response into a DataMineListResponse object
            return JsonConvert.DeserializeObject<DataMineListResponse>(jsonResponse)
                   ?? throw new Exception("Deserialization failed");
        }
    }

    /// <summary>
    /// Use this method to read the settlement data from DataMine and return it as a list of your models
    /// </summary>
    /// <param name="fid"> The file ID you are using</param>
    /// <returns>The list of file data</returns>
    public async Task<List<DataMineSettlementRecord>> GetSettlementDataAsync(string fid)
    {
        using (var client = new HttpClient())
        {
            // Set the username and password for Basic Authentication
            client.DefaultRequestHeaders.Authorization = AuthenticationHeader;

            // Make the GET request to download the file
            string url = $"{BaseDownloadUrl}?fid={fid}";
            var response = await client.GetAsync(url);

            // Ensure the request was successful
            response.EnsureSuccessStatusCode();

            // Read the file content as a string
            string content = await response.Content.ReadAsStringAsync();

            // The raw content is saved under CmePrices as "{fid}.csv" before parsing. These names
            // do not start with a date, so the reprocess step would not pick them up as they are.
            await fileService.WriteAllBytesAsync("CmePrices", $"{fid}.csv", Encoding.UTF8.GetBytes(content));

            return GetRecordsFromFileText(content);
        }
    }

    /// <summary>
    /// Parses CSV text line by line. The first line is taken as the header and skipped.
    /// </summary>
    internal static List<DataMineSettlementRecord> GetRecordsFromFileText(string textContent)
    {
        List<DataMineSettlementRecord> records = new List<DataMineSettlementRecord>();

        // Splitting on '\n' leaves a '\r' at the end of lines from CRLF files, and each line is
        // passed on as it is to DataMineSettlementRecord.
        string[] lines = textContent.Split('\n');
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Lines shorter than 5 characters are treated as junk and dropped, along with blank
            // ones.
            if (line.Length < 5)
            {
                continue;
            }

            var record = new DataMineSettlementRecord(line);

            records.Add(record);
        }

        return records;
    }
}
