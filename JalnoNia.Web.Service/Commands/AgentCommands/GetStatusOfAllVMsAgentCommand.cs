/*
 * A MediatR request asks one agent for the status of all its VMs, and its handler serves it. The
 * handler builds a single AgentMessage. Its Type is the string form of
 * AgentCommandType.GetStatusOfAllVMs, and its Params come from the input DTO through
 * InputDtoConverter.CreateDictFromObjProperties. It passes that one-message array to
 * RpcService.CallAsync for the given agent Id and returns the AgentCommandResult array from that
 * call.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class GetStatusOfAllVMsAgentCommand(string agentId, GetStatusOfAllVMsInputDto @params) : IRequest<AgentCommandResult[]>
{
    public string AgentId { get; } = agentId;
    public GetStatusOfAllVMsInputDto Params { get; } = @params;
}

public class GetStatusOfAllVMsAgentCommandHandler(RpcService rpcService) : IRequestHandler<GetStatusOfAllVMsAgentCommand, AgentCommandResult[]>
{
    public async Task<AgentCommandResult[]> Handle(GetStatusOfAllVMsAgentCommand request, CancellationToken cancellationToken)
    {
        return await rpcService.CallAsync(request.AgentId, [
            new AgentMessage
            {
                Type = AgentCommandType.GetStatusOfAllVMs.ToString(),
                Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
            }
        ], cancellationToken);
    }
}
