/*
 * A MediatR request asks one agent to reset an administrator password, and its handler carries it
 * out. The handler turns the request into a one-element AgentMessage array. The message Type is
 * the string form of AgentCommandType.ResetAdministratorPassword, and its Params are the
 * ResetAdministratorPasswordInputDto converted by InputDtoConverter. The array goes to
 * RpcService.CallAsync with the agent Id and the cancellation token, and the handler returns
 * whatever result array that call yields.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class ResetAdministratorPasswordAgentCommand(string agentId, ResetAdministratorPasswordInputDto @params) : IRequest<AgentCommandResult[]>
{
    public string AgentId { get; } = agentId;
    public ResetAdministratorPasswordInputDto Params { get; } = @params;
}

public class ResetAdministratorPasswordAgentCommandHandler(RpcService rpcService) : IRequestHandler<ResetAdministratorPasswordAgentCommand, AgentCommandResult[]>
{
    public async Task<AgentCommandResult[]> Handle(ResetAdministratorPasswordAgentCommand request, CancellationToken cancellationToken)
    {
        return await rpcService.CallAsync(request.AgentId, [
            new AgentMessage
            {
                Type = AgentCommandType.ResetAdministratorPassword.ToString(),
                Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
            }
        ], cancellationToken);
    }
}
