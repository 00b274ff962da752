using System.Security.Claims;
using Fast.Database.Models;
using Fast.Shared;
using Microsoft.EntityFrameworkCore;

namespace Fast.Logic;

public class Util
{
    /// <summary>
    /// The app-user id in the caller's NameIdentifier claim; 0 when the caller has none.
    /// </summary>
    public static int GetAppUserId(ClaimsPrincipal? user)
    {
        var value = user?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        return int.TryParse(value, out int id) ? id : 0;
    }

    public static async Task<AppUser> GetAppUserAsync(ClaimsPrincipal user)
    {
        var appUserId = GetAppUserId(user);
        using var db = ProgramShared.CreateContext(useTracking: false);
        return await db.AppUsers.FirstOrDefaultAsync(x => x.Id == appUserId) ?? new AppUser();
    }

    public static class String
    {
        /// <summary>
        /// "4,9" gives [4, 9]; null or empty gives an empty list.
        /// </summary>
        public static List<int> ConvertCommaSeparatedIdsToList(string? ids)
        {
            if (string.IsNullOrWhiteSpace(ids))
                return [];
            return ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToList();
        }

        /// <summary>
        /// "[abc]" gives "abc": the brackets around a formula's variable are taken off.
        /// </summary>
        public static string StripBrackets(string text)
        {
            return text.TrimStart('[').TrimEnd(']');
        }

        /// <summary>
        /// The column header for a property: its name split into words ("TradingDate" gives
        /// "Trading Date", "TicketNum" gives "Ticket Num"); underscores become spaces.
        /// </summary>
        public static string GetColDisplayName(System.Reflection.PropertyInfo prop)
        {
            var name = prop.Name.Replace('_', ' ');
            name = System.Text.RegularExpressions.Regex.Replace(name, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
            return System.Text.RegularExpressions.Regex.Replace(name, @"\s+", " ").Trim();
        }

        /// <summary>
        /// A new GUID as 32 hex digits with hyphens ("D" form), usable as a file name.
        /// </summary>
        public static string GetNewGuid()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The message of the exception and of each inner exception, one per line.
        /// </summary>
        public static string GetExceptionMessage(Exception ex)
        {
            var messages = new List<string>();
            for (Exception? e = ex; e != null; e = e.InnerException)
                messages.Add(e.Message);
            return string.Join(Environment.NewLine, messages);
        }
    }
}
