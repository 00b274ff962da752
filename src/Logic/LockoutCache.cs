/*
 * Answers lockout checks from a static map of user ids to lockout flags, reloaded from the
 * database once older than the refresh interval; each constructor call resets the interval for
 * every instance.
 */
using Fast.Database.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Fast.Logic
{
    public class LockoutCache
    {
        private static Dictionary<int, bool> UserLockoutCache = [];
        private static DateTime LastCacheRefresh = DateTime.MinValue;
        private static TimeSpan RefreshInterval { get; set; }

        private static readonly SemaphoreSlim CacheRefreshSemaphore = new SemaphoreSlim(1, 1);

        public LockoutCache(TimeSpan refreshInterval)
        {
            RefreshInterval = refreshInterval;
        }

        /// <summary>
        /// Before the first reload ends, callers poll every 100 ms. Ids missing from the map count
        /// as locked out.
        /// </summary>
        public async Task<bool> IsUserLockedOut(int userId)
        {
            if (DateTime.UtcNow - LastCacheRefresh > RefreshInterval)
            {
                await RefreshLockoutCacheAsync();
            }

            while (LastCacheRefresh == DateTime.MinValue)
            {
                await Task.Delay(100);
            }

            bool r = true;

            r = UserLockoutCache.GetValueOrDefault(userId, true);

            return r;
        }

        private static async Task RefreshLockoutCacheAsync()
        {
            // WaitAsync(0) returns false at once while a reload runs, so other callers skip it and
            // read the current map.
            if (await CacheRefreshSemaphore.WaitAsync(0))
            {
                try
                {
                    using (MyDbContext context = Shared.ProgramShared.CreateContext(useTracking: false))
                    {
                        var lockDates = await context.AppUsers
                            .Select(x => new { x.Id, x.LockoutEnd })
                            .ToListAsync();

                        // A user counts as locked only while the lockout end, in UTC, is later
                        // than now.
                        UserLockoutCache = lockDates.ToDictionary(
                            x => x.Id,
                            x => x.LockoutEnd.HasValue && x.LockoutEnd.Value.ToUniversalTime() > DateTimeOffset.UtcNow
                        );
                    }
                }
                finally
                {
                    // Set even when the query throws, so a failed reload waits a full interval
                    // before the next try.
                    LastCacheRefresh = DateTime.UtcNow;
                    CacheRefreshSemaphore.Release();
                }
            }
        }
    }
}
