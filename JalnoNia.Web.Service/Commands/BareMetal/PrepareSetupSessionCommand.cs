/*
 * Request carrying the agent id for a setup-session command, answered with a Guid.
 */
using MediatR;

namespace JalnoNia.Web.Service.Commands.BareMetal;

public class PrepareSetupSessionCommand : IRequest<Guid>
{
    public PrepareSetupSessionCommand(string agentId)
    {
        AgentId = agentId;
    }

    public string AgentId { get; }
}
