using JalnoNia.Web.Service.Health;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Services.BareMetalReports;
using JalnoNia.Web.Service.WindowsLicenses;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Starts the maintenance reset that extends a rig's Windows evaluation once a rearm is due.
/// </summary>
public class StartWindowsRearmMaintenanceCommand : IRequest<MediatR.Unit>
{
    public StartWindowsRearmMaintenanceCommand(string gamingPCId)
    {
        GamingPCId = gamingPCId;
    }

    public string GamingPCId { get; }
}

/// <summary>
/// Re-checks the PC under its row lock and starts the rearm maintenance. It does nothing if the PC
/// is gone or no longer qualifies.
/// </summary>
public class StartWindowsRearmMaintenanceCommandHandler : IRequestHandler<StartWindowsRearmMaintenanceCommand, MediatR.Unit>
{
    public StartWindowsRearmMaintenanceCommandHandler(ILogger<StartWindowsRearmMaintenanceCommandHandler> logger,
        IUnitOfWork unitOfWork, IMediator mediator)
    {
        _logger = logger;
        _unitOfWork = unitOfWork;
        _mediator = mediator;
    }

    private ILogger<StartWindowsRearmMaintenanceCommandHandler> _logger { get; set; }
    private IUnitOfWork _unitOfWork { get; set; }
    private IMediator _mediator { get; set; }
    private GamingPCRepository gamingPCRepository => _unitOfWork.GetRepository<GamingPCRepository>();

    /// <summary>
    /// The shape a rig needs for the maintenance to apply: available, online and not paused.
    /// </summary>
    private static bool Eligible(GamingPC gamingPC) =>
        gamingPC.State == GamingPCState.AVAILABLE
        && gamingPC.Agent.Online
        && !gamingPC.IsPaused;

    public async Task<MediatR.Unit> Handle(StartWindowsRearmMaintenanceCommand request, CancellationToken cancellationToken)
    {
        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            GamingPC gamingPC = await gamingPCRepository.GetForUpdateAsync(request.GamingPCId, cancellationToken);
            if (gamingPC is null)
                return;

            // Re-read under the lock: the rig's state and the recorded license may have moved
            // since the rig was picked.
            WindowsLicenseRecord? license = WindowsLicenseRecord.Read(gamingPC.Agent);
            // Qualifies lets a missing WindowsLicenseRearmed result pass. Only a recorded false
            // stops the maintenance.
            if (license is null || !Qualifies(gamingPC, license))
                return;

            _logger.LogInformation("Gaming PC [{GamingPCId}]: Windows evaluation ends {ExpiresAt:o} with {RearmsLeft} rearms left; starting the maintenance that extends it.",
                gamingPC.Id, license.ExpiresAt, license.RearmsLeft);

            // The reset command returns the PC to use from here on. The log entry takes its id
            // from that instance.
            gamingPC = await _mediator.Send(new InitialResetRigCommand(gamingPC), cancellationToken);

            await gamingPCRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = $"Maintenance requested to extend the Windows evaluation, which ends {license.ExpiresAt:yyyy-MM-dd HH:mm} UTC ({license.RearmsLeft} rearms left).",
                GamingPCId = gamingPC.Id
            }, cancellationToken);

            // One save writes the reset's changes and the log entry together, inside the lock.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

        return MediatR.Unit.Value;
    }

    /// <summary>
    /// The rig is eligible, its evaluation is due for a rearm, and no failed rearm is recorded for it.
    /// </summary>
    public static bool Qualifies(GamingPC gamingPC, WindowsLicenseRecord license) =>
        Eligible(gamingPC)
        && license is { RearmDue: true }
        && RigCheckResults.ReadResult(gamingPC, "WindowsLicenseRearmed") != false;
}
