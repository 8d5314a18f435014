/*
 * Wraps an agent id and a system-disk template input DTO as a MediatR request. The handler
 * flattens the DTO's properties into a parameter dictionary and sends it as a single
 * SyncSystemDiskTemplate message to that agent over the RPC service. It returns the call's result
 * array unchanged and passes the cancellation token through.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class SyncSystemDiskTemplateAgentCommand : IRequest<AgentCommandResult[]>
{
    public SyncSystemDiskTemplateAgentCommand(string agentId, SyncSystemDiskTemplateInputDto @params)
    {
        AgentId = agentId;
        Params = @params;
    }

    public string AgentId { get; }
    public SyncSystemDiskTemplateInputDto Params { get; }
}

public class SyncSystemDiskTemplateAgentCommandHandler : IRequestHandler<SyncSystemDiskTemplateAgentCommand, AgentCommandResult[]>
{
    RpcService _rpcService;
    public SyncSystemDiskTemplateAgentCommandHandler(RpcService rpcService)
    {
        _rpcService = rpcService;
    }

    public async Task<AgentCommandResult[]> Handle(SyncSystemDiskTemplateAgentCommand request, CancellationToken cancellationToken)
    {
        return await _rpcService.CallAsync(request.AgentId, [
                new AgentMessage()
                {
                    // The message type is the enum member's name as text, so a renamed member
                    // changes the type the agent receives.
                    Type = AgentCommandType.SyncSystemDiskTemplate.ToString(),
                    Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
                }
        ], cancellationToken);
    }
}
