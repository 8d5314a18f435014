/*
 * Wraps an agent id and an assigned-devices input DTO as a MediatR request. The handler flattens
 * the DTO's properties into a parameter dictionary and sends it in a single ListAssignedDevices
 * message to that agent through the RPC service. The call's result array is returned unchanged and
 * the cancellation token is passed through.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class ListAssignedDevicesAgentCommand : IRequest<AgentCommandResult[]>
{
    public ListAssignedDevicesAgentCommand(string agentId, ListAssignedDevicesInputDto @params)
    {
        AgentId = agentId;
        Params = @params;
    }

    public string AgentId { get; }
    public ListAssignedDevicesInputDto Params { get; }
}

public class ListAssignedDevicesAgentCommandHandler : IRequestHandler<ListAssignedDevicesAgentCommand, AgentCommandResult[]>
{
    RpcService _rpcService;
    public ListAssignedDevicesAgentCommandHandler(RpcService rpcService)
    {
        _rpcService = rpcService;
    }

    public async Task<AgentCommandResult[]> Handle(ListAssignedDevicesAgentCommand request, CancellationToken cancellationToken)
    {
        return await _rpcService.CallAsync(request.AgentId, [
                new AgentMessage()
                {
                    // The enum member's name is used as the message type text, so a renamed member
                    // changes what the agent is sent.
                    Type = AgentCommandType.ListAssignedDevices.ToString(),
                    Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
                }
        ], cancellationToken);
    }
}
