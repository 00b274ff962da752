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
