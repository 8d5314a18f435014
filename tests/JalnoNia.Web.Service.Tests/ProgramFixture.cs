using JalnoNia.Stubs;
using JalnoNia.Web.Infrastructure;
using MediatR;

namespace JalnoNia.Web.Service.Tests;

/// <summary>
/// The program's host, built by Program.CreateHostBuilder against a test database (and, where set, another RabbitMQ
/// virtual host), started once for all tests. Stand-ins are started here and the settings point the program at them.
/// </summary>
public class ProgramFixture : IAsyncLifetime
{
    public static readonly string Database = Environment.GetEnvironmentVariable("JALNONIA_TEST_DB") ?? "jalnonia_test";
    public static readonly string RabbitMq = Environment.GetEnvironmentVariable("JALNONIA_TEST_AMQP") ?? "amqp://guest:guest@localhost:5672/";

    public IHost Host { get; private set; } = null!;
    public NetBirdStandIn NetBird { get; private set; } = null!;
    public IpGeolocationStandIn IpGeolocation { get; private set; } = null!;
    public string NetBirdGamersGroupId { get; private set; } = null!;
    public string NetBirdRigsGroupId { get; private set; } = null!;
    public StripeStandIn StripeApi { get; private set; } = null!;
    public SendGridStandIn SendGridApi { get; private set; } = null!;

    public ShellyCloudStandIn ShellyCloud { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        NetBird = await NetBirdStandIn.StartAsync("netbird-test-token");
        (NetBirdGamersGroupId, NetBirdRigsGroupId) = (NetBird.CreateGroup("Gamers"), NetBird.CreateGroup("Rigs"));
        IpGeolocation = await IpGeolocationStandIn.StartAsync(["geo-test-key"], [new("203.0.113.0/24", 52.52, 13.405)]);
        StripeApi = await StripeStandIn.StartAsync();
        SendGridApi = await SendGridStandIn.StartAsync();
        ShellyCloud = await ShellyCloudStandIn.StartAsync("shelly-test-key");
        Host = Program.CreateHostBuilder(
        [
            $"--ConnectionStrings:TorrariaWebDbContext=Host=localhost;Port=5432;Database={Database};Username=postgres;Password=postgres",
            $"--ConnectionStrings:RabbitMQ={RabbitMq}",
            $"--NetBird:BaseAddress={NetBird.BaseAddress}", "--NetBird:Token=netbird-test-token",
            $"--NetBird:GamersGroupId={NetBirdGamersGroupId}", $"--NetBird:RigsGroupId={NetBirdRigsGroupId}",
            $"--IpGeoLocation:BaseUrl={IpGeolocation.BaseUrl}", "--IpGeoLocation:ApiKeys:0=geo-test-key",
            $"--Stripe:ApiBase={StripeApi.Url}",
            $"--SendGrid:Host={SendGridApi.Url}",
            $"--Shelly:Server={ShellyCloud.Url}",
            $"--Shelly:AuthKey={ShellyCloud.AuthKey}",
            "--SmartPlugBroker:PowerCheckInterval=00:00:01",
            "--PhysicalDisplay:DelistRigs=true",
        ]).Build();
        using (var scope = Host.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<TorrariaWebDbContext>().Database.EnsureDeletedAsync();
        }

        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        await NetBird.DisposeAsync();
        await IpGeolocation.DisposeAsync();
        await StripeApi.DisposeAsync();
        await SendGridApi.DisposeAsync();
        await ShellyCloud.DisposeAsync();
    }

    /// <summary>Runs work in a DI scope of the host, as the web API did per request.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = Host.Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>Sends a job through MediatR in a new scope whose CurrentUser is the given user, as the web API did.</summary>
    public Task<T> SendAsync<T>(IRequest<T> request, string? userId = null, string? email = null, string? name = null) =>
        InScopeAsync(services => Mediator(services, userId, email, name).Send(request));

    public Task SendAsync(IRequest request, string? userId = null, string? email = null, string? name = null) =>
        InScopeAsync(async services =>
        {
            await Mediator(services, userId, email, name).Send(request);
            return true;
        });

    private static IMediator Mediator(IServiceProvider services, string? userId, string? email, string? name)
    {
        var user = services.GetRequiredService<CurrentUser>();
        (user.Id, user.Email, user.Name) = (userId, email, name);
        return services.GetRequiredService<IMediator>();
    }
}

[CollectionDefinition("Program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture>;
