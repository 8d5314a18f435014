/*
 * Defines a MediatR request that carries an agent id, and its handler. The handler asks
 * AgentCommandDispatchService to send that agent one AgentMessage of type DisableUWF and returns
 * the Guid that the dispatch call yields.
 */
using JalnoNia._Bus.Model;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands.BareMetal;

using System.ComponentModel.DataAnnotations;

public class DisableUWFCommand : IRequest<Guid>
{
  public string AgentId { get; }

  public DisableUWFCommand(string agentId)
  {
    this.AgentId = agentId;
  }
}

public class DisableUWFCommandHandler : IRequestHandler<DisableUWFCommand, Guid>
{
  private AgentCommandDispatchService dispatchService;

  public DisableUWFCommandHandler(AgentCommandDispatchService dispatchService)
  {
    this.dispatchService = dispatchService;    
  }

  public async Task<Guid> Handle(DisableUWFCommand request, CancellationToken cancellationToken)
  {
    return await dispatchService.SendCommandAsync(request.AgentId, new []{new AgentMessage()
    {
      // The type is sent as the enum member's name, so renaming that member changes the string the
      // agent receives.
      Type = AgentCommandType.DisableUWF.ToString()
    }}, cancellationToken);
  }
}
