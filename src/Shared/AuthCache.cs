/*
 * Serves security actions, groups and users from one snapshot loaded from the database in a single
 * pass. Each getter goes through GetSnapshot, which replaces the whole snapshot once it is older
 * than the interval given to the constructor. A semaphore lets only one caller load at a time, and
 * keeping the four collections in one record means a reload swaps them together.
 */
using Fast.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace Fast.Shared;

/// <summary>
/// Cache of the security actions, groups and users that the permission checks read; reloaded
/// when older than the refresh interval.
/// </summary>
public class AuthCache
{
    /// <summary>
    /// The user-to-groups map holds the same group objects as Groups, not separate copies.
    /// </summary>
    private record Snapshot(HashSet<string> ActionNames, List<SecurityGroup> Groups, Dictionary<int, IEnumerable<SecurityGroup>> GroupsByAppUserId, List<AppUser> AppUsers);

    private readonly TimeSpan refreshInterval;
    private readonly SemaphoreSlim refreshSemaphore = new(1, 1);
    private Snapshot? snapshot;
    private DateTime lastRefresh = DateTime.MinValue;

    public AuthCache(TimeSpan refreshInterval)
    {
        this.refreshInterval = refreshInterval;
    }

    /// <summary>
    /// Lower-cased action names, compared without case.
    /// </summary>
    public async Task<HashSet<string>> GetSecurityActionNames() => (await GetSnapshot()).ActionNames;

    /// <summary>
    /// Every app user's groups, with an empty list for a user in no group.
    /// </summary>
    public async Task<Dictionary<int, IEnumerable<SecurityGroup>>> GetSecurityGroupsByAppUserId() => (await GetSnapshot()).GroupsByAppUserId;

    public async Task<IEnumerable<SecurityGroup>> GetSecurityGroups() => (await GetSnapshot()).Groups;

    public async Task<IEnumerable<AppUser>> GetAppUsers() => (await GetSnapshot()).AppUsers;

    private async Task<Snapshot> GetSnapshot()
    {
        if (snapshot == null || DateTime.UtcNow - lastRefresh > refreshInterval)
        {
            await refreshSemaphore.WaitAsync();
            try
            {
                // Checked again under the lock so callers that waited while another caller loaded
                // reuse that fresh snapshot instead of loading again.
                if (snapshot == null || DateTime.UtcNow - lastRefresh > refreshInterval)
                {
                    snapshot = await LoadAsync();
                    // Stamped after the load finishes, so the interval counts from when the data
                    // arrived.
                    lastRefresh = DateTime.UtcNow;
                }
            }
            finally
            {
                refreshSemaphore.Release();
            }
        }
        return snapshot;
    }

    private static async Task<Snapshot> LoadAsync()
    {
        using var db = ProgramShared.CreateContext(useTracking: false);
        // Names are lower-cased here and the set also ignores case, so a lookup matches in any
        // case.
        var actionNames = (await db.SecurityActions.Select(x => x.Name).ToListAsync()).Select(x => x.ToLower());
        var groups = await db.SecurityGroups
            .Include(x => x.SecurityGroupPermissions).ThenInclude(x => x.SecurityAction)
            .Include(x => x.SecurityUserGroups)
            .AsSplitQuery()
            .ToListAsync();
        var appUsers = await db.AppUsers.ToListAsync();
        // Keyed by user, so every loaded user has an entry; a group is listed under a user when
        // any of its SecurityUserGroups rows has that UserId. Each list is materialized so later
        // reads do not re-run the filter.
        var groupsByAppUserId = appUsers.ToDictionary(x => x.Id,
            x => (IEnumerable<SecurityGroup>)groups.Where(g => g.SecurityUserGroups.Any(u => u.UserId == x.Id)).ToList());
        return new Snapshot(new HashSet<string>(actionNames, StringComparer.OrdinalIgnoreCase), groups, groupsByAppUserId, appUsers);
    }
}
