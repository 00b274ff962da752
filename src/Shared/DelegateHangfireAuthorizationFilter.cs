using Hangfire.Dashboard;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fast.Shared
{
    /// <summary>
    /// Bridges Hangfire's dashboard authorization to the web project's filter, building that filter
    /// per request so it can use request-scoped services.
    /// </summary>
    public class DelegateHangfireAuthorizationFilter : IDashboardAsyncAuthorizationFilter
    {
        private readonly IServiceProvider _applicationServices;
        public DelegateHangfireAuthorizationFilter(IServiceProvider applicationServices)
        {
            _applicationServices = applicationServices;
        }

        public async Task<bool> AuthorizeAsync(DashboardContext context)
        {
            // 1. Retrieve the HttpContext for the current request
            var httpContextAccessor = _applicationServices.GetRequiredService<IHttpContextAccessor>();
            var httpContext = httpContextAccessor.HttpContext;

            // Without an active request there is no user to check, so the dashboard is denied
            // rather than left open.
            if (httpContext == null)
            {
                Console.WriteLine("Hangfire: HttpContext not available for filter authorization. Denying access.");
                return false;
            }

            // The Fast.Web filter expects IServiceProvider (for ActivatorUtilities)
            var requestServices = httpContext.RequestServices;

            // 2. Create the Fast.Web filter using ActivatorUtilities, which knows how to resolve
            //    all its dependencies from the request services

            var webFilter = ActivatorUtilities.CreateInstance<Fast.Web.HangfireAuthorizationFilter>(requestServices);

            // 3. Run the web filter's authorization check
            bool isAuthorized = await webFilter.AuthorizeAsync(context);

            // The result is whatever the web filter decides; this class adds no rule of its own
            // beyond the missing-context denial.
            return isAuthorized;
        }
    }
}
