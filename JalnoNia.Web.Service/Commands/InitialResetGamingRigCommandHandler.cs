/*
 * Starts a gaming rig reset by marking the passed rig RESETTING with a fresh LastUpdate. Then,
 * depending on the requested recovery, it either asks for a smart plug power cycle followed by
 * disabling UWF on the rig's PC, or only disables UWF. The rig is changed in memory and returned;
 * this handler does not save it.
 */
using System;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Service.Commands.BareMetal;
using JalnoNia.Web.Service.SmartPlugs;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

public class InitialResetGamingRigCommand : IRequest<GamingRig>
{
    public InitialResetGamingRigCommand(GamingRig gamingRig,
        RigRecovery recovery = RigRecovery.AgentReset)
    {
        GamingRig = gamingRig;
        Recovery = recovery;
    }

    public GamingRig GamingRig { get; }
    public RigRecovery Recovery { get; }
    /// <summary>
    /// Reason, requester and session id are used only for the smart plug request, so they have no
    /// effect with the default AgentReset recovery.
    /// </summary>
    public SmartPlugResetReason ResetReason { get; init; } = SmartPlugResetReason.AGENT_NOT_RESPONDING;
    public string RequestedBy { get; init; } = "system";
    public string? GamingSessionId { get; init; }
}

public class InitialResetGamingRigCommandHandler
    : IRequestHandler<InitialResetGamingRigCommand, GamingRig>
{
    private IMediator _mediator;

    public InitialResetGamingRigCommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }
    public async Task<GamingRig> Handle(
        InitialResetGamingRigCommand request,
        CancellationToken cancellationToken)
    {

        request.GamingRig.State = GamingRigState.RESETTING;
        request.GamingRig.LastUpdate = DateTime.UtcNow;

        if (request.Recovery == RigRecovery.HardReset)
        {
            // The plug reset request is sent before DisableUWFCommand, so an exception from it
            // stops the handler before UWF is touched.
            await _mediator.Send(new RequestSmartPlugResetCommand(
                    request.GamingRig.GamingPCId,
                    request.ResetReason,
                    request.RequestedBy,
                    request.GamingSessionId
                ), cancellationToken);

            await _mediator.Send(new DisableUWFCommand(request.GamingRig.GamingPCId), cancellationToken);
        }
        else
        {
            await _mediator.Send(new DisableUWFCommand(request.GamingRig.GamingPCId), cancellationToken);
        }

        return request.GamingRig;
    }
}
