using JalnoNia.Web.Domain.Enums;
using System.Text.Json;

namespace JalnoNia.Web.Domain
{
    public class GamingRig : BaseEntity
    {
        private GamingRigState state;

        public string? GamingPCId { get; set; }
        public string? InternalName { get; set; }
        public GamingRigState State
        {
            get => state;
            // Only a real change stamps RigStateChangedAt. Assigning the current state again keeps
            // the old time, and because the field starts at INACTIVE, a first assignment of
            // INACTIVE stamps nothing.
            set
            {
                if (state != value)
                {
                    // UTC, like the other timestamps set in this class.
                    RigStateChangedAt = DateTime.UtcNow;
                }
                state = value;
            }
        }
        public int? CreditPricePerHour { get; set; } // asking price, chosen on registration; admin may adjust later
        public string? GpuType { get; set; }
        public string? CpuType { get; set; }
        public int? MemoryGB { get; set; }
        public int? ALLAVIABenchmarkScore { get; set; }
        public int? CpuCores { get; set; }
        public JsonDocument? HardwareReport { get; set; }
        public DateTime? HardwareReportedAt { get; set; }

        // Creation parameters captured at registration for use at VM-init time
        public int? SystemDiskGB { get; set; }          // system disk size required for this rig's VM image
        public string? GpuInstanceId { get; set; }      // hoster-supplied PCI instance id (e.g. PCIROOT(0)#PCI(0200))
        public string? GpuLocationPath { get; set; }    // hoster-supplied full PCI location path

        // FEAT-007: physical multi-rig ordinal
        public int Seq { get; set; }

        // FEAT-007 additions
        // NOTE: never log or echo VmName/VmPassword/VncPassword in exceptions,
        // RecordEvent or any API response other than the intended managed-user response.
        /// <summary>
        /// Hoster-specified Windows guest username used on HyperV.
        /// </summary>
        public string? VmName { get; set; }
        /// <summary>Hoster-specified Windows guest password. Sensitive — see note above.</summary>
        public string? VmPassword { get; set; }
        /// <summary>
        /// NAT IP of the rig's VM.
        /// Nullable for legacy rigs that have not yet been assigned one.
        /// </summary>
        public string? PrivateIp { get; set; }
        /// <summary>
        /// Hoster-supplied NoVNC connection password.
        /// Sensitive — never log or echo in exceptions or API responses.
        /// </summary>
        public string? VncPassword { get; set; }

        public DateTime? RigStateChangedAt { get; set; }
        public DateTime? RigStartedAt { get; set; }
        public DateTime? RigRunningConfirmedAt { get; set; }
        public DateTime? RunningVMConfirmedAt { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastUpdate { get; set; }

        // Automatic power-cycling via a registered smart plug
        public string? ShellyId { get; set; }                 // which Shelly device this rig is plugged into (null = none)
        public DateTime? LastShellyPlugReset { get; set; }    // when the server last cut this rig's power (null = never)
        public int ConsecutiveShellyResetAttempts { get; set; } // times the server has reset the plug since the rig last came up

        // NetBird fields (Phase 3)
        public string? NetBirdSetupKeyId { get; set; }
        public string? NetBirdSetupKey { get; set; }
        public string? NetBirdGroupId { get; set; }
        public string? NetBirdIp { get; set; }

        // Approximate geographic coordinates. Optional, best-effort.
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        // navigation
        public virtual GamingPC? GamingPC { get; set; }
        /// <summary>
        /// Defaults to 5900 when not set explicitly.
        /// </summary>
        public int VncPort { get; set; } = 5900;
        private readonly List<GamingRigGame> gamingRigGames = [];
        /// <summary>
        /// Exposed as ICollection, but the wrapper is read-only: Add or Remove throws
        /// NotSupportedException. Change links through SetInstalledGames.
        /// </summary>
        public ICollection<GamingRigGame> GamingRigGames => gamingRigGames.AsReadOnly();

        /// <summary>
        /// Sets the list of games installed on this rig to exactly the given set.
        /// Rows for games not present in the incoming list are removed;
        /// new rows are added for incoming games not yet linked.
        /// </summary>
        public void SetInstalledGames(string[] incomingGameIds)
        {
            // incomingGameIds must not be null. An empty array removes every link and skips the
            // rest.
            if (incomingGameIds.Length == 0)
            {
                gamingRigGames.Clear();
                return;
            }

            // Set form for fast membership checks while removing rows.
            var incomingIds = incomingGameIds.ToHashSet();

            // Remove rows for games no longer present
            gamingRigGames.RemoveAll(gmg => !incomingIds.Contains(gmg.GameId!));

            // Add rows for new games
            var existingIds = gamingRigGames.Select(gmg => gmg.GameId).ToHashSet();
            foreach (var gameId in incomingGameIds)
            {
                // Rows for games already linked are kept as they are, so their Created keeps its
                // first value.
                if (!existingIds.Contains(gameId))
                {
                    // GamingRigId is copied from this.Id at call time, so Id must already be final
                    // before calling.
                    gamingRigGames.Add(new GamingRigGame
                    {
                        GamingRigId = this.Id,
                        GameId = gameId,
                        Created = DateTime.UtcNow
                    });
                }
            }
        }
    }
}
