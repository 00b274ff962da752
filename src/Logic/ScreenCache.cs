/*
 * Keeps one process-wide list of screens loaded from the database and gives each caller a per-user
 * copy marked with what that user may open. All state is static, so every instance shares one
 * list, timestamp and refresh interval. A stale cache triggers a reload, only one caller reloads
 * at a time, and the others reuse the old list, except before the first load completes.
 */
using Fast.Database.Models;
using Fast.Models;
using Fast.Shared;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Fast.Logic
{
    public class ScreenCache
    {
        private static List<ScreenItem> Screens = new List<ScreenItem>();
        private static DateTime LastCacheRefresh = DateTime.MinValue;
        private static TimeSpan RefreshInterval { get; set; }
        private static readonly SemaphoreSlim CacheRefreshSemaphore = new SemaphoreSlim(1, 1);


        /// <summary>
        /// Sets the shared interval for all instances; a later construction changes it for every
        /// caller.
        /// </summary>
        public ScreenCache(TimeSpan refreshInterval)
        {
            RefreshInterval = refreshInterval;
        }

        public static async Task<List<ScreenItem>> GetScreens(ClaimsPrincipal user)
        {
            // Only one caller reloads; the others continue with the list that is already loaded.
            if (DateTime.UtcNow - LastCacheRefresh > RefreshInterval)
            {
                await RefreshScreensAsync();
            }
            // Before the first load finishes the list is still empty, so callers poll every 100 ms
            // until the timestamp is set.
            while (LastCacheRefresh == DateTime.MinValue)
            {
                await Task.Delay(100);
            }


            return await GetScreenWithPermissionsUpdated(Screens, user);
        }

        /// <summary>
        /// Works on copies so a per-user permission flag is never written into the shared list.
        /// </summary>
        private static async Task<List<ScreenItem>> GetScreenWithPermissionsUpdated(List<ScreenItem> screens, ClaimsPrincipal user)
        {
            List<ScreenItem> screensWithPermissions = screens.Select(q => new ScreenItem
            {
                Id = q.Id,
                Name = q.Name,
                Description = q.Description,
                Keywords = q.Keywords,
                Path = q.Path,
                IsVisible = q.IsVisible,
                ParentId = q.ParentId,
                SecurityActionId = q.SecurityActionId,
                SecurityAction = q.SecurityAction,
                InverseParent = q.InverseParent,
                Parent = q.Parent,
                UserHasPermission = false
            }).ToList();

            AuthorizationHelper authHelper = new AuthorizationHelper(ProgramShared.IsAuthenticationEnabled);
            foreach (ScreenItem screen in screensWithPermissions)
            {
                // A screen counts as a module when its Description contains "module" in any letter
                // case.
                bool isModule = screen.Description?.Contains("module", StringComparison.OrdinalIgnoreCase) == true;

                // Only child screens that are not modules are checked; top-level non-module
                // screens stay unflagged but are still returned.
                if (screen.ParentId != null && isModule == false)
                {
                    bool isView = screen.SecurityAction?.IsView == true;

                    PermissionType permissionType = isView ? PermissionType.View : PermissionType.Use;

                    // A screen without a security action is checked against a placeholder action
                    // name built from the screen name.
                    string action = screen.SecurityAction?.Name ?? "missing action for " + screen.Name;
                    if (screen.IsVisible && await authHelper.IsAuthorizedAsync(user, action, permissionType))
                    {
                        screen.UserHasPermission = true;
                    }
                }
            }

            List<string> modulesToRemove = new List<string>();

            foreach (ScreenItem screen in screensWithPermissions)
            {
                bool isModule = screen.Description?.Contains("module", StringComparison.OrdinalIgnoreCase) == true;
                if (isModule)
                {
                    screen.UserHasPermission = true;
                    // Runs after the first loop, so it sees the permission flags the child screens
                    // got there. Example: a module with children A (denied) and B (authorized)
                    // stays.
                    bool userHasModuleAccess = screensWithPermissions.Any(x => x.ParentId == screen.Id && x.UserHasPermission);

                    if (userHasModuleAccess == false)
                    {
                        if (screen.Name != null)
                        {
                            modulesToRemove.Add(screen.Name);
                        }
                    }
                }
            }


            // Removal matches by Name, so every screen sharing a name with an emptied module is
            // removed too.
            screensWithPermissions.RemoveAll(x => x.Name != null && modulesToRemove.Contains(x.Name));

            return screensWithPermissions;
        }


        private static async Task RefreshScreensAsync()
        {
            // A zero timeout returns at once, so a caller that finds a reload running does not
            // wait for it.
            bool lockAcquired = await CacheRefreshSemaphore.WaitAsync(0);
            if (lockAcquired)
            {
                try
                {
                    using (MyDbContext context = ProgramShared.CreateContext(useTracking: false))
                    {
                        List<ScreenItem> userScreens = context.Screens
                            .Include(x => x.SecurityAction)
                            .OrderBy(q => q.Name)
                            .Select(q => new ScreenItem
                            {
                                Id = q.Id,
                                Name = q.Name,
                                Description = q.Description,
                                Keywords = q.Keywords,
                                Path = q.Path,
                                IsVisible = q.IsVisible,
                                ParentId = q.ParentId,
                                SecurityActionId = q.SecurityActionId,
                                SecurityAction = q.SecurityAction,
                                InverseParent = q.InverseParent,
                                Parent = q.Parent,
                                UserHasPermission = false
                            })
                            .AsNoTracking()
                            .ToList();

                        // The new list replaces the reference in one assignment, and readers
                        // holding the old list keep using it.
                        Screens = userScreens;
                    }
                }
                finally
                {
                    // The timestamp is set even when the load throws, which ends the waiting loop
                    // in GetScreens and delays the next attempt by a full interval.
                    LastCacheRefresh = DateTime.UtcNow;
                    CacheRefreshSemaphore.Release();
                }
            }
        }
    }
}
