/*
 * Turns VM create and delete requests into agent commands dispatched through MediatR. Each command
 * carries an agent id and an input DTO. Its handler wraps the DTO in a one-element AgentMessage
 * array: the command kind becomes Type, and InputDtoConverter flattens the DTO's properties into
 * Params. The handler passes this array to AgentCommandDispatchService.SendCommandAsync with the
 * cancellation token and returns the Guid from that call unchanged.
 */
using System;
using System.Threading.Tasks;
using JalnoNia._Common.Dto;

using MediatR;
using MediatR.Pipeline;
using JalnoNia.Web.Service.Services;
using JalnoNia._Bus.Model;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// An immutable request: the agent id and parameters are set once in the constructor and only read
/// by CreateVMAgentCommandHandler.
/// </summary>
public class CreateVMAgentCommand : IRequest<Guid>
{
    public CreateVMAgentCommand(string agentId, CreateVMInputDto @params)
    {
        AgentId = agentId;
        Params = @params;
    }

    public string AgentId { get; }
    public CreateVMInputDto Params { get; }
}

public class CreateVMAgentCommandHandler : IRequestHandler<CreateVMAgentCommand, Guid>
{
    private AgentCommandDispatchService dispatchService;

    public CreateVMAgentCommandHandler(AgentCommandDispatchService dispatchService)
    {
        this.dispatchService = dispatchService;
    }

    public async Task<Guid> Handle(CreateVMAgentCommand request, CancellationToken cancellationToken)
    {
        var messages = new AgentMessage[]
        {
            new AgentMessage {
                // ToString on an enum member yields its name, so Type is the literal text
                // "CREATE_VM".
                Type = AgentCommandType.CREATE_VM.ToString(),
                Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
            }
        };
        // The agent id is passed on untouched, and neither it nor the DTO is checked here.
        return await dispatchService.SendCommandAsync(request.AgentId, messages, cancellationToken);
    }
}

public class DeleteVMAgentCommand : IRequest<Guid>
{
    public DeleteVMAgentCommand(string agentId, DeleteVMInputDto @params)
    {
        AgentId = agentId;
        Params = @params;
    }

    public string AgentId { get; }
    public DeleteVMInputDto Params { get; }
}

public class DeleteVMAgentCommandHandler : IRequestHandler<DeleteVMAgentCommand, Guid>
{
    private AgentCommandDispatchService dispatchService;

    public DeleteVMAgentCommandHandler(AgentCommandDispatchService dispatchService)
    {
        this.dispatchService = dispatchService;
    }

    public async Task<Guid> Handle(DeleteVMAgentCommand request, CancellationToken cancellationToken)
    {
        var messages = new AgentMessage[]
        {
            new AgentMessage {
                // Same message shape as the create handler; only Type differs, here the text
                // "DELETE_VM".
                Type = AgentCommandType.DELETE_VM.ToString(),
                Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)
            }
        };
        return await dispatchService.SendCommandAsync(request.AgentId, messages, cancellationToken);
    }
}
