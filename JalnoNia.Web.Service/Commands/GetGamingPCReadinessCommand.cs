/*
 * Reports whether a gaming PC may be submitted by combining stored state. It reads the agent's
 * online flag, the rig's NetBird IP and state, the platform from the rig's hardware report, and
 * the smart plug's state and config check. It only reads repositories and sends no commands.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults.NetBird;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Security;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.SmartPlugs;
using MediatR;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// A GamingPC that can both be provisioned (has a usable GamingRig) and
/// plugged in (SmartPlug Connected).
/// </summary>
public class GetGamingPCReadinessCommand(string gamingPCId) : IRequest<GamingPCReadinessResult>
{
    public string GamingPCId { get; } = gamingPCId;
}

public class GamingPCReadinessResult
{
    public bool AgentOnline { get; set; }
    public bool OnVpn { get; set; }
    public bool SetUp { get; set; }

    /// <summary>
    /// Defaults to UNKNOWN with no hardware, so a result built without a report keeps that
    /// platform.
    /// </summary>
    public JalnoNia.Web.Service.Services.BareMetalReports.RigPlatform Platform { get; set; } =
        new(JalnoNia.Web.Service.Services.BareMetalReports.RigPlatformKind.UNKNOWN, null);

    public bool SmartPlugConnected { get; set; }

    /// <summary>
    /// True only when every flag holds and the platform counts as a gaming PC.
    /// </summary>
    public bool CanSubmit => AgentOnline && OnVpn && SetUp && Platform.IsGamingPC && SmartPlugConnected;
}

public class GetGamingPCReadinessCommandHandler : IRequestHandler<GetGamingPCReadinessCommand, GamingPCReadinessResult>
{
    private IUnitOfWork _unitOfWork;
    private IOptions<SmartPlugBrokerOptions> _smartPlugOptions;

    public GetGamingPCReadinessCommandHandler(IUnitOfWork unitOfWork, IOptions<SmartPlugBrokerOptions> smartPlugOptions)
    {
        _unitOfWork = unitOfWork;
        _smartPlugOptions = smartPlugOptions;
    }

    private GamingPCRepository gamingPcRepository => _unitOfWork.GetRepository<GamingPCRepository>();

    private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

    public async Task<GamingPCReadinessResult> Handle(GetGamingPCReadinessCommand request,
        CancellationToken cancellationToken)
    {
        var gamingPc = await gamingPcRepository.FindAsync(request.GamingPCId, cancellationToken: cancellationToken);

        if (gamingPc == null)
        {
            throw new GamingPCNotFoundException();
        }

        // The rig may be null; OnVpn and SetUp then become false, and Platform passes null to
        // RigPlatform.From.
        var gamingRig = await gamingRigRepository.FindByGamingPcIdAsync(gamingPc.Id, cancellationToken);

        var smartPlugRepository = _unitOfWork.GetRepository<SmartPlugRepository>();

        // The plug may be null; the property pattern below then fails and the plug counts as not
        // connected.
        var plug = await smartPlugRepository.FindPlugAsync(gamingPc.Id, cancellationToken);

        // Any rig state except ERROR counts as set up. The hardware report's root JSON element is
        // deserialized into RigHardware. && binds tighter than ||, so with RequireSmartPlug on the
        // plug must be ONLINE or READY, have a config check time, and report no blocking issues.
        return new GamingPCReadinessResult
        {
            AgentOnline = gamingPc.Agent.Online,
            OnVpn = !string.IsNullOrWhiteSpace(gamingRig?.NetBirdIp),
            SetUp = gamingRig != null && gamingRig.State != GamingRigState.ERROR,
            Platform = JalnoNia.Web.Service.Services.BareMetalReports.RigPlatform.From(
                gamingRig?.HardwareReport == null
                    ? null
                    : System.Text.Json.JsonSerializer.Deserialize<JalnoNia._Bus.Model.RigHardware>(
                        gamingRig.HardwareReport.RootElement)),
            // With enforcement off the plug check never blocks.
            SmartPlugConnected = !_smartPlugOptions.Value.RequireSmartPlug ||
                                 plug is { State: SmartPlugState.ONLINE or SmartPlugState.READY } &&
                                 plug.ConfigCheckedAt.HasValue &&
                                 !SmartPlugConfigIssues.AnyBlocking(plug.ConfigIssues)
        };
    }
}
