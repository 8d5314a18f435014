using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.SmartPlugs.Legacy;
using Constants = JalnoNia._Common.Constants.Constants;

namespace JalnoNia.Web.Service.SmartPlugs;

/// <summary>
/// Delivers one waiting smart plug reset: claims it while it is due, looks at the machine, has the plug cut the
/// power for <see cref="Constants.SmartPlug.OffTimePerReset"/> (through the Shelly cloud for a plug known there only),
/// and marks the reset done, or waits to try again, or gives it up.
/// </summary>
public class SmartPlugResetDelivery(
    IUnitOfWork unitOfWork,
    ISmartPlugDriver driver,
    LegacyShellyCloudReset legacyCloudReset,
    ILogger<SmartPlugResetDelivery> logger)
{
    private SmartPlugRepository repository => unitOfWork.GetRepository<SmartPlugRepository>();

    public Task DeliverAsync(string resetId, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var now = DateTime.UtcNow;

            // Held for the rest of the transaction; null when another instance has it or it is no longer due.
            var reset = await repository.ClaimDueAsync(resetId, now, cancellationToken);
            if (reset is null)
                return;

            var plug = await repository.FindPlugAsync(reset.GamingPCId!, cancellationToken);
            if (plug is null)
            {
                await FinishAsync(reset, SmartPlugResetState.FAILED, "The machine has no smart plug.", cancellationToken);
                return;
            }

            var machine = await repository.GetMachineStateAsync(plug.GamingPCId, reset.Created, cancellationToken);
            if (machine.State is null)
            {
                await FinishAsync(reset, SmartPlugResetState.CANCELLED, "The machine was deleted.", cancellationToken);
                return;
            }

            if (machine.SessionStartedSince)
            {
                await FinishAsync(reset, SmartPlugResetState.CANCELLED,
                    "A gaming session started on the machine after the reset was requested.", cancellationToken);
                return;
            }

            if (plug.ConsecutiveResets >= Constants.SmartPlug.MaxConsecutiveResets)
            {
                await FinishAsync(reset, SmartPlugResetState.FAILED,
                    $"The machine did not come back after {plug.ConsecutiveResets} resets; it needs looking at.", cancellationToken);
                return;
            }

            reset.Attempts++;
            reset.LastAttemptAt = now;

            var offFor = Constants.SmartPlug.OffTimePerReset;
            var result = plug.DeviceId is null && !string.IsNullOrWhiteSpace(plug.LegacyCloudId)
                ? await legacyCloudReset.ResetAsync(plug, offFor, cancellationToken)
                : await driver.PowerCycleAsync(plug, offFor, cancellationToken);

            if (result.Succeeded)
            {
                plug.ConsecutiveResets++;
                plug.LastResetAt = now;
                await FinishAsync(reset, SmartPlugResetState.DONE,
                    $"The smart plug cut the machine's power for {offFor.TotalSeconds:0} s (reset {plug.ConsecutiveResets}/{Constants.SmartPlug.MaxConsecutiveResets}).",
                    cancellationToken);
                return;
            }

            reset.Error = Limit(result.Error);
            if (now - reset.Created >= Constants.SmartPlug.DeliveryDeadline)
            {
                await FinishAsync(reset, SmartPlugResetState.FAILED,
                    $"The smart plug reset was given up after {reset.Attempts} attempts: {result.Error}", cancellationToken);
                return;
            }

            reset.NextAttemptAt = DateTime.UtcNow + (reset.Attempts < Constants.SmartPlug.QuickDeliveryAttempts
                ? Constants.SmartPlug.DeliveryRetryInterval
                : Constants.SmartPlug.SlowDeliveryRetryInterval);
            logger.LogWarning("Smart plug reset {ResetId} attempt {Attempt} failed: {Error}; tried again at {NextAttemptAt}",
                reset.Id, reset.Attempts, result.Error, reset.NextAttemptAt);
        }, cancellationToken);

    private async Task FinishAsync(SmartPlugReset reset, SmartPlugResetState state, string description,
        CancellationToken cancellationToken)
    {
        reset.State = state;
        reset.CompletedAt = DateTime.UtcNow;
        if (state != SmartPlugResetState.DONE)
            reset.Error = Limit(description);

        logger.Log(state == SmartPlugResetState.FAILED ? LogLevel.Error : LogLevel.Information,
            "Smart plug reset {ResetId} of GamingPC {GamingPCId}: {State}, {Description}", reset.Id, reset.GamingPCId, state, description);

        await repository.AddEventLogAsync(new EventLog
        {
            Severity = state == SmartPlugResetState.FAILED ? EventLogSeverity.CRITICAL : EventLogSeverity.INFO,
            Created = DateTime.UtcNow,
            Description = description,
            GamingPCId = reset.GamingPCId,
            GamingSessionId = reset.GamingSessionId,
            GamingRigId = await unitOfWork.GetRepository<GamingRigRepository>().FindIdByGamingPcIdAsync(reset.GamingPCId!, cancellationToken)
        }, cancellationToken);
    }

    /// <summary>The error column holds 1000 characters.</summary>
    private static string? Limit(string? error) => error?.Length > 1000 ? error[..1000] : error;
}
