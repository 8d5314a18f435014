using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands.BareMetal;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.SmartPlugs;

/// <summary>
/// Keeps a gaming rig out of the offer while its machine's smart plug cannot power-cycle it (when
/// <see cref="SmartPlugBrokerOptions.RequireSmartPlug"/> is on), and lets it in once the plug passes its check; as
/// the physical display gate does for displays.
/// </summary>
public class SmartPlugOfferGate(
    IUnitOfWork unitOfWork,
    IMediator mediator,
    IOptions<SmartPlugBrokerOptions> options,
    ILogger<SmartPlugOfferGate> logger)
{
    /// <summary>The event log metadata that marks a hold (its reason) and its release (empty).</summary>
    private const string HoldKey = "smartPlugHold";

    private bool Enforced => options.Value.RequireSmartPlug;

    private GamingRigRepository gamingRigRepository => unitOfWork.GetRepository<GamingRigRepository>();

    /// <summary>Why the machine's smart plug keeps it from being offered, or null when nothing does.</summary>
    public async Task<string?> WhyNotOfferableAsync(string gamingPCId, CancellationToken cancellationToken)
    {
        if (!Enforced)
            return null;

        var plug = await unitOfWork.GetRepository<SmartPlugRepository>().FindPlugAsync(gamingPCId, cancellationToken);
        if (plug is null)
            return "it has no smart plug";

        if (plug.State is SmartPlugState.INITIALIZING or SmartPlugState.OFFLINE)
            return "its smart plug is not connected to our broker";

        if (plug.ConfigCheckedAt is null)
            return "its smart plug's settings have not been checked yet";

        if (SmartPlugConfigIssues.AnyBlocking(plug.ConfigIssues))
            return "its smart plug's settings are wrong: " + string.Join(" ",
                plug.ConfigIssues.Where(SmartPlugConfigIssues.IsBlocking).Select(SmartPlugConfigIssues.Describe));

        return null;
    }

    /// <summary>Logs and records in the rig's event log that the rig is not offered, and why.</summary>
    public async Task RecordHeldAsync(GamingRig gamingRig, string why, CancellationToken cancellationToken)
    {
        logger.LogWarning("Gaming rig {GamingRigId} finished maintenance but is not offered: {Why}", gamingRig.Id, why);

        await AddEventLogAsync(gamingRig, EventLogSeverity.WARNING,
            $"The machine is not offered to gamers: {why}. It is offered once its smart plug passes its check.",
            why, cancellationToken);
    }

    /// <summary>
    /// Finishes the maintenance of a rig held back for its smart plug once the plug passes: the rig's password is
    /// set, as when nothing held it. Returns whether it did.
    /// </summary>
    public async Task<bool> ReleaseHeldRigAsync(string gamingPCId, CancellationToken cancellationToken)
    {
        if (!Enforced || await WhyNotOfferableAsync(gamingPCId, cancellationToken) is not null)
            return false;

        var hold = await unitOfWork.GetRepository<EventLogRepository>().GetLatestWithMetadataAsync(gamingPCId, HoldKey, cancellationToken);
        if (string.IsNullOrEmpty(hold?.Metadata.First(m => m.Key == HoldKey).Value))
            return false;

        // Where the EnableWdac result left it.
        var gamingRig = await gamingRigRepository.FindByGamingPcIdAsync(gamingPCId, cancellationToken);
        if (gamingRig is null || gamingRig.State != GamingRigState.AVAILABLE)
            return false;

        await mediator.Send(new SetupPasswordCommand(gamingPCId), cancellationToken);
        gamingRig.LastUpdate = DateTime.UtcNow;

        logger.LogInformation("Smart plug of gaming rig {GamingRigId} passed its check; the rig is offered again", gamingRig.Id);
        await AddEventLogAsync(gamingRig, EventLogSeverity.INFO,
            "The smart plug passed its check; the machine is offered to gamers again.", string.Empty, cancellationToken);
        return true;
    }

    private Task<EventLog> AddEventLogAsync(GamingRig gamingRig, EventLogSeverity severity, string description,
        string hold, CancellationToken cancellationToken) =>
        gamingRigRepository.AddEventLogAsync(new EventLog
        {
            Severity = severity,
            Created = DateTime.UtcNow,
            Description = description,
            GamingRigId = gamingRig.Id,
            GamingPCId = gamingRig.GamingPCId,
            Metadata = [new Metadata { Key = HoldKey, Value = hold }]
        }, cancellationToken);
}
