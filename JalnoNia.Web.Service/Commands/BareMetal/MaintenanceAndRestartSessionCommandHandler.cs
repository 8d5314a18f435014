/*
 * Builds the parameters for a maintenance-and-restart command from the rig found by the agent's PC
 * id and from MaintenanceOptions. It then hands them to the dispatch service and returns the
 * command id it yields. The configured Steam password is encrypted and sent only when
 * CanSendSteamPswdAsync allows it. Smart-plug parameters are merged in last and override any
 * same-named keys. The rig's state is set to RESETTING on the loaded entity before the send.
 */
using System.Linq;
using JalnoNia._Bus.Model;
using JalnoNia._Common.Dto;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Security;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Options;
using JalnoNia.Web.Service.Services;
using JalnoNia.Web.Service.SmartPlugs;
using MediatR;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands.BareMetal;

/// <summary>
/// Sends the maintenance-and-restart steam_automation command to the agent, with the rig's
/// selected games, the default VNC and gamer passwords, and a request to remove games that are
/// no longer selected. The rig is then marked as maintaining.
/// </summary>
public class MaintenanceAndRestartSessionCommandHandler : IRequestHandler<MaintenanceAndRestartSessionCommand, Guid>
{
    private readonly AgentCommandDispatchService _dispatchService;
    private readonly IOptions<MaintenanceOptions> _maintenanceOptions;
    private readonly GamingRigRepository _gamingRigRepository;
    private readonly GamingPCRepository _gamingPCRepository;
    private readonly AgentQueueService _agentQueues;
    private readonly SmartPlugMaintenanceSteps _smartPlugSteps;

    public MaintenanceAndRestartSessionCommandHandler(
        AgentCommandDispatchService dispatchService,
        IOptions<MaintenanceOptions> maintenanceOptions,
        GamingRigRepository gamingRigRepository,
        GamingPCRepository gamingPCRepository,
        AgentQueueService agentQueues,
        SmartPlugMaintenanceSteps smartPlugSteps)
    {
        _dispatchService = dispatchService;
        _maintenanceOptions = maintenanceOptions;
        _gamingRigRepository = gamingRigRepository;
        _gamingPCRepository = gamingPCRepository;
        _agentQueues = agentQueues;
        _smartPlugSteps = smartPlugSteps;
    }

    /// <summary>
    /// Reads the options value on each access instead of storing it in the constructor.
    /// </summary>
    private MaintenanceOptions MaintenanceOptions => _maintenanceOptions.Value;

    public async Task<Guid> Handle(
        MaintenanceAndRestartSessionCommand request,
        CancellationToken cancellationToken)
    {
        // The agent id is used as the gaming PC id. A missing rig stops the command before any
        // parameters are built or sent.
        var gamingRig = await _gamingRigRepository.FindByGamingPcIdAsync(request.AgentId, cancellationToken)
                        ?? throw new GamingRigNotFoundException();

        var canSendSteamAccess = await CanSendSteamPswdAsync(request.AgentId, cancellationToken);
        // GameIds joins the rig's selected game ids with commas, e.g. games 12 and 40 give
        // "12,40", and no games give an empty string. FinishAction is Hold when the PC has
        // MaintenanceHold set, otherwise GoLive. When the Steam check fails, the SteamPassword
        // entry still exists but carries the encrypted text "SteamPassword".
        var parameters = new Dictionary<string, string>
        {
            { "SteamCmdPath", MaintenanceOptions.SteamCMDPath },
            { "SteamUser", MaintenanceOptions.SteamUser },
            {
                "SteamPassword",
                canSendSteamAccess
                    ? SecretProtector.Encrypt(MaintenanceOptions.SteamPassword)
                    : SecretProtector.Encrypt("SteamPassword")
            },
            {
                "GameIds",
                string.Join(",", gamingRig.GamingRigGames.Select(grg => grg.GameId))
            },
            { "RemoveUnselectedGames", "true" },
            { "DefaultVncPassword", SecretProtector.Encrypt(gamingRig.GamingPC.DefaultVncPassword) },
            { "DefaultGamerPassword", SecretProtector.Encrypt(gamingRig.GamingPC.DefaultGamerPassword) },
            {
                "FinishAction",
                (gamingRig.GamingPC.MaintenanceHold ? MaintenanceFinishAction.Hold : MaintenanceFinishAction.GoLive).Name
            }
        };
        // PageFileSizeMb is added only when the PC has a size set; otherwise the key is absent.
        if (gamingRig.GamingPC.PageFileSizeMb is { } pageFileMb)
        {
            parameters["PageFileSizeMb"] = PageFileSize.ToParam(pageFileMb);
        }

        // Indexer assignment lets smart-plug entries replace keys already set above instead of
        // throwing on duplicates.
        foreach (var (key, value) in await _smartPlugSteps.GetParamsAsync(gamingRig.GamingPC, cancellationToken))
        {
            parameters[key] = value;
        }

        // The state change comes before dispatch, so it is already applied to the entity if
        // SendCommandAsync throws.
        gamingRig.State = GamingRigState.RESETTING;

        var commandId = await _dispatchService.SendCommandAsync(
            request.AgentId,
            new AgentMessage
            {
                Type = AgentCommandType.MaintenanceAndRestartSession.ToString(),
                Params = parameters
            },
            cancellationToken);

        return commandId;
    }

    /// <summary>
    /// Returns true only when the PC exists, is APPROVED, has SteamUpdateEnabled, and its agent
    /// queue has at most one consumer. This is a separate PC lookup from the rig's GamingPC.
    /// </summary>
    private async Task<bool> CanSendSteamPswdAsync(
        string agentId,
        CancellationToken cancellationToken)
    {
        var gamingPC = await _gamingPCRepository.FindAsync(agentId, cancellationToken: cancellationToken);

        if (gamingPC is null ||
            gamingPC.ListingState != GamingPCListingState.APPROVED ||
            !gamingPC.SteamUpdateEnabled)
        {
            return false;
        }

        var consumerCount = await _agentQueues.GetConsumerCountAsync(agentId, cancellationToken);

        // A consumer count of 0 or 1 passes, while 2 or more fails.
        return consumerCount <= 1;
    }
}
