/*
 * Request carrying the agent id for a password setup, answered with a Guid.
 */
using MediatR;

namespace JalnoNia.Web.Service.Commands.BareMetal;

public class SetupPasswordCommand : IRequest<Guid>
{
    public SetupPasswordCommand(string agentId)
    {
        AgentId = agentId;
    }

    public string AgentId { get; }
}
