using JalnoNia._Common.Options;
using JalnoNia._Common.Security;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Notifications;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using JalnoNia.Web.Service.Services;
using System.Security.Cryptography;

namespace JalnoNia.Web.Service;

public static class Program
{
    public static Task Main(string[] args) => CreateHostBuilder(args).Build().RunAsync();

    // The one copy of the program's wiring: tests and the README's example build the host here too.
    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureServices((context, services) => AddServices(services, context.Configuration));

    public static void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        // The schema is created from the model first, before the other hosted services start.
        services.AddHostedService<SchemaCreation>();

        services.AddDbContext<TorrariaWebDbContext>(options => options
            .UseNpgsql(configuration.GetConnectionString(DatabaseNotificationListener.ConnectionStringName),
                TorrariaWebDbContext.ConfigureNpgsql)
            .UseSnakeCaseNamingConvention());
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped<CurrentUser>();
        services.AddMediatR(config => config.RegisterServicesFromAssembly(typeof(Program).Assembly));
        services.AddMemoryCache();

        services.Configure<RabbitMQConnectionOptions>(configuration.GetSection("RabbitMQ"));
        services.Configure<SessionSettingsOptions>(configuration.GetSection("SessionSettings"));
        services.Configure<TemplateOptions>(configuration.GetSection("Template"));
        services.Configure<AgentConfigurationOptions>(configuration.GetSection("AgentConfiguration"));

        // The bus: each service holds its own connection and channel, for the scope that uses it.
        services.AddSingleton<IConnectionFactoryWrapper>(new ConnectionFactoryWrapper(configuration.GetConnectionString("RabbitMQ")!));
        services.AddScoped<BasicChannelService>();
        services.AddScoped<BusinessRequestDispatchService>();
        services.AddScoped<RpcService>();
        services.AddScoped<AgentCommandDispatchService>();
        services.AddScoped<AgentQueueService>();
        services.AddSingleton<BusSigningKeyProvider>();
        services.AddSingleton<RSA>(provider => provider.GetRequiredService<BusSigningKeyProvider>().GetRsa());
        SecretProtector.Key = Convert.FromBase64String(configuration["Bus:SecretKey"]!);
        foreach (var repository in typeof(UnitOfWork).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false, Namespace: "JalnoNia.Web.Infrastructure.Repositories" }
                                 && t.Name.EndsWith("Repository")))
        {
            // A repository injected directly is the unit of work's own, on the same scoped context.
            services.AddScoped(repository, provider => typeof(IUnitOfWork).GetMethod(nameof(IUnitOfWork.GetRepository))!
                .MakeGenericMethod(repository).Invoke(provider.GetRequiredService<IUnitOfWork>(), null)!);
        }
    }

    private class SchemaCreation(IServiceScopeFactory scopeFactory) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            using var scope = scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<TorrariaWebDbContext>().Database.EnsureCreatedAsync(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
