/*
 * Builds the generic host for the service's background work. It registers the EF Core context, the
 * unit of work, MediatR handlers, bound option sections, Stripe and SendGrid clients, RabbitMQ bus
 * services, the NetBird client and the smart plug services. Bus consumers are found by reflection
 * in the Subscribers namespace. Repository types resolve through IUnitOfWork.GetRepository.
 */
using JalnoNia._Common.Options;
using JalnoNia._Common.Security;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Notifications;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using JalnoNia.Web.Service.Services;
using JalnoNia.Web.Service.SmartPlugs;
using JalnoNia.Web.Service.Clients.NetBird;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using JalnoNia.Web.Service.PhysicalDisplays;
using JalnoNia.Web.Service.Services.Extensions;

namespace JalnoNia.Web.Service;

public static class Program
{
    public static Task Main(string[] args) => CreateHostBuilder(args).Build().RunAsync();

    // The one copy of the program's wiring: tests and the README's example build the host here too.
    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureServices((context, services) => AddServices(services, context.Configuration));

    /// <summary>
    /// Registration order matters here, because hosted services start in the order they are
    /// registered: SchemaCreation, then the subscribers, then any hosted services the smart plug
    /// extensions add.
    /// </summary>
    public static void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        // The schema is created from the model first, before the other hosted services start.
        services.AddHostedService<SchemaCreation>();

        // The Npgsql connection string is read under
        // DatabaseNotificationListener.ConnectionStringName, so the context and that listener
        // share one database setting. Snake case naming maps a property such as LastUpdate to a
        // last_update column.
        services.AddDbContext<TorrariaWebDbContext>(options => options
            .UseNpgsql(configuration.GetConnectionString(DatabaseNotificationListener.ConnectionStringName),
                TorrariaWebDbContext.ConfigureNpgsql)
            .UseSnakeCaseNamingConvention());
        // Scoped, so everything resolved in one scope shares this unit of work and its context.
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped<CurrentUser>();
        // Scans this assembly, so the command and event handlers here are found without being
        // listed.
        services.AddMediatR(config => config.RegisterServicesFromAssembly(typeof(Program).Assembly));
        services.AddMemoryCache();

        // Each Configure binds one configuration section to its options type. A missing section
        // leaves that type at its defaults.
        services.Configure<RabbitMQConnectionOptions>(configuration.GetSection("RabbitMQ"));
        services.Configure<SessionSettingsOptions>(configuration.GetSection("SessionSettings"));
        services.Configure<TemplateOptions>(configuration.GetSection("Template"));
        services.Configure<AgentConfigurationOptions>(configuration.GetSection("AgentConfiguration"));
        services.Configure<VncSettingsOptions>(configuration.GetSection("VncSettings"));
        services.Configure<SmartPlugBrokerOptions>(configuration.GetSection("SmartPlugBroker"));
        services.Configure<ShellyOptions>(configuration.GetSection("Shelly"));
        services.Configure<SendGridOptions>(configuration.GetSection("SendGrid"));
        services.Configure<Options.MaintenanceOptions>(configuration.GetSection("Maintenance"));
        services.Configure<Options.DeviceServiceOptions>(configuration.GetSection("DeviceService"));

        // Stripe and SendGrid: their real clients, on the addresses the settings give.
        services.AddSingleton<Stripe.IStripeClient>(_ => new Stripe.StripeClient(configuration["Stripe:SecretKey"], apiBase: configuration["Stripe:ApiBase"]));
        // Both Stripe services wrap the one IStripeClient singleton, so they share its secret key
        // and ApiBase.
        services.AddSingleton(provider => new Stripe.CustomerService(provider.GetRequiredService<Stripe.IStripeClient>()));
        services.AddSingleton(provider => new Stripe.PaymentIntentService(provider.GetRequiredService<Stripe.IStripeClient>()));
        services.AddSingleton<IStripeSecurityService, StripeSecurityService>();
        services.AddSingleton<SendGrid.ISendGridClient>(provider =>
        {
            // The SendGrid options are read when the client is first resolved, not at registration
            // time.
            var options = provider.GetRequiredService<IOptions<SendGridOptions>>().Value;
            return new SendGrid.SendGridClient(new SendGrid.SendGridClientOptions { ApiKey = options.ApiKey, Host = options.Host });
        });

