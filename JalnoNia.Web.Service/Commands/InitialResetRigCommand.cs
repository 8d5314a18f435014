using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Service.Commands.BareMetal;
using JalnoNia.Web.Service.SmartPlugs;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Recovers a rig in one of two strengths: an agent reset, or a smart plug power-cycle
    /// followed by the same agent reset.
    /// </summary>
    public class InitialResetRigCommand : IRequest<GamingPC>
    {
        public InitialResetRigCommand(GamingPC gamingPC, RigRecovery recovery = RigRecovery.AgentReset)
        {
            GamingPC = gamingPC;
            Recovery = recovery;
        }

        public GamingPC GamingPC { get; }

        /// <summary>How far to go: <see cref="RigRecovery.AgentReset"/> or
        /// <see cref="RigRecovery.HardReset"/>.</summary>
        public RigRecovery Recovery { get; }

        // Audit fields for the plug reset requested under a hard reset.
        public SmartPlugResetReason ResetReason { get; init; } = SmartPlugResetReason.AGENT_NOT_RESPONDING;
        public string RequestedBy { get; init; } = "system";
        public string? GamingSessionId { get; init; }
    }

    /// <summary>
    /// Sets the PC to RESETTING in memory only. No save happens here, so the caller must persist
    /// it.
    /// </summary>
    public class InitialResetRigCommandHandler : IRequestHandler<InitialResetRigCommand, GamingPC>
    {
        public InitialResetRigCommandHandler(IMediator mediator)
        {
            _mediator = mediator;
        }

        private IMediator _mediator { get; set; }

        public async Task<GamingPC> Handle(InitialResetRigCommand request, CancellationToken cancellationToken)
        {
            request.GamingPC.State = GamingPCState.RESETTING;

            if (request.Recovery == RigRecovery.HardReset)
            {
                // The plug reset is requested before the UWF disable. Both paths end with the same
                // DisableUWFCommand.
                await _mediator.Send(new RequestSmartPlugResetCommand(request.GamingPC.Id, request.ResetReason,
                    request.RequestedBy, request.GamingSessionId), cancellationToken);
                await _mediator.Send(new DisableUWFCommand(request.GamingPC.Id), cancellationToken);
            }
            else
            {
                await _mediator.Send(new DisableUWFCommand(request.GamingPC.Id), cancellationToken);
            }

            return request.GamingPC;
        }
    }
}
