using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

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
    }
}
