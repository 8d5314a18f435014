/*
 * Wraps an agent id and a GPU-report input DTO as a MediatR request. The handler turns the DTO's
 * properties into a parameter dictionary and sends one ReportGPUs message to that agent over the
 * RPC service. It returns the call's result array unchanged and passes the cancellation token
 * through.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class ReportGPUsAgentCommand : IRequest<AgentCommandResult[]>
{
    public ReportGPUsAgentCommand(string agentId, ReportGPUsInputDto @params)
    {
        AgentId = agentId;
        Params = @params;
    }

    public string AgentId { get; }
    public ReportGPUsInputDto Params { get; }
}

public class ReportGPUsAgentCommandHandler : IRequestHandler<ReportGPUsAgentCommand, AgentCommandResult[]>
{
    RpcService _rpcService;
    public ReportGPUsAgentCommandHandler(RpcService rpcService)
    {
        _rpcService = rpcService;
    }

    public async Task<AgentCommandResult[]> Handle(ReportGPUsAgentCommand request, CancellationToken cancellationToken)
    {
        return await _rpcService.CallAsync(request.AgentId, [
                new AgentMessage()
                {
                    // The message type is the enum member's name, so renaming the member changes
                    // the type text the agent gets.
                    Type = AgentCommandType.ReportGPUs.ToString(),
                    Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
                }
        ], cancellationToken);
    }
}
