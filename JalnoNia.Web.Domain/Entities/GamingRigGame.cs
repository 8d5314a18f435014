using System;

namespace JalnoNia.Web.Domain
{
    /// <summary>
    /// Join row linking one rig to one installed game. It has its own Id besides both foreign keys,
    /// and Created defaults to the UTC time at construction.
    /// </summary>
    public class GamingRigGame : BaseEntity
    {
        /// <summary>FK to GamingRig.Id — which rig has this game installed.</summary>
        public string? GamingRigId { get; set; }

        /// <summary>FK to Game.Id — which game is installed.</summary>
        public string? GameId { get; set; }

        /// <summary>Timestamp of when this link was recorded (UTC).</summary>
        public DateTime Created { get; set; } = DateTime.UtcNow;

        // navigation properties
        public virtual GamingRig? GamingRig { get; set; }
        public virtual Game? Game { get; set; }
    }
}
