/*
 * Keeps GamingPC listings in step with gamer bans. On GamerBannedEvent, the first handler loads
 * the gamer's PCs through HosterRepository, logs each one's current listing state under a shared
 * metadata key and sets it to BANNED. On GamerUnbannedEvent, the second handler finds each banned
 * PC's latest ban entry and reads the earlier state back from that key, or from the description.
 * It then restores that state. Both update PCs in one batch, save once, and return without saving
 * when no PC changes.
 */
using System.Text.RegularExpressions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Events;

// When a gamer is banned, every GamingPC hosted by that same gamer is banned as well.
public class BanHosterGamingPCsOnGamerBannedHandler : INotificationHandler<GamerBannedEvent>
{
    /// <summary>
    /// Links the two handlers: the ban handler writes the pre-ban state under this key and
    /// PreviousListingState reads it back, so changing it makes older entries fall back to parsing
    /// the description.
    /// </summary>
    internal const string PreviousListingStateKey = "previousListingState";

    private IUnitOfWork unitOfWork;

    public BanHosterGamingPCsOnGamerBannedHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    private HosterRepository hosterRepository => unitOfWork.GetRepository<HosterRepository>();
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();

    public async Task Handle(GamerBannedEvent notification, CancellationToken cancellationToken)
    {
        var pcs = await hosterRepository.GetGamingPCsByGamerIdAsync(notification.GamerId, cancellationToken);

        // Already-banned PCs are skipped, so a repeated ban neither logs again nor overwrites
        // their recorded pre-ban state with BANNED.
        var affected = pcs.Where(pc => pc.ListingState != GamingPCListingState.BANNED).ToList();
        if (affected.Count == 0)
        {
            return;
        }

        foreach (var gamingPC in affected)
        {
            // The log entry is built before the state changes, so both the description and the
            // metadata capture the old listing state.
            await gamingPcRepository.AddEventLogAsync(
                new Domain.EventLog
                {
                    Severity = EventLogSeverity.WARNING,
                    GamingPCId = gamingPC.Id,
                    Description = $"Listing state {gamingPC.ListingState} -> {GamingPCListingState.BANNED} (owning gamer was banned).",
                    Metadata = new List<Metadata> { new Metadata { Key = PreviousListingStateKey, Value = gamingPC.ListingState.ToString() } },
                    Created = DateTime.UtcNow
                }, cancellationToken);

            gamingPC.ListingState = GamingPCListingState.BANNED;
            gamingPC.LastUpdate = DateTime.UtcNow;
        }

        // One batched Update for every changed PC, then a single SaveChangesAsync for the whole
        // batch.
        gamingPcRepository.Update(affected.ToArray());

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}

// When a gamer is unbanned, restore the GamingPCs of his/her hosters back to the listing state they had
// before the ban (taken from the recorded BAN eventlog). GamingPCs that are already back online are left untouched.
public partial class RestoreHosterGamingPCsOnGamerUnbannedHandler : INotificationHandler<GamerUnbannedEvent>
{
    private IUnitOfWork unitOfWork;

    public RestoreHosterGamingPCsOnGamerUnbannedHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    private HosterRepository hosterRepository => unitOfWork.GetRepository<HosterRepository>();
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();
    private EventLogRepository eventLogRepository => unitOfWork.GetRepository<EventLogRepository>();

    public async Task Handle(GamerUnbannedEvent notification, CancellationToken cancellationToken)
    {
        var pcs = await hosterRepository.GetGamingPCsByGamerIdAsync(notification.GamerId, cancellationToken);

        var restored = new List<GamingPC>();
        foreach (var gamingPC in pcs.Where(pc => pc.ListingState == GamingPCListingState.BANNED))
        {
            var banEntry = await eventLogRepository.GetLatestListingBanAsync(gamingPC.Id, cancellationToken);
            var previous = PreviousListingState(banEntry);
            // Having no ban entry, an unreadable previous state, or a recorded previous state of
            // BANNED all leave the PC banned and write no log entry.
            if (previous is null || previous.Value == GamingPCListingState.BANNED)
            {
                continue;
            }

            await gamingPcRepository.AddEventLogAsync(
                new Domain.EventLog
                {
                    Severity = EventLogSeverity.INFO,
                    GamingPCId = gamingPC.Id,
                    Description = $"Listing state {GamingPCListingState.BANNED} -> {previous} (owning gamer was unbanned).",
                    ManagerFullName = notification.ManagerFullName,
                    Created = DateTime.UtcNow
                }, cancellationToken);

            gamingPC.ListingState = previous.Value;
            gamingPC.LastUpdate = DateTime.UtcNow;
            restored.Add(gamingPC);
        }

        // When nothing was restored, no Update or save is issued.
        if (restored.Count == 0)
        {
            return;
        }

        gamingPcRepository.Update(restored.ToArray());

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }

    // Prefer the structured metadata written by the GamingPC ban handler, falling back to
    // the description of the entry in case it was recorded elsewhere.
    private static GamingPCListingState? PreviousListingState(Domain.EventLog? banEntry)
    {
        if (banEntry is null)
        {
            return null;
        }

        // Structured metadata wins; the description is parsed only when no pair with the shared
        // key exists.
        var text = banEntry.Metadata.FirstOrDefault(m => m.Key == BanHosterGamingPCsOnGamerBannedHandler.PreviousListingStateKey)?.Value;
        if (text is null && banEntry.Description is not null)
        {
            var match = ListingBanDescription().Match(banEntry.Description);
            text = match.Success ? match.Groups["state"].Value : null;
        }

        // Enum.TryParse returns false for null or an unknown name, so any failure yields null and
        // the caller skips the PC.
        return Enum.TryParse(text, out GamingPCListingState state) ? state : null;
    }

    /// <summary>
    /// Anchored at the start; captures the uppercase-and-underscore name between "Listing state "
    /// and " -&gt; BANNED", the description format the ban handler writes.
    /// </summary>
    [GeneratedRegex(@"^Listing state (?<state>[A-Z_]+) -> BANNED")]
    private static partial Regex ListingBanDescription();
}
