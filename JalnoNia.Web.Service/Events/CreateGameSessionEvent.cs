/*
 * A MediatR notification that a gamer started a gaming session. It carries the gamer, session, rig
 * and PC ids, plus an optional requested length in minutes.
 */
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class CreateGameSessionEvent: INotification
    {
        /// <summary>
        /// Positional callers must pass the gamer id first and the session id second; lengthMinutes
        /// may be null when no length was requested.
        /// </summary>
        public CreateGameSessionEvent(string gamerId, string gameSessionId, string gamingRigId, string gameingPCId, int? lengthMinutes)
        {
            GameSessionId = gameSessionId;
            GamerId = gamerId;
            GamingRigId = gamingRigId;
            GamingPCId = gameingPCId;
            LengthMinutes = lengthMinutes;
        }

        public string GameSessionId { get; }
        public string GamerId { get; }
        public string GamingRigId { get; }
        public string GamingPCId { get; }
        public int? LengthMinutes { get; }
    }
}
