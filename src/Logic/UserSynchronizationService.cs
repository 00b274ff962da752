/*
 * Maps an authenticated Entra ID principal to an application user by email. GetEntraEmails gathers
 * trimmed, '@'-containing values from four claims into a case-insensitive set.
 * FindAppUserByEntraEmailsAsync upper-cases those values and looks up the first AppUsers row whose
 * NormalizedEmail matches. GetAppUserIdByEntraEmailAsync wraps that lookup with logging and
 * returns the matched user's Id, or null.
 */
using Fast.Database.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using Fast.Shared;

namespace Fast.Logic;

public class UserSynchronizationService
{
    private readonly MyDbContext _dbContext; 
    private readonly ILogger<UserSynchronizationService> _logger;

    public UserSynchronizationService(MyDbContext dbContext, ILogger<UserSynchronizationService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }


    // It just looks up the application's internal user ID based on the email from Entra ID.
    public async Task<int?> GetAppUserIdByEntraEmailAsync(ClaimsPrincipal principal)
    {
        if (principal == null)
        {
            _logger.LogError("GetAppUserIdByEntraEmailAsync: ClaimsPrincipal is null.");
            return null;
        }

        // These emails feed only the logs and the empty check; the lookup below reads the claims
        // again from the principal.
        var entraEmails = GetEntraEmails(principal);
        var entraObjectId = principal.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier")?.Value;

        // A missing object ID is only logged; the lookup still goes ahead by email.
        if (string.IsNullOrEmpty(entraObjectId))
        {
            _logger.LogWarning("Entra ID Object ID claim not found for authenticated user {Emails}.", string.Join(",", entraEmails));
        }


        if (!entraEmails.Any())
        {
            _logger.LogWarning("GetAppUserIdByEntraEmailAsync: Entra ID user ({EntraObjectId}) does not have an email claim. Cannot find matching user.", entraObjectId);
            return null;
        }


        var user = await FindAppUserByEntraEmailsAsync(principal);

        if (user != null)
        {
            _logger.LogInformation("Entra ID user '{EntraEmails}' (EntraObjectId: {EntraObjectId}) matched to existing app_user ID: {AppUserId}.", string.Join(",", entraEmails), entraObjectId, user.Id);
            return user.Id;
        }
        else
        {
            _logger.LogWarning("Entra ID user '{EntraEmails}' (EntraObjectId: {EntraObjectId}) authenticated but no matching app_user found by email in database. Access denied to application features.", string.Join(",", entraEmails), entraObjectId);
            // Return null, signaling that the EntraId-authenticated user doesn't have a corresponding app_user entry.
            return null;
        }
    }

    public static async Task<AppUser?> FindAppUserByEntraEmailsAsync(ClaimsPrincipal principal)
    {
        if (principal == null)
        {
            return null;
        }

        var entraEmails = GetEntraEmails(principal);
        var normalizedEmails = entraEmails
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => e.ToUpperInvariant())
            .Distinct()
            .ToList();

        if (!normalizedEmails.Any())
        {
            return null;
        }

        // The method is static, so it opens its own context, which is disposed when the method
        // returns.
        using var db = ProgramShared.CreateContext(false);
        // If several rows match, no ordering is applied, so which one is returned depends on the
        // database.
        return await db.AppUsers
            .AsNoTracking()
            .FirstOrDefaultAsync(u => normalizedEmails.Contains(u.NormalizedEmail ?? string.Empty));
    }

    public static IEnumerable<string> GetEntraEmails(ClaimsPrincipal principal)
    {
        if (principal == null)
        {
            return Enumerable.Empty<string>();
        }

        // If two claims give an address differing only in case, the casing added first is kept.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Add(principal.FindFirst(ClaimTypes.Email)?.Value);
        Add(principal.FindFirst("preferred_username")?.Value);
        Add(principal.FindFirst(ClaimTypes.Upn)?.Value);
        Add(principal.FindFirst("email")?.Value);

        return set;

        void Add(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var normalized = value.Trim();
            // Values without '@', such as a non-address preferred_username, are dropped.
            if (normalized.Contains('@'))
            {
                set.Add(normalized);
            }
        }
    }
}
