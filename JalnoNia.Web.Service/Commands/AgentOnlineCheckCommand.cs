using MediatR;

namespace JalnoNia.Web.Service.Commands;

/// <summary>Periodic tick that detects gaming agents whose connection went away without a clean close.</summary>
public class AgentOnlineCheckCommand : IRequest
{
}
