using System.Linq.Expressions;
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

    public static double Nz(double? value) => value ?? 0;

    public static DateOnly ToDateOnly(DateTime value) => DateOnly.FromDateTime(value);

    public static class Date
    {
        public static DateOnly FirstDayOfMonth(DateOnly date) => new(date.Year, date.Month, 1);

        public static DateOnly LastDayOfMonth(DateOnly date) => new(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));

        public static DateOnly LastDayOfMonth(DateTime date) => LastDayOfMonth(DateOnly.FromDateTime(date));

        /// <summary>
        /// Every day from fromDate through toDate.
        /// </summary>
        public static IEnumerable<DateOnly> EachDay(DateOnly fromDate, DateOnly toDate)
        {
            for (var d = fromDate; d <= toDate; d = d.AddDays(1))
                yield return d;
        }

        /// <summary>
        /// The first day of every month from the month of fromDate through the month of toDate.
        /// </summary>
        public static IEnumerable<DateOnly> EachMonth(DateOnly fromDate, DateOnly toDate)
        {
            for (var m = FirstDayOfMonth(fromDate); m <= toDate; m = m.AddMonths(1))
                yield return m;
        }

        /// <summary>
        /// Days from fromDate through toDate that are neither Saturday, Sunday nor in holidays.
        /// </summary>
        public static int GetBusinessDaysCount(DateOnly fromDate, DateOnly toDate, HashSet<DateOnly> holidays)
        {
            return EachDay(fromDate, toDate).Count(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday && !holidays.Contains(d));
        }

        /// <summary>
        /// Rows whose [fromProp, toProp] period overlaps any of the ranges.
        /// </summary>
        public static Expression<Func<T, bool>> GetDateRangeExpression<T>(List<DateRange> ranges, string fromProp, string toProp)
        {
            var x = Expression.Parameter(typeof(T), "x");
            var from = GetProperty(x, fromProp);
            var to = GetProperty(x, toProp);
            Expression body = Expression.Constant(false);
            foreach (var r in ranges)
                body = Expression.OrElse(body, Expression.AndAlso(
                    Expression.LessThanOrEqual(from, DateConstant(r.ToDate, from.Type)),
                    Expression.GreaterThanOrEqual(to, DateConstant(r.FromDate, to.Type))));
            return Expression.Lambda<Func<T, bool>>(body, x);
        }

        /// <summary>
        /// Rows whose prop falls in any of the ranges. With useExclusiveToDate the test is
        /// prop &lt; ToDate + 1 day, which for dates includes the whole ToDate as well.
        /// </summary>
        public static Expression<Func<T, bool>> GetDateRangeExpression<T>(List<DateRange> ranges, string prop, bool useExclusiveToDate = false)
        {
            var x = Expression.Parameter(typeof(T), "x");
            var value = GetProperty(x, prop);
            Expression body = Expression.Constant(false);
            foreach (var r in ranges)
            {
                Expression upper = useExclusiveToDate
                    ? Expression.LessThan(value, DateConstant(r.ToDate.AddDays(1), value.Type))
                    : Expression.LessThanOrEqual(value, DateConstant(r.ToDate, value.Type));
                body = Expression.OrElse(body, Expression.AndAlso(
                    Expression.GreaterThanOrEqual(value, DateConstant(r.FromDate, value.Type)), upper));
            }
            return Expression.Lambda<Func<T, bool>>(body, x);
        }

        private static MemberExpression GetProperty(ParameterExpression x, string name)
        {
            // Interfaces do not list the members of the interfaces they extend, so look there too.
            var property = x.Type.GetProperty(name)
                ?? x.Type.GetInterfaces().Select(i => i.GetProperty(name)).First(p => p != null)!;
            return Expression.Property(x, property);
        }

        private static ConstantExpression DateConstant(DateOnly date, Type type) => Expression.Constant(date, type);
    }
}
