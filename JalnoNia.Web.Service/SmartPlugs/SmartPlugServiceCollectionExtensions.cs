using JalnoNia.Web.Service.SmartPlugs.Broker;
using JalnoNia.Web.Service.SmartPlugs.Legacy;
using JalnoNia.Web.Service.SmartPlugs.Vendors.Shelly;

namespace JalnoNia.Web.Service.SmartPlugs;

public static class SmartPlugServiceCollectionExtensions {
    /// Registers the smart plug services; the Shelly driver is the vendor driver registered.
    public static IServiceCollection AddSmartPlugs(this IServiceCollection services) {
        // Singletons here live in the root provider, so they must not take the scoped services
        // below as constructor dependencies.
        services.AddSingleton<SmartPlugBrokerConnection>();

        // The HTTP client outlives any scope.
        services.AddSingleton<ShellyRpcClient>();

        // Resolving a single ISmartPlugDriver returns the last registration, so any driver added
        // after this call overrides Shelly.
        services.AddSingleton<ISmartPlugDriver, ShellyMqttDriver>();

        // Hosted services are singletons and must create a scope to resolve these.
        services.AddScoped<SmartPlugBrokerAccounts>();
        services.AddScoped<SmartPlugStateTracker>();
        services.AddScoped<SmartPlugMaintenanceSteps>();
        services.AddScoped<SmartPlugOfferGate>();

        services.AddScoped<SmartPlugProvisioning>();

        services.AddScoped<LegacyShellyCloudReset>();

        services.AddScoped<SmartPlugResetDelivery>();

        return services;
    }

    /// The broker setup and the processor that delivers waiting resets.
    public static IServiceCollection AddSmartPlugResetProcessor(this IServiceCollection services) {
        // The host starts hosted services in registration order, so broker setup starts before the
        // reset processor.
        services.AddHostedService<SmartPlugBrokerSetup>();
        services.AddHostedService<SmartPlugResetProcessor>();

        return services;
    }

    /// Optional monitor of smart plug presence.
    public static IServiceCollection AddSmartPlugPresenceMonitor(this IServiceCollection services) {
        services.AddHostedService<SmartPlugPresenceMonitor>();

        return services;
    }

    /// Background power check of the smart plugs.
    public static IServiceCollection AddSmartPlugPowerCheck(this IServiceCollection services) {
        services.AddHostedService<SmartPlugPowerCheck>();

        return services;
    }
}
