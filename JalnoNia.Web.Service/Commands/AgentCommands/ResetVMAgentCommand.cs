/*
 * A MediatR request asks one agent to reset a VM, and its handler dispatches it. It builds one
 * AgentMessage whose Type is AgentCommandType.ResetVM as a string and whose Params are the
 * converted input DTO. Unlike the start, stop, status and password handlers here, it calls
 * AgentCommandDispatchService.SendCommandAsync rather than RpcService. It returns the Guid from
 * that call instead of an AgentCommandResult array.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class ResetVMAgentCommand(string agentId, ResetVMInputDto @params) : IRequest<Guid>
{
    public string AgentId { get; } = agentId;
    public ResetVMInputDto Params { get; } = @params;
}

public class ResetVMAgentCommandHandler(AgentCommandDispatchService dispatchService) : IRequestHandler<ResetVMAgentCommand, Guid>
{
    public async Task<Guid> Handle(ResetVMAgentCommand request, CancellationToken cancellationToken)
    {
        return await dispatchService.SendCommandAsync(request.AgentId, [
            new AgentMessage
            {
                Type = AgentCommandType.ResetVM.ToString(),
                Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
            }
        ], cancellationToken);
    }
}
