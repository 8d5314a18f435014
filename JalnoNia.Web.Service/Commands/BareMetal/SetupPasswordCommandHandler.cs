/*
 * Generates a random password and sends it encrypted to the agent in a SetupPassword command. It
 * stores the password as given as the rig's VncPassword and returns the dispatcher's command id.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Security;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Generators;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands.BareMetal;

public class SetupPasswordCommandHandler : IRequestHandler<SetupPasswordCommand, Guid>
{
    private readonly AgentCommandDispatchService _dispatchService;
    private readonly GamingRigRepository _gamingRigRepository;

    public SetupPasswordCommandHandler(AgentCommandDispatchService dispatchService,
        GamingRigRepository gamingRigRepository)
    {
        _dispatchService = dispatchService;
        _gamingRigRepository = gamingRigRepository;
    }

    public async Task<Guid> Handle(SetupPasswordCommand request, CancellationToken cancellationToken)
    {
        // The password is generated before the rig lookup, so one is made even when the lookup
        // then throws.
        var newPassword = GamingRigPasswordGenerator.GenerateRandomPassword();

        var gamingRig = await _gamingRigRepository.FindByGamingPcIdAsync(request.AgentId, cancellationToken)
                        ?? throw new GamingRigNotFoundException();

        var agentMessage = new AgentMessage
        {
            Type = AgentCommandType.SetupPassword.ToString(),
            Params = new Dictionary<string, string>
            {
                { "NewPassword", SecretProtector.Encrypt(newPassword) }
            }
        };

        // The rig keeps the password as generated, while the message carries only the encrypted
        // form. This assignment comes before the send, so it stands even if dispatch throws.
        gamingRig.VncPassword = newPassword;

        var commandId = await _dispatchService.SendCommandAsync(request.AgentId, agentMessage, cancellationToken);

        return commandId;
    }
}
