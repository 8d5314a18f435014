using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Service.Commands.BareMetal;

namespace JalnoNia.Web.Service.Commands;

using System.Threading;
using System.Threading.Tasks;
using MediatR;

/// <summary>
/// Sends a listed, idle machine through the reset chain so it is offered again once it finishes,
/// and answers whether it did. Used by <see cref="SetGamingPCPauseCommandHandler"/> when the last
/// pause comes off.
/// </summary>
public class ReturnGamingPCToOfferCommand : IRequest<bool>
{
    public GamingPC GamingPC { get; }

    public ReturnGamingPCToOfferCommand(GamingPC gamingPC)
    {
        GamingPC = gamingPC;
    }
}

public class ReturnGamingPCToOfferCommandHandler : IRequestHandler<ReturnGamingPCToOfferCommand, bool>
{
    /// <summary>
    /// Only AVAILABLE counts as idle. Add states here to let more of them return to offer.
    /// </summary>
    private static readonly GamingPCState[] Idle = [GamingPCState.AVAILABLE];

    private readonly IMediator _mediator;

    public ReturnGamingPCToOfferCommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<bool> Handle(ReturnGamingPCToOfferCommand request, CancellationToken cancellationToken)
    {
        // Unlisted or non-idle machines answer false and nothing is sent.
        if (!request.GamingPC.IsListed || !Idle.Contains(request.GamingPC.State))
            return false;

        // Agent reset only, with no plug power-cycle. True means the reset command was sent.
        await _mediator.Send(new InitialResetRigCommand(request.GamingPC, RigRecovery.AgentReset), cancellationToken);

        return true;
    }
}
