using Microsoft.Extensions.Hosting;
using Constants = JalnoNia._Common.Constants.Constants;

namespace JalnoNia.Web.Service.SmartPlugs.Broker;

/// <summary>
/// Sets the broker up for the smart plugs when the program starts (the virtual host, the server's rights in it, the
/// plugs' accounts) and brings the accounts back in line every <see cref="Constants.SmartPlug.BrokerSyncInterval"/>.
/// </summary>
public class SmartPlugBrokerSetup(IServiceScopeFactory scopeFactory, ILogger<SmartPlugBrokerSetup> logger) : BackgroundService
{
    /// <summary>The first set-up is done before the other services start, so they find the virtual host.</summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        await SetUpAsync(cancellationToken);
        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(Constants.SmartPlug.BrokerSyncInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await SetUpAsync(stoppingToken);
        }
    }

    private async Task SetUpAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            var accounts = scope.ServiceProvider.GetRequiredService<SmartPlugBrokerAccounts>();
            await accounts.EnsureBrokerAsync(cancellationToken);
            await accounts.SyncAsync(cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogError(exception, "Setting the smart plug broker up failed; tried again in {Interval}",
                Constants.SmartPlug.BrokerSyncInterval);
        }
    }
}
