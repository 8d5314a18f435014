using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.SmartPlugs.Broker;
using Microsoft.Extensions.Hosting;
using Constants = JalnoNia._Common.Constants.Constants;

namespace JalnoNia.Web.Service.SmartPlugs;

/// <summary>
/// Follows the plugs' presence: each plug announces itself online when it connects, and the broker announces its
/// last will (offline) when it drops away. Every <see cref="Constants.SmartPlug.PresenceReconcileInterval"/> the
/// plugs are also compared with the clients connected to the broker, for what was announced while nobody listened.
/// </summary>
public class SmartPlugPresenceMonitor(
    SmartPlugBrokerConnection broker,
    ISmartPlugDriver driver,
    IServiceScopeFactory scopeFactory,
    ILogger<SmartPlugPresenceMonitor> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        IAsyncDisposable? subscription = null;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    subscription ??= await broker.SubscribeAsync(driver.PresenceBindingKey, OnPresenceAsync, stoppingToken);
                    await ReconcileAsync(stoppingToken);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogError(exception, "Following the smart plugs' presence failed; tried again in {Interval}",
                        Constants.SmartPlug.PresenceReconcileInterval);
                }

                try
                {
                    await Task.Delay(Constants.SmartPlug.PresenceReconcileInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            if (subscription is not null)
                await subscription.DisposeAsync();
        }
    }

    private async Task OnPresenceAsync(string routingKey, ReadOnlyMemory<byte> body)
    {
        if (!driver.TryReadPresence(routingKey, body.Span, out var username, out var online)
            || SmartPlugAccount.GamingPCId(username) is not { } gamingPCId)
            return;

        using var scope = scopeFactory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<SmartPlugRepository>();
        var changed = online
            ? await repository.MarkOnlineAsync(gamingPCId, null)
            : await repository.MarkOfflineAsync(gamingPCId, null);

        if (changed)
            logger.LogInformation("Smart plug of GamingPC {GamingPCId} is {Presence}", gamingPCId, online ? "online" : "offline");
    }

    /// <summary>
    /// A connected plug is online, a plug that was online and is not connected is offline; a plug whose state changed
    /// while the broker was asked is left as it is.
    /// </summary>
    private async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        using var scope = scopeFactory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<SmartPlugRepository>();
        var since = DateTime.UtcNow;
        var connected = await scope.ServiceProvider.GetRequiredService<SmartPlugBrokerAccounts>()
            .GetConnectedUsernamesAsync(cancellationToken);

        foreach (var plug in await repository.GetPlugsAsync(cancellationToken))
        {
            if (connected.Contains(SmartPlugAccount.Username(plug.GamingPCId)))
                await repository.MarkOnlineAsync(plug.GamingPCId, since, cancellationToken);
            else if (plug.State is SmartPlugState.ONLINE or SmartPlugState.READY)
                await repository.MarkOfflineAsync(plug.GamingPCId, since, cancellationToken);
        }
    }
}
