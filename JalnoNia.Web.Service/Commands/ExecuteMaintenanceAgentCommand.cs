/*
 * Turns a maintenance request into a single ExecuteMaintenance agent message and hands it to
 * AgentCommandDispatchService, returning the Guid that the dispatch service gives back.
 */
using JalnoNia.Web.Service.Services;
using JalnoNia._Bus.Model;
using JalnoNia._Common.Dto;
using MediatR;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoNia.Web.Service.Commands
{
    public class ExecuteMaintenanceAgentCommand(string agentId, ExecuteMaintenanceInputDto @params) : IRequest<Guid>
    {
        public string AgentId { get; } = agentId;
        public ExecuteMaintenanceInputDto Params { get; } = @params;
    }

    public class ExecuteMaintenanceAgentCommandHandler : IRequestHandler<ExecuteMaintenanceAgentCommand, Guid>
    {
        #region Member Variables
        private readonly AgentCommandDispatchService dispatchService;
        #endregion

        public ExecuteMaintenanceAgentCommandHandler(AgentCommandDispatchService dispatchService)
        {
            this.dispatchService = dispatchService;
        }

        public async Task<Guid> Handle(ExecuteMaintenanceAgentCommand request, CancellationToken cancellationToken)
        {
            // The array holds one message whose Type is the enum member's name. ParamsArray gets
            // one property dictionary per entry in VMsToReset, so two VMs give two dictionaries
            // and an empty VMsToReset gives an empty ParamsArray.
            return await dispatchService.SendCommandAsync(request.AgentId, new AgentMessage[] {
                new AgentMessage
                {
                    Type = AgentCommandType.ExecuteMaintenance.ToString(),
                    ParamsArray = request.Params.VMsToReset
                        .Select(dto => InputDtoConverter.CreateDictFromObjProperties(dto))
                        .ToArray()
                }
            }, cancellationToken);
        }
    }
}
