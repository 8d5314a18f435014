/*
 * Sends the same MaintenanceAndRestartSession command type as the maintenance handler, but set up
 * for a setup session. It works from the gaming PC rather than a rig, lists no games and never
 * sends the configured Steam password. It asks for the SetupSession finish action. The PC's state
 * is set to SETUP_SESSION before dispatch, and the dispatcher's command id is returned.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.Dto;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Security;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Options;
using JalnoNia.Web.Service.Services;
using MediatR;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands.BareMetal;

public class PrepareSetupSessionCommandHandler : IRequestHandler<PrepareSetupSessionCommand, Guid>
{
    private readonly AgentCommandDispatchService _dispatchService;
    private readonly IOptions<MaintenanceOptions> _maintenanceOptions;
    private readonly GamingPCRepository _gamingPCRepository;

    public PrepareSetupSessionCommandHandler(
        AgentCommandDispatchService dispatchService,
        IOptions<MaintenanceOptions> maintenanceOptions,
        GamingPCRepository gamingPCRepository)
    {
        _dispatchService = dispatchService;
        _maintenanceOptions = maintenanceOptions;
        _gamingPCRepository = gamingPCRepository;
    }

    public async Task<Guid> Handle(PrepareSetupSessionCommand request, CancellationToken cancellationToken)
    {
        // Only the PC is needed, not a rig, and a missing PC fails with GamingPCNotFoundException.
        var gamingPC = await _gamingPCRepository.FindAsync(request.AgentId, cancellationToken: cancellationToken)
                       ?? throw new GamingPCNotFoundException();

        // The Steam password entry is always the encrypted text "SteamPassword". GameIds is empty,
        // and no RemoveUnselectedGames key is sent.
        var parameters = new Dictionary<string, string>
        {
            { "SteamCmdPath", _maintenanceOptions.Value.SteamCMDPath },
            { "SteamUser", _maintenanceOptions.Value.SteamUser },
            { "SteamPassword", SecretProtector.Encrypt("SteamPassword") },
            { "GameIds", string.Empty },
            { "DefaultVncPassword", SecretProtector.Encrypt(gamingPC.DefaultVncPassword) },
            { "DefaultGamerPassword", SecretProtector.Encrypt(gamingPC.DefaultGamerPassword) },
            { "FinishAction", MaintenanceFinishAction.SetupSession.Name }
        };
        // The page-file key is added only when a size is set, as in the maintenance handler.
        if (gamingPC.PageFileSizeMb is { } pageFileMb)
        {
            parameters["PageFileSizeMb"] = PageFileSize.ToParam(pageFileMb);
        }

        // Set before dispatch, so the entity already carries SETUP_SESSION if the send throws.
        gamingPC.State = GamingPCState.SETUP_SESSION;

        return await _dispatchService.SendCommandAsync(
            request.AgentId,
            new AgentMessage
            {
                Type = AgentCommandType.MaintenanceAndRestartSession.ToString(),
                Params = parameters
            },
            cancellationToken);
    }
}
