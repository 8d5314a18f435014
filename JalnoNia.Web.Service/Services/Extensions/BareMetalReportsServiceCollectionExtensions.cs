/*
 * Registers the bare metal report pipeline with dependency injection. It adds the dispatcher, the
 * helper services the handlers use, and every handler under the shared IBareMetalReportHandler
 * interface, so the dispatcher receives them all as one enumerable. Each registration is scoped,
 * so one scope shares its instances.
 */
using JalnoNia.Web.Service.PhysicalDisplays;
using JalnoNia.Web.Service.Services.BareMetalReports;
using Microsoft.Extensions.DependencyInjection;

namespace JalnoNia.Web.Service.Services.Extensions;

public static class BareMetalReportsServiceCollectionExtensions
{
    /// <summary>
    /// Registers the per-type bare metal report workflow: the dispatcher and
    /// one scoped handler per supported report type.
    /// </summary>
    public static IServiceCollection AddBareMetalReports(
        this IServiceCollection services)
    {
        services.AddScoped<BareMetalReportDispatcher>();
        services.AddScoped<InitialSetupAdvancer>();
        services.AddScoped<ReinstallSetupRestarter>();
        services.AddScoped<ResetChainRecovery>();
        services.AddScoped<PhysicalDisplayGate>();

        // Registration order is the order the dispatcher searches. A new report type needs a line
        // here; without one, the dispatcher logs its messages as unhandled and drops them.
        services.AddScoped<IBareMetalReportHandler, CheckReportHandler>();
        services.AddScoped<IBareMetalReportHandler, UwfStatusHandler>();
        services.AddScoped<IBareMetalReportHandler, HeartbeatHandler>();
        services.AddScoped<IBareMetalReportHandler, AgentShutdownHandler>();
        services.AddScoped<IBareMetalReportHandler, NetBirdConnectedHandler>();
        services.AddScoped<IBareMetalReportHandler, TosViolationHandler>();
        services.AddScoped<IBareMetalReportHandler, HardwareReportHandler>();
        services.AddScoped<IBareMetalReportHandler, DisplayReportHandler>();
        services.AddScoped<IBareMetalReportHandler, SteamLibraryReportHandler>();
        services.AddScoped<IBareMetalReportHandler, WindowsLicenseReportHandler>();

        return services;
    }
}
