using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using JalnoNia.Web.Infrastructure.Notifications;
using JalnoNia.Web.Infrastructure.Repositories;

namespace JalnoNia.Web.Service.SmartPlugs;

/// Delivers waiting smart plug resets. Listens for committed smart_plug_reset_datachange
/// and also sweeps the database on a timer, so a reset that committed before the process
/// came up is still delivered.
public class SmartPlugResetProcessor(
    IServiceScopeFactory serviceScopeFactory,
    IConfiguration configuration,
    ILogger<SmartPlugResetProcessor> logger)
    : DatabaseNotificationListener(configuration, logger) {
    private readonly IServiceScopeFactory scopeFactory = serviceScopeFactory;

    /// Wakeups are coalesced; a reset the notification missed is found by the timer within
    /// the interval.
    public const string Channel = "smart_plug_reset_datachange";

    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly ConcurrentDictionary<string, bool> inFlight = new();

    protected override IReadOnlyCollection<string> Channels { get; } = [Channel];

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        await Task.WhenAll(
            base.ExecuteAsync(stoppingToken),
            SweepAsync(stoppingToken));
    }

    protected override Task OnNotificationAsync(Npgsql.NpgsqlNotificationEventArgs e, CancellationToken cancellationToken) {
        Wake();
        return Task.CompletedTask;
    }

    public override void Dispose() {
        wake.Dispose();
        base.Dispose();
    }

    /// One waiter is enough — the release count holds a single permit.
    private void Wake() {
        try {
            wake.Release();
        } catch (Exception e) when (e is SemaphoreFullException or ObjectDisposedException) {
            // The permit is already there, or the process is stopping.
        }
    }

    private async Task SweepAsync(CancellationToken stoppingToken) {
        while (!stoppingToken.IsCancellationRequested) {
            var wait = _Common.Constants.Constants.SmartPlug.PendingSweepInterval;

            try {
                var nextEarliest = await DispatchDueAsync(stoppingToken);

                if (nextEarliest is { } earliest) {
                    var until = earliest - DateTime.UtcNow;

                    wait = until < wait ? until > MinimumWait ? until : MinimumWait : wait;
                }
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception e) {
                // A failed sweep is retried on the next interval.
                Logger.LogError(e, "Looking for waiting smart plug resets failed");
            }

            try {
                await wake.WaitAsync(wait, stoppingToken);
            } catch (OperationCanceledException) {
                break;
            }
        }
    }

    /// Hands the due resets to background dispatches and reports the next retry time.
    private async Task<DateTime?> DispatchDueAsync(CancellationToken stoppingToken) {
        List<string> dueResetIds;
        DateTime? nextEarliest;

        // A scope only to read the list; every delivery brings its own, so one failure
        // cannot hold up the rest.
        using (var scope = scopeFactory.CreateScope()) {
            var repository = scope.ServiceProvider.GetRequiredService<SmartPlugRepository>();

            (dueResetIds, nextEarliest) = await repository.GetDueAsync(DateTime.UtcNow, stoppingToken);
        }

        foreach (var resetId in dueResetIds) {
            if (!inFlight.TryAdd(resetId, true)) {
                continue;
            }

            // The sweep must keep looking while an earlier delivery is still running;
            // the next pass skips anything already in flight.
            _ = Task.Run(() => DeliverAsync(resetId, stoppingToken), CancellationToken.None);
        }

        return nextEarliest;
    }

    private async Task DeliverAsync(string resetId, CancellationToken stoppingToken) {
        try {
            using var scope = scopeFactory.CreateScope();

            await scope.ServiceProvider.GetRequiredService<SmartPlugResetDelivery>()
                .DeliverAsync(resetId, stoppingToken);
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
            Logger.LogInformation("Smart plug reset {ResetId} left waiting as the process stops", resetId);
        } catch (Exception e) {
            Logger.LogError(e, "Delivering smart plug reset {ResetId} failed; it stays waiting for the next sweep",
                resetId);
        } finally {
            inFlight.TryRemove(resetId, out _);

            // Let the sweep look again for what is due.
            Wake();
        }
    }

    /// Below this a delayed resume would turn into a busy loop.
    private static readonly TimeSpan MinimumWait = TimeSpan.FromMilliseconds(200);
}
