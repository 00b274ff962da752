using Fast.Database.Models;
using Fast.Logic;
using Fast.Shared;
using Fast.Web.Logic;
using Hangfire;
using Hangfire.Dashboard;
using Hangfire.PostgreSql;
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

        ProgramShared.ConnectionString = config.GetConnectionString("Default") ?? "";
        ProgramShared.IsAuthenticationEnabled = config.GetValue<bool>("IsAuthenticationEnabled");
        ProgramShared.UseLocalFiles = config.GetValue("UseLocalFiles", true);
        ProgramShared.FileServiceSettings = config.GetSection("FileService");
        CmeDataMineApiClient.BaseListUrl = config["DataMine:ListUrl"] ?? CmeDataMineApiClient.BaseListUrl;
        CmeDataMineApiClient.BaseDownloadUrl = config["DataMine:DownloadUrl"] ?? CmeDataMineApiClient.BaseDownloadUrl;
        var cacheRefreshInterval = TimeSpan.FromSeconds(config.GetValue("CacheRefreshSeconds", 300));
        ProgramShared.AuthCache = new AuthCache(cacheRefreshInterval);
        new ScreenCache(cacheRefreshInterval);

        using (var db = ProgramShared.CreateContext())
            db.EnsureSchema();

        builder.Host.UseSerilog((context, logger) => logger.ReadFrom.Configuration(context.Configuration).Enrich.FromLogContext().WriteTo.Console());

        var services = builder.Services;
        services.AddControllers().AddJsonOptions(o => o.JsonSerializerOptions.IncludeFields = true);
        services.PostConfigure<ApiBehaviorOptions>(SerilogPostConfigure.Configure);
        services.AddDbContext<MyDbContext>(ProgramShared.ConfigureContext);
        services.AddHttpContextAccessor();
        services.AddAuthentication();
        services.AddAuthorization();
        if (!ProgramShared.IsAuthenticationEnabled)
            services.AddSingleton<IPolicyEvaluator, DisableAuthenticationPolicyEvaluator>();
        services.AddHangfire(hangfire => hangfire.UsePostgreSqlStorage(o => o.UseNpgsqlConnection(ProgramShared.ConnectionString)));
        services.AddHangfireServer();

        var app = builder.Build();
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
        app.Services.GetRequiredService<IRecurringJobManager>().AddOrUpdate<Cme>("Cme.DownloadPrices", x => x.DownloadPrices(), Cron.Daily());
        // The document catalogs, daily; Hangfire builds JobsHelper with the program's IWebHostEnvironment.
        var recurringJobs = app.Services.GetRequiredService<IRecurringJobManager>();
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.CreateDealTicketsCatalog", x => x.CreateDealTicketsCatalog(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.CreateGasInvoicesCatalog", x => x.CreateGasInvoicesCatalog(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.CreateCrudeInvoicesCatalog", x => x.CreateCrudeInvoicesCatalog(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.CatalogPaymentInstruction", x => x.CatalogPaymentInstruction(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.UpdatePipelineRates", x => x.UpdatePipelineRates(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.UpdatePipelineDiscounts", x => x.UpdatePipelineDiscounts(), Cron.Daily());
        recurringJobs.AddOrUpdate<JobsHelper>("JobsHelper.UpdateSalesTaxExemptionCertificatesAsync", x => x.UpdateSalesTaxExemptionCertificatesAsync(), Cron.Daily());
        app.Run();
    }
}
