/*
 * Applies a hoster's edits to a gaming PC and, when a rig is linked to it, to that rig. The PC
 * lookup and the note length are checked first. Inside a transaction, the rig's hourly price and
 * installed games change only when the request carries them, and each change writes an event log.
 * The disk-space check runs before the new game list is stored, because it compares against the
 * rig's current games. After saving, the handler publishes an UpdateGamingPCEvent and returns the
 * PC.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using JalnoNia.Web.Service.Games;
using JalnoNia._Bus.Model;
using JalnoNia._Common.Exceptions;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class UpdateHosterMachineCommandHandler : IRequestHandler<UpdateHosterMachineCommand, GamingPC>
{
    private IUnitOfWork UnitOfWork { get; }
    private IMediator Mediator { get; }

    private GamingPCRepository gamingPcRepository => UnitOfWork.GetRepository<GamingPCRepository>();

    private GamingRigRepository gamingRigRepository => UnitOfWork.GetRepository<GamingRigRepository>();

    private GameRepository gameRepository => UnitOfWork.GetRepository<GameRepository>();

    public UpdateHosterMachineCommandHandler(
        IUnitOfWork unitOfWork,
        IMediator mediator
    )
    {
        UnitOfWork = unitOfWork;
        Mediator = mediator;
    }

    public async Task<GamingPC> Handle(UpdateHosterMachineCommand request, CancellationToken cancellationToken)
    {
        GamingPC gamingPc = await gamingPcRepository.FindAsync(request.Id, false, cancellationToken) ??
                            throw new GamingPCNotFoundException();

        // This is checked before any change or transaction, so a note over 30 characters leaves
        // the PC untouched; exactly 30 passes.
        if (request.InternalNote.Length > 30)
        {
            throw new MachineNameTooLongException(30);
        }

        gamingPc.InternalNote = request.InternalNote;
        gamingPc.LastUpdate = DateTime.UtcNow;

        return await UnitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingPcRepository.Update(gamingPc, cancellationToken);

            GamingRig? gamingRig = await gamingRigRepository.FindByGamingPcIdAsync(gamingPc.Id, cancellationToken);
            if (gamingRig != null)
            {
                // A null price leaves the current one as is, and an equal price writes no log.
                // Example: an old price of null and a new price of 120 logs from unset to 120.
                if (request.CreditPricePerHour != null)
                {
                    int? previousPrice = gamingRig.CreditPricePerHour;
                    if (previousPrice != request.CreditPricePerHour)
                    {
                        gamingRig.CreditPricePerHour = request.CreditPricePerHour;
                        gamingRig.LastUpdate = DateTime.UtcNow;
                        await gamingRigRepository.AddEventLogAsync(new EventLog
                        {
                            Severity = Domain.Enums.EventLogSeverity.INFO,
                            GamingRigId = gamingRig.Id,
                            GamingPCId = gamingPc.Id,
                            Description = $"The hoster changed the price from {previousPrice?.ToString() ?? "unset"} to {request.CreditPricePerHour} credits/hour.",
                            Created = DateTime.UtcNow
                        }, cancellationToken);
                    }
                }


                if(request.InstalledGames!=null)
                {
                    // Except is lazy: it yields the requested ids that are not already installed,
                    // without duplicates. Example: installed A and B with a request of B, C, C
                    // gives C. It is enumerated again by the unavailability check and
                    // EnsureDiskSpaceAsync, so both must run before SetInstalledGames replaces the
                    // list, or it would yield nothing.
                    IEnumerable<string?> addedGameIds = request.InstalledGames.Except(
                        gamingRig.GamingRigGames.Select(grg => grg.GameId));
                    List<string> unavailableAdded = await gameRepository.ListUnavailableIdsAsync(addedGameIds, cancellationToken);
                    // Only newly added ids are checked, so games that are already installed stay
                    // selectable even if they have since become unavailable.
                    if (unavailableAdded.Count > 0)
                    {
                        throw new GameNotAvailableException(unavailableAdded);
                    }

                    await EnsureDiskSpaceAsync(gamingRig, request.InstalledGames, addedGameIds, cancellationToken);

                    gamingRig.SetInstalledGames(request.InstalledGames);
                    gamingRig.LastUpdate = DateTime.UtcNow;

                    await gamingRigRepository.AddEventLogAsync(new EventLog
                    {
                        Severity = Domain.Enums.EventLogSeverity.INFO,
                        GamingRigId = gamingRig.Id,
                        GamingPCId = gamingPc.Id,
                        Description = $"The hoster set the games for this machine ({request.InstalledGames.Length} selected).",
                        Created = DateTime.UtcNow
                    }, cancellationToken);
                }

                gamingRigRepository.Update(gamingRig, cancellationToken);
            }

            await UnitOfWork.SaveChangesAsync(cancellationToken);

            // The event is published inside the transaction callback after SaveChangesAsync, so
            // subscribers run after the changes are written.
            await Mediator.Publish(new UpdateGamingPCEvent(gamingPc.Id), cancellationToken);

            return gamingPc;
        }, cancellationToken);
    }

    /// <summary>
    /// Throws NotEnoughDiskSpaceException when newly added games would not fit on the system drive.
    /// It returns without checking when nothing is added or when the hardware report yields no
    /// system drive.
    /// </summary>
    private async Task EnsureDiskSpaceAsync(GamingRig gamingRig, string[] selectedGameIds, IEnumerable<string> addedGameIds,
        CancellationToken cancellationToken)
    {
        string[] addedGameIdList = addedGameIds.ToArray();
        if (addedGameIdList.Length == 0)
        {
            return;
        }

        RigDrive? systemDrive = GameDiskSpace.SystemDrive(GameDiskSpace.Deserialize(gamingRig.HardwareReport));
        if (systemDrive == null)
        {
            return;
        }

        // These are games currently installed but left out of the selection, and their space
        // counts as freed. The query is read before SetInstalledGames, so it reflects the old
        // list.
        IEnumerable<Game> removed = gamingRig.GamingRigGames
            .Where(grg => !selectedGameIds.Contains(grg.GameId)).Select(grg => grg.Game);

        long addedBytes =
            GameDiskSpace.TotalBytes(await gameRepository.ListByIdsAsync(addedGameIdList, false, cancellationToken), 53687091200L);
        long freedBytes = GameDiskSpace.TotalBytes(removed, 0L);
        // The constant is reserved out of free plus freed space, and the result is clamped at
        // zero. When free plus freed space is below the constant, any added game with a nonzero
        // size fails the check.
        long projectedFreeBytes = Math.Max(0, systemDrive.FreeBytes + freedBytes - 107374182400L);

        if (addedBytes > projectedFreeBytes)
        {
            throw new NotEnoughDiskSpaceException(GameDiskSpace.ToGb(addedBytes), GameDiskSpace.ToGb(projectedFreeBytes));
        }
    }
}
