/*
 * Wraps an agent id and a games-disk template input DTO as a MediatR request. The handler flattens
 * the DTO's properties into a parameter dictionary and sends it in one SyncGamesDiskTemplate
 * message to that agent through the RPC service. The call's result array is returned unchanged,
 * and the cancellation token is passed through.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class SyncGamesDiskTemplateAgentCommand : IRequest<AgentCommandResult[]>
{
    public SyncGamesDiskTemplateAgentCommand(string agentId, SyncGamesDiskTemplateInputDto @params)
    {
        AgentId = agentId;
        Params = @params;
    }

    public string AgentId { get; }
    public SyncGamesDiskTemplateInputDto Params { get; }
}

public class SyncGamesDiskTemplateAgentCommandHandler : IRequestHandler<SyncGamesDiskTemplateAgentCommand, AgentCommandResult[]>
{
    RpcService _rpcService;
    public SyncGamesDiskTemplateAgentCommandHandler(RpcService rpcService)
    {
        _rpcService = rpcService;
    }

    public async Task<AgentCommandResult[]> Handle(SyncGamesDiskTemplateAgentCommand request, CancellationToken cancellationToken)
    {
        return await _rpcService.CallAsync(request.AgentId, [
                new AgentMessage()
                {
                    // The enum member's name becomes the message type, so renaming the member
                    // changes what the agent is sent.
                    Type = AgentCommandType.SyncGamesDiskTemplate.ToString(),
                    Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
                }
        ], cancellationToken);
    }
}
