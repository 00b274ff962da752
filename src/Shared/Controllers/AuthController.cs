using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fast.Database.Models;
using Fast.Logic;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore; // Added for AsNoTracking() and ToList()
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Fast.Shared.Controllers
{
  [ApiController]
  [Route("api/[controller]")]
  public class AuthController : ControllerBase
  {
    // Endpoint: api/Auth/login
    [HttpGet("Login")]
    [AllowAnonymous]
    public IActionResult Login(string returnUrl = "/")
    {
      // Anything that is not a local URL falls back to the root, so the sign-in redirect cannot be
      // pointed at another site.
      if (string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl))
      {
        returnUrl = "/";
      }
      if (!ProgramShared.IsAuthenticationEnabled)
      {
        return LocalRedirect(returnUrl);
      }
      AuthenticationProperties properties = new()
      {
        RedirectUri = returnUrl,
        IsPersistent = true,
        ExpiresUtc = System.DateTime.UtcNow.AddDays(30),
      };

      // Check if we have a stored login hint from a previous session
      string? loginHint = Request.Cookies["LoginHintCookie"];
      // The hint is forwarded only when the cookie holds a value; an empty cookie gives a plain
      // challenge with no prefilled account.
      if (!string.IsNullOrEmpty(loginHint))
      {
        properties.Items["login_hint"] = loginHint;
      }

      // The challenge is sent to OpenID Connect; the 30-day persistent properties carry over to
      // the cookie written after the callback.
      return Challenge(properties, OpenIdConnectDefaults.AuthenticationScheme);
    }

    [HttpGet("CheckCookieStatus")]
    [AllowAnonymous] // Allow checking status without full authentication
    public IActionResult CheckCookieStatus()
    {
      if (!ProgramShared.IsAuthenticationEnabled)
      {
        // With authentication disabled, every caller is reported as signed in as "System" and no
        // cookie is inspected.
        return Ok(new
        {
          message = "Cookie is valid.",
          username = "System",
          isAuthenticated = true
        });
      }
      // Check if any authentication cookie is present
      bool isAuthenticated = this.User.Identity?.IsAuthenticated ?? false;

      return Ok(new
      {
        message = isAuthenticated ? "Cookie is valid." : "Not authenticated.",
        username = isAuthenticated ? this.User.Identity?.Name : null,
        isAuthenticated
      });
    }

    [HttpGet("Logout")]
    [AllowAnonymous]
    public async Task<IActionResult> Logout(string redirectUri = null)
    {
      // Clear FAST Cookies
      this.DeleteCookies();
      // Runs before the redirect is built, so the user is looked up while the request still
      // carries its claims; the deleted cookies only affect the response.
      AppUser? appUser = await UserSynchronizationService.FindAppUserByEntraEmailsAsync(User);
      ProgramShared.WriteMessage("User '" + (appUser?.Email ?? "") + "' cookies cleared and initiating OIDC signout.");

      // Determine post-logout redirect (defaults to home; as in Login, only a local URL is kept)
      string postLogoutRedirectUri = string.IsNullOrEmpty(redirectUri) || !Url.IsLocalUrl(redirectUri) ? "/" : redirectUri;

      // Construct the Microsoft Entra ID Logout URL
      // Use the ID Token to help Microsoft identify the session ID (sid) for precise termination
      string? idToken = this.User.FindFirst("id_token")?.Value;
      using var _dbContext = ProgramShared.CreateContext(false);
      List<AppSetting> appSettings = _dbContext.AppSettings.AsNoTracking().ToList();
      // "AzureAd-TenantId" wins over "Graph-TenantID"; if neither exists the tenant segment is
      // empty and the URL holds a double slash.
      string tenantId = GetAppSettingByName("AzureAd-TenantId") ?? GetAppSettingByName("Graph-TenantID") ?? "";
      // The sign-in hosts come from the settings ("AzureAd:Instance", "AzureAd:MsaLogoutUrl") when set there.
      var azureAd = HttpContext.RequestServices.GetRequiredService<IConfiguration>().GetSection("AzureAd");
      string loginProviderLogoutUrl = $"{azureAd["Instance"] ?? "https://login.microsoftonline.com/"}{tenantId}/oauth2/v2.0/logout";
      string logoutUrl = loginProviderLogoutUrl
          + "?post_logout_redirect_uri=" + System.Uri.EscapeDataString(postLogoutRedirectUri);

      // Include ID token hint if available to specifically target this browser session
      // This prevents "killing" sessions in other browser tabs/sessions
      if (!string.IsNullOrEmpty(idToken))
      {
        // Escaped so the token's characters cannot break the query string.
        logoutUrl += "&id_token_hint=" + System.Uri.EscapeDataString(idToken);
      }

      if (!string.IsNullOrEmpty(idToken))
      {
        // The tenant logout URL is escaped and nested as the "ru" parameter, so it runs once the
        // first logout redirect completes.
        string msaLogoutUrl = $"{azureAd["MsaLogoutUrl"] ?? "https://login.live.com/logout.srf"}?id=12&ru="
          + System.Uri.EscapeDataString(logoutUrl);

        return this.Redirect(msaLogoutUrl);
      }

      // Redirect user to Microsoft login signout
      return Redirect(logoutUrl);

      // Reads from the list loaded above, so each lookup makes no database call.
      string? GetAppSettingByName(string name)
      {
        return appSettings.FirstOrDefault(x => x.Name == name)?.Value;
      }
    }

    private void DeleteCookies()
    {
      // The domain must match the one the cookies were issued with, or the browser keeps them; they are
      // Secure only over https (as issued), since a browser ignores a Secure deletion from a plain http page.
      var rootDomain = ProgramShared.GetRootDomain(HttpContext.Request.Host);

      var cookieOptions = new CookieOptions
      {
        HttpOnly = true,
        Secure = Request.IsHttps,
        SameSite = SameSiteMode.Lax,
        Domain = rootDomain
      };

      // Explicitly Delete Chunks
      string[] chunkNames = { "FastAppBffCookie", "FastAppBffCookieC1", "FastAppBffCookieC2", "FastAppBffCookieC3" };
      // Only the base cookie and chunks C1 to C3 are removed; any further chunk stays in the
      // browser.
      foreach (var name in chunkNames)
      {
        Response.Cookies.Delete(name, cookieOptions);
      }

    }
  }
}
