/*
 * Sends a test command to one agent over RPC and returns the agent's results, turning a timeout
 * into the service's own exception.
 */
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Service.Services;
using JalnoNia._Bus.Model;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Holds the target agent id and the test input for the handler.
/// </summary>
public class TestAgentCommand : IRequest<AgentCommandResult[]>
{
    private readonly string agentId;
    private readonly TestInputDto @params;

    public TestAgentCommand(string agentId, TestInputDto @params)
    {
        this.agentId = agentId;
        this.@params = @params;
    }

    public string AgentId => agentId;
    public TestInputDto Params => @params;
}

public class TestAgentCommandHandler : IRequestHandler<TestAgentCommand, AgentCommandResult[]>
{
    private readonly RpcService rpcService;

    public TestAgentCommandHandler(RpcService rpcService)
    {
        this.rpcService = rpcService;
    }

    public async Task<AgentCommandResult[]> Handle(TestAgentCommand request, CancellationToken cancellationToken)
    {
        try
        {
            // Sends a single message whose Type is the Test enum name and whose Params are the
            // input's properties as a dictionary. WaitAsync stops waiting after five minutes or on
            // cancellation.
            return await rpcService.CallAsync(request.AgentId, new AgentMessage[]
                {
                    new AgentMessage
                    {
                        Type = AgentCommandType.Test.ToString(),
                        Params = InputDtoConverter.CreateDictFromObjProperties(request.Params),
                    }
                },
                cancellationToken
            ).WaitAsync(TimeSpan.FromMinutes(5), cancellationToken);
        }
        catch (TimeoutException)
        {
            // A timeout surfaces as TimeoutException and is rethrown as ServiceTimeoutException;
            // cancellation is not caught.
            throw new ServiceTimeoutException();
        }
    }
}
