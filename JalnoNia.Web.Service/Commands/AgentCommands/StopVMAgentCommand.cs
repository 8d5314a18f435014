/*
 * A MediatR request asks one agent to stop a VM, and its handler forwards it. The handler follows
 * the same pattern as the start command: one AgentMessage whose Type is AgentCommandType.StopVM as
 * a string and whose Params come from the StopVMInputDto through InputDtoConverter. That message
 * goes to RpcService.CallAsync for AgentId, and the call's AgentCommandResult array is returned
 * unchanged.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class StopVMAgentCommand(string agentId, StopVMInputDto @params) : IRequest<AgentCommandResult[]>
{
    public string AgentId { get; } = agentId;
    public StopVMInputDto Params { get; } = @params;
}

public class StopVMAgentCommandHandler(RpcService rpcService) : IRequestHandler<StopVMAgentCommand, AgentCommandResult[]>
{
    public async Task<AgentCommandResult[]> Handle(StopVMAgentCommand request, CancellationToken cancellationToken)
    {
        return await rpcService.CallAsync(request.AgentId, [
            new AgentMessage
            {
                Type = AgentCommandType.StopVM.ToString(),
                Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
            }
        ], cancellationToken);
    }
}
