/*
 * Defines a MediatR request that carries an agent id and expects a Guid result.
 */
using MediatR;

namespace JalnoNia.Web.Service.Commands.BareMetal;

using System.ComponentModel.DataAnnotations;

public class MaintenanceAndRestartSessionCommand : IRequest<Guid>
{
  public string AgentId { get; }

  public MaintenanceAndRestartSessionCommand(string agentId)
  {
    this.AgentId = agentId;
  }
}
