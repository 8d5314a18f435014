/*
 * Defines a closed set of smart-plug reset kinds. Each one bundles the session termination reason,
 * the plug reset reason, the text logged when a session is ended, and a formatter for the reset
 * log text. The private constructor means the three static instances are the only values, so
 * handlers compare them by reference, as ShouldPenalizeAsync does with Inactive and Stuck.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Service.Commands
{
    public class ResetSmartPlugType
    {
        private ResetSmartPlugType(TerminationReason terminationReason, SmartPlugResetReason resetReason, string terminateSessionDescription, Func<int, int, string> resetDescription)
        {
            TerminationReason = terminationReason;
            ResetReason = resetReason;
            TerminateSessionDescription = terminateSessionDescription;
            ResetDescription = resetDescription;
        }

        public TerminationReason TerminationReason { get; }

        public SmartPlugResetReason ResetReason { get; }

        public string TerminateSessionDescription { get; }

        /// <summary>
        /// Takes the attempt number and the maximum; for example, Stuck's formatter called with (1,
        /// 3) ends its text with "(Attempt 1/3)."
        /// </summary>
        public Func<int, int, string> ResetDescription { get; }

        public static readonly ResetSmartPlugType Inactive = new(
            TerminationReason.SMART_PLUG_AGENT_NOT_RESPONDING,
            SmartPlugResetReason.AGENT_NOT_RESPONDING,
            "The gaming session was terminated, an agent was not responding.",
            (attempt, max) => $"Smart plug scheduled to restart, an agent was not responding (Attempt {attempt}/{max}).");

        public static readonly ResetSmartPlugType Stuck = new(
            TerminationReason.SMART_PLUG_RIG_STUCK_IN_SESSION,
            SmartPlugResetReason.RIG_STUCK_IN_SESSION,
            "The gaming session was terminated, the rig was stuck in gaming session.",
            (attempt, max) => $"Smart plug scheduled to restart, the rig was stuck in gaming session (Attempt {attempt}/{max}).");

        /// <summary>
        /// ResetSmartPlugCommandHandler never penalizes this kind, because ShouldPenalizeAsync
        /// accepts only Inactive and Stuck.
        /// </summary>
        public static readonly ResetSmartPlugType AgentStateStuck = new(
            TerminationReason.SMART_PLUG_RIG_STUCK_STOPPING,
            SmartPlugResetReason.RIG_STUCK_STOPPING,
            "The gaming session was terminated, the rig was stuck stopping the session.",
            (attempt, max) => $"Smart plug scheduled to restart, the rig was stuck stopping the session (Attempt {attempt}/{max}).");
    }
}
