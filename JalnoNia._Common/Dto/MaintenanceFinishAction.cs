using System;
using System.Collections.Generic;

namespace JalnoNia._Common.Dto
{
    /// <summary>
    /// What the agent should do on each VM once cloud-init + customize have finished: where to leave it
    /// and how to leave it. Carried on <c>Parameters[MaintenanceFinishAction.ParamName]</c>. An absent or
    /// blank value means <see cref="GoLive"/>, the pre-existing behaviour; an unrecognised one means
    /// <see cref="Hold"/>.
    /// </summary>
    public sealed record MaintenanceFinishAction(string Name, bool EnableUwf, bool Restart)
    {
        /// <summary>The parameter the value rides on.</summary>
        public const string ParamName = "FinishAction";

        /// <summary>Set up, enable UWF, restart: the default that puts the VM on the live session.</summary>
        public static readonly MaintenanceFinishAction GoLive = new("GoLive", EnableUwf: true, Restart: true);

        /// <summary>Set up and restart, UWF left off.</summary>
        public static readonly MaintenanceFinishAction SetupSession = new("SetupSession", EnableUwf: false, Restart: true);

        /// <summary>Leave the VM where it is.</summary>
        public static readonly MaintenanceFinishAction Hold = new("Hold", EnableUwf: false, Restart: false);

        /// <summary>
        /// FromParams searches only this list; an action missing from it falls back to Hold.
        /// </summary>
        private static readonly MaintenanceFinishAction[] All = [GoLive, SetupSession, Hold];

        /// <summary>The action the parameters ask for; <see cref="GoLive"/> if none is given, <see cref="Hold"/> if it is not recognised.</summary>
        public static MaintenanceFinishAction FromParams(IReadOnlyDictionary<string, string> parameters)
        {
            // Absent, empty or whitespace-only values all mean GoLive.
            if (!parameters.TryGetValue(ParamName, out var value) || string.IsNullOrWhiteSpace(value))
            {
                return GoLive;
            }
            // Case is ignored but spaces are not: "golive" gives GoLive, while " GoLive" or any
            // unknown name gives Hold.
            return Array.Find(All, action => string.Equals(action.Name, value, StringComparison.OrdinalIgnoreCase))
                ?? Hold;
        }
    }
}
