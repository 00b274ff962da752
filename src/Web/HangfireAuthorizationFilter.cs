using Hangfire.Annotations;
using Hangfire.Dashboard;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using static Fast.Logic.UserSynchronizationService;

namespace Fast.Web
{
	/// <summary>
	/// Admits a user to the Hangfire dashboard if either the cookie scheme or the bearer scheme
	/// authenticates them. Any other request is refused.
	/// </summary>
	public class HangfireAuthorizationFilter : IDashboardAsyncAuthorizationFilter
	{
		private readonly IAuthenticationService _authenticationService;
		private readonly IHttpContextAccessor _httpContextAccessor;

		/// <summary>
		/// Static, so its contents last for the life of the process. Each user and scheme is logged
		/// once, not on every dashboard request.
		/// </summary>
		private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> LoggedValidatedPrincipals = new();

		public HangfireAuthorizationFilter(IAuthenticationService authenticationService, IHttpContextAccessor httpContextAccessor)
		{
			_authenticationService = authenticationService;
			_httpContextAccessor = httpContextAccessor;
		}

		public async Task<bool> AuthorizeAsync([NotNull] DashboardContext context)
		{
			// Hangfire passes its own context, so the request is read through the accessor
			// instead.
			HttpContext httpContext = _httpContextAccessor.HttpContext;

			if (httpContext == null)
			{
				Console.WriteLine("Hangfire: HttpContext is null via IHttpContextAccessor.  This should not happen in a valid request context.");
				return false; // Deny access
			}

			// Attempt to authenticate with the cookie scheme
			var cookieAuthenticateResult = await _authenticationService.AuthenticateAsync(httpContext, "Cookies"); // Pass httpContext
			var cookieAppUser = await FindAppUserByEntraEmailsAsync(cookieAuthenticateResult.Principal);

			if (cookieAuthenticateResult?.Succeeded == true)
			{
				string cookieUserEmail = cookieAppUser?.Email ?? string.Empty;
				// A blank email is keyed as "__unknown", so all such users share one log entry.
				string principalCacheKey = "hangfire_cookie:" + (string.IsNullOrWhiteSpace(cookieUserEmail) ? "__unknown" : cookieUserEmail);

				// TryAdd returns true only the first time a key is seen, which limits logging to
				// once per key.
				if (LoggedValidatedPrincipals.TryAdd(principalCacheKey, 0))
				{
					Console.WriteLine($"Hangfire: Cookie validated for user: {cookieUserEmail}");
				}
				// A cookie login is enough; the bearer scheme is not tried.
				return true;
			}

			// Log specific failure from cookie scheme if any
			if (cookieAuthenticateResult?.Failure != null)
			{
				Console.WriteLine($"Hangfire: Cookie authentication failed: {cookieAuthenticateResult.Failure.Message}");
			}
			else if (cookieAuthenticateResult?.Failure == null)
			{
				// If Succeeded is false and Failure is null, it means no cookie was found or processed.
				Console.WriteLine("Hangfire: No valid cookie found.");
			}

			// Attempt to authenticate with the JWT Bearer scheme
			var jwtAuthenticateResult =
				await _authenticationService.AuthenticateAsync(httpContext, "Bearer"); // Pass httpContext
			// The bearer scheme is tried only after the cookie scheme did not succeed.
			var jwtAppUser = await FindAppUserByEntraEmailsAsync(jwtAuthenticateResult.Principal);

			if (jwtAuthenticateResult?.Succeeded == true)
			{
				string jwtUserEmail = jwtAppUser?.Email ?? string.Empty;
				// The key prefix differs from the cookie one, so the same user is logged once per
				// scheme.
				string principalCacheKey = "hangfire_jwt:" + (string.IsNullOrWhiteSpace(jwtUserEmail) ? "__unknown" : jwtUserEmail);

				if (LoggedValidatedPrincipals.TryAdd(principalCacheKey, 0))
				{
					Console.WriteLine($"Hangfire: JWT validated for user: {jwtUserEmail}");
				}
				return true;
			}

			// Log specific failure from JWT scheme if any
			if (jwtAuthenticateResult?.Failure != null)
			{
				Console.WriteLine($"Hangfire: JWT authentication failed: {jwtAuthenticateResult.Failure.Message}");
			}
			else if (jwtAuthenticateResult?.Failure == null)
			{
				// If Succeeded is false and Failure is null, it means no JWT was found or processed.
				Console.WriteLine("Hangfire: No valid JWT token found.");
			}

			return false; // Deny access if neither authentication method succeeded
		}
	}
}
