/*
 * Immutable MediatR notification carrying the IDs of the gamer, session, rig and PC, plus the
 * requested length, after a session length update.
 */
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class
        UpdateGamingSessionLengthEvent : INotification
    {
        public UpdateGamingSessionLengthEvent(string gamerId, string gamingSessionId, string gamingRigId,
            string? gamingPCId, int? requestedLengthMinutes)
        {
            GamerId = gamerId;
            GamingSessionId = gamingSessionId;
            GamingRigId = gamingRigId;
            GamingPCId = gamingPCId;
            RequestedLengthMinutes = requestedLengthMinutes;
        }

        public string GamerId { get; }
        public string GamingSessionId { get; }
        public string GamingRigId { get; }
        public string? GamingPCId { get; }
        /// <summary>
        /// Null when the gamer set no limit.
        /// </summary>
        public int? RequestedLengthMinutes { get; }
    }
}
