/*
 * Decides the next step of a gaming PC's initial setup from one report of check results. It ends
 * the setup and sends each rig's reset, asks for a restart, or stops asking once the restart
 * counter is spent. Agent.SetupRestarts carries the count between reports. AdvanceAsync never
 * calls SaveChangesAsync itself; its state, counter and event log changes wait in the shared unit
 * of work for a save.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.Commands.BareMetal;
using JalnoNia.Web.Service.Health;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Moves a gaming PC through its initial setup from the checks its agent reports: the setup's own checks (those
/// only we can fix, see <see cref="HosterCheckCatalog"/>) all passing end the setup and send the rig through its
/// reset to the offer; one failing restarts the machine, up to <see cref="MaxRestarts"/> times
/// (RetryInitialSetupCommand starts the count over).
/// </summary>
public class InitialSetupAdvancer
{
    public const int MaxRestarts = 5;

    private readonly IUnitOfWork unitOfWork;
    private readonly IMediator mediator;
    private readonly ILogger<InitialSetupAdvancer> logger;

    public InitialSetupAdvancer(IUnitOfWork unitOfWork, IMediator mediator, ILogger<InitialSetupAdvancer> logger)
    {
        this.unitOfWork = unitOfWork;
        this.mediator = mediator;
        this.logger = logger;
    }

    public async Task AdvanceAsync(string agentId, Dictionary<string, bool> performedChecks, CancellationToken cancellationToken)
    {
        var gamingPCRepository = unitOfWork.GetRepository<GamingPCRepository>();
        var gamingPC = await gamingPCRepository.GetTrackedAsync(agentId, cancellationToken);
        // Only a PC in SETUP_SESSION is advanced. A report for an unknown agent, or for a PC in
        // any other state, is ignored without logging.
        if (gamingPC is null || gamingPC.State != GamingPCState.SETUP_SESSION)
        {
            return;
        }

        // Check names the catalog does not know are dropped here, along with the hoster-fixable
        // ones.
        var setupChecks = performedChecks
            .Where(check => HosterCheckCatalog.Find(check.Key) is { HosterFixable: false })
            .ToList();
        // A report without any of the setup's own checks changes nothing, so a report of
        // hoster-fixable checks alone neither ends nor restarts the setup.
        if (setupChecks.Count == 0)
        {
            return;
        }

        var failing = setupChecks.Where(check => !check.Value).Select(check => check.Key).ToList();
        if (failing.Count == 0)
        {
            gamingPC.State = GamingPCState.AVAILABLE;
            // The counter goes back to zero on success, so a later setup of the same PC starts
            // counting afresh.
            gamingPC.Agent.SetupRestarts = 0;
            gamingPC.LastUpdate = DateTime.UtcNow;
            // Each rig gets its own InitialResetGamingRigCommand, sent one after another. An
            // exception from one command stops the rest.
            foreach (var gamingRig in await gamingPCRepository.GetGamingRigsAsync(gamingPC.Id, cancellationToken))
            {
                await mediator.Send(new InitialResetGamingRigCommand(gamingRig), cancellationToken);
            }

            logger.LogInformation("Initial setup of gaming PC {GamingPCId} finished; resetting its rig.", gamingPC.Id);
            await AddEventLogAsync(gamingPC, EventLogSeverity.INFO,
                "Initial setup finished: the machine restarts and is offered after its reset.", cancellationToken);
            return;
        }

        // With the counter at MaxRestarts or above, the failure is only logged. No restart is
        // sent, no event log is added and the counter stays.
        if (gamingPC.Agent.SetupRestarts >= MaxRestarts)
        {
            logger.LogWarning("Initial setup of gaming PC {GamingPCId} still failing after {Restarts} restarts: {Failing}",
                gamingPC.Id, gamingPC.Agent.SetupRestarts, string.Join(", ", failing));
            return;
        }

        // Traced with MaxRestarts 5: counters 0 to 4 pass the check above and become 1 to 5. The
        // failure that raises it to 5 is logged as WARNING, and the next failing report stops at
        // that check.
        gamingPC.Agent.SetupRestarts++;
        gamingPC.LastUpdate = DateTime.UtcNow;
        await mediator.Send(new DisableUWFCommand(gamingPC.Id), cancellationToken);

        await AddEventLogAsync(gamingPC, gamingPC.Agent.SetupRestarts < MaxRestarts ? EventLogSeverity.INFO : EventLogSeverity.WARNING,
            $"Initial setup not finished ({string.Join(", ", failing)}): restarting the machine ({gamingPC.Agent.SetupRestarts}/{MaxRestarts}).",
            cancellationToken);
    }

    /// <summary>
    /// Builds an EventLog for the PC, stamped with the current UTC time, and hands it to the
    /// repository's AddEventLogAsync.
    /// </summary>
    private Task<EventLog> AddEventLogAsync(GamingPC gamingPC, EventLogSeverity severity, string description, CancellationToken cancellationToken) =>
        unitOfWork.GetRepository<GamingPCRepository>().AddEventLogAsync(new EventLog
        {
            Severity = severity,
            Created = DateTime.UtcNow,
            Description = description,
            GamingPCId = gamingPC.Id
        }, cancellationToken);
}
