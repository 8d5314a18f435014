using MediatR;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Issues a short-lived enrollment token for a single GamingPC. The agent
/// receives it embedded in the conf (AMQP-shaped) and uses it as the AMQP
/// password.
/// </summary>
public class IssueGamingPCEnrollmentTokenCommand(string gamingPCId) : IRequest<string>
{
    /// <summary>
    /// The token is scoped to this one GamingPC.
    /// </summary>
    public string GamingPCId { get; } = gamingPCId;
}
