using JalnoNia.Web.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Service.Tests;

/// <summary>The program's host, built by Program.CreateHostBuilder against a test database, started once for all tests.</summary>
public class ProgramFixture : IAsyncLifetime
{
    public IHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Host = Program.CreateHostBuilder(
        [
            "--ConnectionStrings:TorrariaWebDbContext=Host=localhost;Port=5432;Database=jalnonia_test;Username=postgres;Password=postgres",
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
    }

    /// <summary>Runs work in a DI scope of the host, as the web API did per request.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = Host.Services.CreateScope();
        return await work(scope.ServiceProvider);
    }
}

[CollectionDefinition("Program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture>;
