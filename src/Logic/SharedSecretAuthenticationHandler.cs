using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Encodings.Web;


namespace Fast.Logic;

public class SharedSecretAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    // The pre-shared secret, from the "SharedSecret" setting.
    private string? SharedSecretKey => Context.RequestServices.GetRequiredService<IConfiguration>()["SharedSecret"];

    public SharedSecretAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options,
                                             ILoggerFactory logger,
                                             UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    /// <summary>
    /// Succeeds only when exactly one X-Shared-Secret header equals the secret. A missing header, a
    /// different value or repeated headers all fail, so no principal is built for them.
    /// </summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Check for the shared secret in a custom header
        if (!Context.Request.Headers.TryGetValue("X-Shared-Secret", out var secretHeaderValue) || secretHeaderValue != SharedSecretKey)
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid shared secret."));
        }

        // A valid secret is present. Create a ClaimsPrincipal.
        // You can add claims to this principal if your API needs to know more about the authenticated service.
        var claims = new[] { new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, "SharedSecretUser") };
        // Passing the scheme name as the authentication type makes IsAuthenticated true. Without
        // it, authorization would treat the identity as anonymous.
        var identity = new System.Security.Claims.ClaimsIdentity(claims, Scheme.Name);
        var principal = new System.Security.Claims.ClaimsPrincipal(identity);
        // The ticket carries the same scheme name, so later challenges and forbids resolve to this
        // handler.
        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
