/*
 * Wraps an agent id and a system-report input DTO as a MediatR request. The handler flattens the
 * DTO's properties into a parameter dictionary and puts it in one agent message whose type is the
 * GetSytemReport command name. It sends that message to the agent through the injected RPC service
 * and returns the call's result array as is, passing the cancellation token through.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class CreateSystemReportAgentCommand : IRequest<AgentCommandResult[]>
{
    public CreateSystemReportAgentCommand(string agentId, CreateSystemReportInputDto @params)
    {
        AgentId = agentId;
        Params = @params;
    }

    public string AgentId { get; }
    public CreateSystemReportInputDto Params { get; }
}

public class CreateSystemReportAgentCommandHandler : IRequestHandler<CreateSystemReportAgentCommand, AgentCommandResult[]>
{
    RpcService _rpcService;
    public CreateSystemReportAgentCommandHandler(RpcService rpcService)
    {
        _rpcService = rpcService;
    }

    public async Task<AgentCommandResult[]> Handle(CreateSystemReportAgentCommand request, CancellationToken cancellationToken)
    {
        return await _rpcService.CallAsync(request.AgentId, [
                new AgentMessage()
                {
                    // The enum member's name is the message type, so renaming the member changes
                    // the text the agent receives.
                    Type = AgentCommandType.GetSytemReport.ToString(),
                    Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
                }
        ], cancellationToken);
    }
}
