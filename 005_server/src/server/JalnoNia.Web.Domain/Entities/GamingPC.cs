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
        public GamingPCListingState ListingState { get; set; } = GamingPCListingState.APPROVED;
        public string? InternalNote { get; set; }
        public bool AgentOnline { get; set; }
        public DateTime AgentOnlineChangedAt { get; set; }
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
        public bool MaintenanceHold { get; set; }

        public bool SteamUpdateEnabled { get; set; } = true;

        /// <summary>
        /// Desired Windows pagefile size in MB. null = no desired value
        /// (the hoster hasn't configured one).
        /// </summary>
        public int? PageFileSizeMb { get; set; }

        // Optional smart plug for automatic power-cycling
        public virtual SmartPlug? SmartPlug { get; set; }
    }
}
