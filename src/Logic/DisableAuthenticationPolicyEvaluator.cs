/*
 * Replaces the framework's policy evaluation so that every request is treated as authenticated and
 * authorized. Authentication always returns the same fixed principal, and authorization reports
 * success whatever the policy contains.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Fast.Logic
{
    public class DisableAuthenticationPolicyEvaluator : IPolicyEvaluator
    {
        //	Called first before Handler.
        public async Task<AuthenticateResult> AuthenticateAsync(AuthorizationPolicy policy, HttpContext context)
        {
            // The single name-identifier claim always holds "48", so any code that reads the user
            // id from this claim gets that same value on every request.
            var claims = new List<Claim>()
            {
                new ("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", 48.ToString())
            };
            var identity = new ClaimsIdentity(claims, "DisabledAuth");
            var userPrincipal = new ClaimsPrincipal(identity);
            var ticket = new AuthenticationTicket(userPrincipal, new AuthenticationProperties(), "Disabled");
            return await Task.FromResult(AuthenticateResult.Success(ticket));
        }

        // Called second if the rest of the Pipeline is in a Failure state.
        public async Task<PolicyAuthorizationResult> AuthorizeAsync(AuthorizationPolicy policy, AuthenticateResult authenticationResult, HttpContext context, object? resource)
        {
            // Success is returned without looking at the authentication result or the policy, so
            // none of the policy's requirements are checked here.
            return await Task.FromResult(PolicyAuthorizationResult.Success());
        }
    }
}
