/*
 * Starts the web application. It first copies configuration into the static ProgramShared settings
 * and the DataMine client URLs, then builds the caches with one refresh interval and ensures the
 * database schema. It then registers controllers, EF Core, authentication, authorization and
 * Hangfire, builds the pipeline, and schedules the daily recurring jobs. With
 * IsAuthenticationEnabled on, AddAuthentication sets up cookie, OpenID Connect, bearer and
 * shared-secret schemes, and MapAppUserAsync swaps each validated token's subject for the app user
 * id and refuses unknown or locked-out users. With it off, a replacement policy evaluator takes
 * part in authorization instead.
 */
using Fast.Database.Models;
using Fast.Logic;
using Fast.Shared;
using System.Security.Claims;
using Fast.Web.Logic;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace Fast.Web;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;

        // These static settings are assigned before anything reads them: CreateContext, the
        // Hangfire storage and the schemes below all read them. A missing connection string
        // becomes empty rather than null.
        ProgramShared.ConnectionString = config.GetConnectionString("Default") ?? "";
        ProgramShared.IsAuthenticationEnabled = config.GetValue<bool>("IsAuthenticationEnabled");
        ProgramShared.UseLocalFiles = config.GetValue("UseLocalFiles", true);
        ProgramShared.EncryptionKey = config["EncryptionKey"] ?? "";
        ProgramShared.FileServiceSettings = config.GetSection("FileService");
        // A missing DataMine URL setting keeps the value the client class already holds.
        CmeDataMineApiClient.BaseListUrl = config["DataMine:ListUrl"] ?? CmeDataMineApiClient.BaseListUrl;
        CmeDataMineApiClient.BaseDownloadUrl = config["DataMine:DownloadUrl"] ?? CmeDataMineApiClient.BaseDownloadUrl;
        // One interval drives all three caches: 300 seconds unless CacheRefreshSeconds is set, so
        // a setting of 60 gives a one-minute refresh. It replaces the five-minute AuthCache that
        // ProgramShared creates by default.
        var cacheRefreshInterval = TimeSpan.FromSeconds(config.GetValue("CacheRefreshSeconds", 300));
        ProgramShared.AuthCache = new AuthCache(cacheRefreshInterval);
        new ScreenCache(cacheRefreshInterval);
        var lockoutCache = new LockoutCache(cacheRefreshInterval);

        // EnsureSchema runs on a context that is disposed right away, before the host is built and
        // ahead of any request or job.
        using (var db = ProgramShared.CreateContext())
            db.EnsureSchema();

        builder.Host.UseSerilog((context, logger) => logger.ReadFrom.Configuration(context.Configuration).Enrich.FromLogContext().WriteTo.Console());

        var services = builder.Services;
        // IncludeFields makes System.Text.Json read and write public fields, not only properties.
        services.AddControllers().AddJsonOptions(o => o.JsonSerializerOptions.IncludeFields = true);
        services.PostConfigure<ApiBehaviorOptions>(SerilogPostConfigure.Configure);
        services.AddDbContext<MyDbContext>(ProgramShared.ConfigureContext);
        services.AddHttpContextAccessor();
        services.AddScoped<UserSynchronizationService>();
        // This call registers the authentication services even with authentication off; the
        // schemes themselves are added only when it is on.
        services.AddAuthentication();
        if (ProgramShared.IsAuthenticationEnabled)
            AddAuthentication(services, config.GetSection("AzureAd"), lockoutCache);
        services.AddAuthorization();
        services.AddSingleton<IAuthorizationPolicyProvider, AuthorizationPolicyProvider>();
        services.AddScoped<IAuthorizationHandler, PermissionHandler>();
        if (!ProgramShared.IsAuthenticationEnabled)
            services.AddSingleton<IPolicyEvaluator, DisableAuthenticationPolicyEvaluator>();
        // Hangfire keeps its job storage in the same PostgreSQL database as the app.
        services.AddHangfire(hangfire => hangfire.UsePostgreSqlStorage(o => o.UseNpgsqlConnection(ProgramShared.ConnectionString)));
        services.AddHangfireServer();

        var app = builder.Build();
        // Routing comes before authentication and authorization so the endpoint is known.
        // SerilogMiddleware runs after authentication, so the user is already set on the context
        // when it runs.
        app.UseRouting();
        app.UseAuthentication();
        app.UseMiddleware<SerilogMiddleware>();
        app.UseAuthorization();
        app.MapControllers();
        // With authentication off the dashboard is open, as every other endpoint is then.
        app.UseHangfireDashboard("/hangfire", new DashboardOptions
        {
            Authorization = [],
            AsyncAuthorization = ProgramShared.IsAuthenticationEnabled ? [new DelegateHangfireAuthorizationFilter(app.Services)] : []
        });
        // Hangfire builds Cme with the program's IWebHostEnvironment and awaits DownloadPrices.
        var recurringJobs = app.Services.GetRequiredService<IRecurringJobManager>();
        // AddOrUpdate keys each job by its id string, so every start updates the existing schedule
        // rather than adding a second one. Cron.Daily() fires at midnight in Hangfire's default
        // UTC time zone.
        recurringJobs.AddOrUpdate<Cme>("Cme.DownloadPrices", x => x.DownloadPrices(), Cron.Daily());
        // The document catalogs, daily; Hangfire builds JobsHelper with the program's IWebHostEnvironment.
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.CreateDealTicketsCatalog", x => x.CreateDealTicketsCatalog(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.CreateGasInvoicesCatalog", x => x.CreateGasInvoicesCatalog(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.CreateCrudeInvoicesCatalog", x => x.CreateCrudeInvoicesCatalog(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.CatalogPaymentInstruction", x => x.CatalogPaymentInstruction(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.UpdatePipelineRates", x => x.UpdatePipelineRates(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.UpdatePipelineDiscounts", x => x.UpdatePipelineDiscounts(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.UpdateSalesTaxExemptionCertificatesAsync", x => x.UpdateSalesTaxExemptionCertificatesAsync(), Cron.Daily());
        app.Run();
    }

    /// <summary>
    /// The schemes the callers name: "Cookies" (FastAppBffCookie), "OpenIdConnect" (Entra ID, or the sign-in
    /// stand-in the settings point at), "Bearer" and "SharedSecret"; none with authentication off.
    /// </summary>
    private static void AddAuthentication(IServiceCollection services, IConfiguration azureAd, LockoutCache lockoutCache)
    {
        var authority = azureAd["Authority"];
        var builder = services.AddAuthentication(o =>
        {
            // Requests authenticate through the CookiesOrBearer selector, and a challenge goes to
            // OpenID Connect, which means a browser redirect to sign-in.
            o.DefaultScheme = "CookiesOrBearer";
            o.DefaultChallengeScheme = OpenIdConnectDefaults.AuthenticationScheme;
        });
        // A header such as "Authorization: Bearer abc" forwards to Bearer; the match ignores case
        // but needs the space. Anything else, including no header, uses Cookies, so SharedSecret
        // is reached only when named explicitly.
        builder.AddPolicyScheme("CookiesOrBearer", null, o => o.ForwardDefaultSelector = context =>
            context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? "Bearer" : "Cookies");
        builder.AddCookie("Cookies", o =>
        {
            o.Cookie.Name = "FastAppBffCookie";
            o.Cookie.HttpOnly = true;
            o.Cookie.SameSite = SameSiteMode.Lax;
            o.CookieManager = new RootDomainCookieManager();
            // A signed-in user who lacks permission gets a plain 403 instead of a redirect to an
            // access-denied page.
            o.Events.OnRedirectToAccessDenied = context =>
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return Task.CompletedTask;
            };
        });
        builder.AddOpenIdConnect(OpenIdConnectDefaults.AuthenticationScheme, o =>
        {
            o.Authority = authority;
            o.ClientId = azureAd["ClientId"];
            o.ClientSecret = azureAd["ClientSecret"];
            // HTTPS metadata is required only when the authority starts with "https:"; a null
            // authority gives false.
            o.RequireHttpsMetadata = authority?.StartsWith("https:") == true;
            // A successful sign-in is stored by the Cookies scheme, so later requests ride on the
            // cookie.
            o.SignInScheme = "Cookies";
            // In the code flow the token endpoint returns the ID token, which OnTokenValidated
            // reads before falling back to the protocol message.
            o.ResponseType = "code";
            // The answer comes back as a top-level GET, so SameSite=Lax correlation cookies reach the callback.
            o.ResponseMode = "query";
            o.CorrelationCookie.SameSite = o.NonceCookie.SameSite = SameSiteMode.Lax;
            // The correlation and nonce cookies follow the request's scheme, so sign-in also
            // completes over plain HTTP.
            o.CorrelationCookie.SecurePolicy = o.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            o.Scope.Add("email");
            o.TokenValidationParameters.NameClaimType = "name";
            o.Events.OnRedirectToIdentityProvider = context =>
            {
                // A login_hint set in the challenge properties is passed on to the identity
                // provider.
                if (context.Properties.Items.TryGetValue("login_hint", out var loginHint))
                    context.ProtocolMessage.LoginHint = loginHint;
                return Task.CompletedTask;
            };
            o.Events.OnTokenValidated = async context =>
            {
                // The user is mapped first, and a refusal stops here, before the id_token claim or
                // the hint cookie is added.
                var failure = await MapAppUserAsync(context.HttpContext, context.Principal!, lockoutCache);
                if (failure != null)
                {
                    context.Fail(failure);
                    return;
                }
                var idToken = context.TokenEndpointResponse?.IdToken ?? context.ProtocolMessage.IdToken;
                ((ClaimsIdentity)context.Principal!.Identity!).AddClaim(new Claim("id_token", idToken));
                // The first e-mail from GetEntraEmails is kept for a year in an HttpOnly cookie on
                // the root domain; with no e-mail, no cookie is written.
                var loginHint = UserSynchronizationService.GetEntraEmails(context.Principal).FirstOrDefault();
                if (loginHint != null)
                    context.Response.Cookies.Append("LoginHintCookie", loginHint, new CookieOptions
                    {
                        HttpOnly = true, Secure = context.Request.IsHttps, SameSite = SameSiteMode.Lax,
                        Domain = ProgramShared.GetRootDomain(context.Request.Host), Expires = DateTimeOffset.UtcNow.AddYears(1)
                    });
            };
            // Every remote sign-in failure, including a refusal from MapAppUserAsync, ends as a
            // 403 with the message as plain text. HandleResponse stops the default error handling.
            o.Events.OnRemoteFailure = context =>
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                context.HandleResponse();
                return context.Response.WriteAsync(context.Failure?.Message ?? "Sign-in failed.");
            };
        });
        builder.AddJwtBearer("Bearer", o =>
        {
            o.Authority = authority;
            // Tokens must carry Audience as their audience, or ClientId when Audience is unset.
            o.Audience = azureAd["Audience"] ?? azureAd["ClientId"];
            o.TokenValidationParameters.NameClaimType = "name";
            o.RequireHttpsMetadata = authority?.StartsWith("https:") == true;
            o.Events = new()
            {
                OnTokenValidated = async context =>
                {
                    // Bearer tokens go through the same user mapping and lockout check as
                    // interactive sign-ins.
                    if (await MapAppUserAsync(context.HttpContext, context.Principal!, lockoutCache) is string failure)
                        context.Fail(failure);
                }
            };
        });
        builder.AddScheme<AuthenticationSchemeOptions, SharedSecretAuthenticationHandler>("SharedSecret", null);
    }

    /// <summary>
    /// Replaces the provider's subject in the NameIdentifier claim with the app user id that the e-mail claims
    /// match (the claim Util.GetAppUserId reads). Gives why an unknown or locked-out user is refused, else null.
    /// </summary>
    private static async Task<string?> MapAppUserAsync(HttpContext context, ClaimsPrincipal principal, LockoutCache lockoutCache)
    {
        // The service is resolved from the request's services because it is registered as scoped.
        var appUserId = await context.RequestServices.GetRequiredService<UserSynchronizationService>().GetAppUserIdByEntraEmailAsync(principal);
        if (appUserId == null)
            return "No app user matches this sign-in.";
        // Lockout is checked only after a match, so an unknown user always gets the no-match
        // message.
        if (await lockoutCache.IsUserLockedOut(appUserId.Value))
            return "This user is locked out.";
        var identity = (ClaimsIdentity)principal.Identity!;
        // ToList copies the matches so the claims are not changed while being enumerated. Every
        // NameIdentifier is removed, so exactly one remains, such as "42" in place of the
        // provider's subject.
        foreach (var claim in identity.FindAll(ClaimTypes.NameIdentifier).ToList())
            identity.RemoveClaim(claim);
        identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, appUserId.Value.ToString()));
        return null;
    }

    /// <summary>
    /// The cookie handler's chunking manager, writing and deleting the cookies on the root domain, as
    /// AuthController.DeleteCookies expects.
    /// </summary>
    private class RootDomainCookieManager : ICookieManager
    {
        /// <summary>
        /// ChunkingCookieManager splits a large authentication cookie into several cookies and
        /// joins them again on read.
        /// </summary>
        private readonly ChunkingCookieManager inner = new();

        public string? GetRequestCookie(HttpContext context, string key) => inner.GetRequestCookie(context, key);

        public void AppendResponseCookie(HttpContext context, string key, string? value, CookieOptions options)
        {
            // The domain is set on each write, so all chunks land on one domain. For
            // app.example.com that is .example.com; for localhost it is null, and the cookie stays
            // host-only.
            options.Domain = ProgramShared.GetRootDomain(context.Request.Host);
            inner.AppendResponseCookie(context, key, value, options);
        }

        public void DeleteCookie(HttpContext context, string key, CookieOptions options)
        {
            // A deletion must name the same domain used when writing, or the browser keeps the
            // cookie.
            options.Domain = ProgramShared.GetRootDomain(context.Request.Host);
            inner.DeleteCookie(context, key, options);
        }
    }
}
