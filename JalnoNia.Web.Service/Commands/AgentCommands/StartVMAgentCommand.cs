/*
 * A MediatR request asks one agent to start a VM, and its handler forwards it. The handler wraps
 * the StartVMInputDto, converted into a parameter dictionary by InputDtoConverter, in one
 * AgentMessage typed with the string form of AgentCommandType.StartVM. It sends that message
 * through RpcService.CallAsync to the agent named by AgentId and returns the resulting
 * AgentCommandResult array.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class StartVMAgentCommand(string agentId, StartVMInputDto @params) : IRequest<AgentCommandResult[]>
{
    public string AgentId { get; } = agentId;
    public StartVMInputDto Params { get; } = @params;
}

public class StartVMAgentCommandHandler(RpcService rpcService) : IRequestHandler<StartVMAgentCommand, AgentCommandResult[]>
{
    public async Task<AgentCommandResult[]> Handle(StartVMAgentCommand request, CancellationToken cancellationToken)
    {
        return await rpcService.CallAsync(request.AgentId, [
            new AgentMessage
            {
                Type = AgentCommandType.StartVM.ToString(),
                Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
            }
        ], cancellationToken);
    }
}
