using JalnoNia.Web.Domain.Enums;
using System.Text.Json;

namespace JalnoNia.Web.Domain
{
    public class GamingPC : BaseEntity
    {
        public string? Code { get; set; }
        public string? InternalName { get; set; }
        public JsonDocument? Status { get; set; }
        public GamingPCState State { get; set; }
        /// <summary>
        /// New PCs start approved, so they count as listed from creation unless deleted or moved to
        /// another listing state.
        /// </summary>
        public GamingPCListingState ListingState { get; set; } = GamingPCListingState.APPROVED;
        public string? InternalNote { get; set; }
        public bool AgentOnline { get; set; }
        public DateTime AgentOnlineChangedAt { get; set; }
        public string? AgentToken { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime? LastStatusUpdate { get; set; }
        /// <summary>
        /// Last report carrying a concrete Wazuh-running verdict. Null until a
        /// concrete report arrives.
        /// </summary>
        public DateTime? LastWazuhRunningReport { get; set; }

        // Rig network security (Wazuh)
        public bool WazuhRunning { get; set; }

        // Hoster relationship - nullable, so a GamingPC without a hoster
        // is displayed but not rentable.
        public string? HosterId { get; set; }
        public virtual Hoster? Hoster { get; set; }

        // Listing fields
        /// <summary>Optional human-readable note about the listing (e.g. "GTX1080 is down").</summary>
        public string? ListingNote { get; set; }

        /// <summary>Set by hoster toggle; admin backend never sets this.</summary>
        public bool PausedByHoster { get; set; }

        // Bus auth mode & enrollment (ENG-005 — client-certificate auth)
        public BusAuthMode BusAuthMode { get; set; } = BusAuthMode.CLASSIC_TOKEN;
        public string? EnrollmentToken { get; set; }               // set by token rotation; null once enrolled
        public DateTime? EnrollmentTokenExpiresAt { get; set; }
        public DateTime? EnrollmentTokenConsumedAt { get; set; }
        public string? BusCertThumbprint { get; set; }             // for lookup + audit logs
        public DateTime? BusCertNotAfter { get; set; }             // cert expiry date
        public DateTime? BusCertEnrolledAt { get; set; }           // when server issued the cert
        public string? DefaultGamerPassword { get; set; }
        public string? DefaultVncPassword { get; set; }
        /// <summary>
        /// MaintenanceHold counts toward IsPaused exactly like the hoster and manager pause flags.
        /// </summary>
        public bool MaintenanceHold { get; set; }

        /// <summary>
        /// Defaults to true, so a new PC allows Steam updates until this is switched off.
        /// </summary>
        public bool SteamUpdateEnabled { get; set; } = true;

        /// <summary>
        /// Desired Windows pagefile size in MB. null = no desired value
        /// (the hoster hasn't configured one).
        /// </summary>
        public int? PageFileSizeMb { get; set; }

        // Optional smart plug for automatic power-cycling
        public virtual SmartPlug? SmartPlug { get; set; }

        // Offer and hardware, contracted from the rig into the PC
        public int? CreditPricePerHour { get; set; }
        public string? GpuType { get; set; }
        public string? CpuType { get; set; }
        public int? MemoryGB { get; set; }
        public int? CpuCores { get; set; }
        public int? SystemDiskGB { get; set; }
        public JsonDocument? HardwareReport { get; set; }
        public DateTime? HardwareReportedAt { get; set; }
        public string? VncPassword { get; set; }
        public DateTime? StateChangedAt { get; set; }
        public bool PausedByManager { get; set; }
        /// <summary>
        /// While IsDeleted is set, IsListed is false whatever ListingState holds.
        /// </summary>
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }

        /// <summary>Listed: approved for the market and not deleted.</summary>
        public bool IsListed => !IsDeleted && ListingState == GamingPCListingState.APPROVED;

        /// <summary>Paused: taken off the market by the hoster, a manager or a maintenance hold.</summary>
        public bool IsPaused => PausedByHoster || PausedByManager || MaintenanceHold;

        // NetBird and location
        public string? NetBirdSetupKeyId { get; set; }
        public string? NetBirdSetupKey { get; set; }
        public string? NetBirdGroupId { get; set; }
        public string? NetBirdIp { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string? CountryCode { get; set; }

        // navigation
        public virtual Agent Agent { get; set; } = null!;
        /// <summary>
        /// GamingPCGames returns this list itself, not a copy, so callers can change it without
        /// going through SetInstalledGames.
        /// </summary>
        private readonly List<GamingPCGame> gamingPCGames = [];
        public ICollection<GamingPCGame> GamingPCGames => gamingPCGames;

        /// <summary>
        /// Syncs the installed-game links to incomingGameIds: links for absent games are dropped,
        /// matching ones keep their Created time, missing ones are added. Duplicates count once, an
        /// empty array removes every link, and a null array throws.
        /// </summary>
        public void SetInstalledGames(string[] incomingGameIds)
        {
            var incomingIds = incomingGameIds.ToHashSet();
            // Removal runs first so existingIds holds only the links that survive.
            gamingPCGames.RemoveAll(g => !incomingIds.Contains(g.GameId!));
            var existingIds = gamingPCGames.Select(g => g.GameId).ToHashSet();
            foreach (var gameId in incomingIds.Where(id => !existingIds.Contains(id)))
            {
                // Example: current {A, B}, incoming {B, C, C} leaves B untouched, removes A and
                // adds C once, stamped with the current UTC time.
                gamingPCGames.Add(new GamingPCGame { GamingPCId = Id, GameId = gameId, Created = DateTime.UtcNow });
            }
        }
    }
}
