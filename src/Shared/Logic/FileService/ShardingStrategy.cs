/*
 * Picks the shard folder for a file name. Names that parse as a GUID go under their first two
 * characters, names carrying one of the regex's prefixed numbers go under a thousand-wide number
 * range, and any other name stays unsharded. NoShardingStrategy always answers with no shard.
 */
using System.Text.RegularExpressions;

namespace Fast.Shared.Logic.FileService;

public partial class DefaultShardingStrategy : IShardingStrategy
{
    private const int RangeSize = 1000;
    
    /// <summary>
    /// RightToLeft makes the last match in the name win, and matching is case-sensitive.
    /// </summary>
    [GeneratedRegex(@"\s*-\s*(?:GAS|OPT|BSW|FFS|STR|SSW|CTR|BRH|TFR|CRO|FUT)(\d+)", RegexOptions.RightToLeft)]
    private static partial Regex TicketNumberRegex();
    
    public string GetShardFolderName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return string.Empty;

        if (IsGuidFileName(fileName))
        {
            // Taken from the full name and lowercased, so "3F2A….pdf" goes to "3f".
            return fileName.Substring(0, 2).ToLowerInvariant();
        }

        var match = TicketNumberRegex().Match(fileName);
        if (match.Success && int.TryParse(match.Groups[1].Value, out int ticketNumber))
        {
            // Integer division floors to the range start: 12345 gives 12000, so the folder is
            // "12000-12999", and 0 to 999 give "0-999". Numbers too large for int fail to parse
            // and leave the name unsharded.
            int rangeStart = (ticketNumber / RangeSize) * RangeSize;
            return $"{rangeStart}-{rangeStart + RangeSize - 1}";
        }

        return string.Empty;
    }

    public bool IsGuidFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        // The extension is dropped first, so "<guid>.pdf" counts as a GUID name.
        string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        return Guid.TryParse(nameWithoutExtension, out _);
    }
    
    public string GetShardedPath(string basePath, string fileName)
    {
        string shardFolder = GetShardFolderName(fileName);
        if (string.IsNullOrEmpty(shardFolder))
            return Path.Combine(basePath, fileName);
            
        return Path.Combine(basePath, shardFolder, fileName);
    }
}

public class NoShardingStrategy : IShardingStrategy
{
    public string GetShardFolderName(string fileName)
    {
        return string.Empty;
    }

    public bool IsGuidFileName(string fileName)
    {
        return false;
    }
    
    public string GetShardedPath(string basePath, string fileName)
    {
        return Path.Combine(basePath, fileName);
    }
}
