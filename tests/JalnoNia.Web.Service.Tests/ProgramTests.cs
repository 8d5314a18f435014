namespace JalnoNia.Web.Service.Tests;

public class ProgramTests
{
    [Fact]
    public async Task HostStartsAndStops()
    {
        using var host = Program.CreateHostBuilder([]).Build();
        await host.StartAsync();
        await host.StopAsync();
    }
}