        // NetBird's management API and the IP-geolocation API.
        services.Configure<NetBirdOptions>(configuration.GetSection("NetBird"));
        services.Configure<IpGeoLocationOptions>(configuration.GetSection("IpGeoLocation"));
        services.AddHttpClient();
        services.AddNetBirdClient();

        // The bus: each service holds its own connection and channel, for the scope that uses it.
        services.AddSingleton<IConnectionFactoryWrapper>(new ConnectionFactoryWrapper(configuration.GetConnectionString("RabbitMQ")!));
        services.AddScoped<BasicChannelService>();
        services.AddScoped<BusinessRequestDispatchService>();
        services.AddScoped<RpcService>();
        services.AddScoped<AgentCommandDispatchService>();
        services.AddScoped<AgentQueueService>();
        services.AddSingleton<BusSigningKeyProvider>();
        // The factory runs once for this singleton, so every consumer gets the same RSA instance
        // from the key provider.
        services.AddSingleton<RSA>(provider => provider.GetRequiredService<BusSigningKeyProvider>().GetRsa());
        services.Configure<PhysicalDisplayOptions>(configuration.GetSection("PhysicalDisplay"));
        services.AddBareMetalReports();
        // A static key set during registration, before the host is built. A missing Bus:SecretKey
        // throws ArgumentNullException, and text that is not Base64 throws FormatException, so
        // Build fails.
        SecretProtector.Key = Convert.FromBase64String(configuration["Bus:SecretKey"]!);
        // Only concrete classes in exactly the Subscribers namespace that implement IHostedService
        // qualify; a nested namespace does not match. They are registered after SchemaCreation and
        // so start after it.
        foreach (var consumer in typeof(Program).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false, Namespace: "JalnoNia.Web.Service.Subscribers" }
                                 && typeof(IHostedService).IsAssignableFrom(t)))
        {
            // The bus consumers run with the program.
            services.AddSingleton(typeof(IHostedService), consumer);
        }
        // Matches concrete classes in the Repositories namespace whose names end in Repository.
        // For each one, a scoped factory closes IUnitOfWork.GetRepository on that type by
        // reflection and invokes it.
        foreach (var repository in typeof(UnitOfWork).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false, Namespace: "JalnoNia.Web.Infrastructure.Repositories" }
                                 && t.Name.EndsWith("Repository")))
        {
            // A repository injected directly is the unit of work's own, on the same scoped context.
            services.AddScoped(repository, provider => typeof(IUnitOfWork).GetMethod(nameof(IUnitOfWork.GetRepository))!
                .MakeGenericMethod(repository).Invoke(provider.GetRequiredService<IUnitOfWork>(), null)!);
        }

        // Smart plugs: the broker, the Shelly driver, reset delivery, presence and power.
        services.AddSmartPlugs()
            .AddSmartPlugResetProcessor()
            .AddSmartPlugPresenceMonitor()
            .AddSmartPlugPowerCheck();
    }

    /// <summary>
    /// Takes a scope of its own, because the context is scoped while hosted services are resolved
    /// from the root provider.
    /// </summary>
    private class SchemaCreation(IServiceScopeFactory scopeFactory) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            using var scope = scopeFactory.CreateScope();
            // EnsureCreatedAsync creates tables from the model only when the database has none. It
            // does not change an existing schema to follow a changed model.
            await scope.ServiceProvider.GetRequiredService<TorrariaWebDbContext>().Database.EnsureCreatedAsync(cancellationToken);
            // Hoster nicknames are unique without regard to case (UpdateHosterNicknameCommandHandler relies on this index).
            await scope.ServiceProvider.GetRequiredService<TorrariaWebDbContext>().Database.ExecuteSqlRawAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS ix_hosters_nickname_lower ON hosters (lower(nickname));", cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
