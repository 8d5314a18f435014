namespace JalnoNia._Common.Constants
{
    /// <summary>
    /// Sizes and counts are const, but TimeSpans are static readonly, so only the consts can appear
    /// in attributes or switch cases.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Server-side character cap for free-text <c>text</c> columns (support tickets and their
        /// replies/ resolutions/messages). The React forms enforce the same limit for UX; this mirrors
        /// it so direct API calls and a <c>maxLength</c> change can't store unbounded strings.
        /// </summary>
        public const int MaxFreeTextLength = 500;

        /// <summary>
        /// How long the agent waits for the in-VM Parsec login script to finish before giving up (with a kill of the process tree).
        /// </summary>
        public static readonly TimeSpan ParsecLoginTimeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The timeout the in-VM login script applies to its own script-wide budget, set a few seconds
        /// under <see cref="ParsecLoginTimeout"/> so that the orderly shutdown has time to complete
        /// before the agent has to kill the process tree.
        /// </summary>
        public static readonly TimeSpan ParsecLoginScriptTimeout = ParsecLoginTimeout - TimeSpan.FromSeconds(5);

        public static class NetBird
        {
            /// <summary>
            /// The path helpers below have no leading slash, so "/api/" + Groups.ByIdPath("7")
            /// gives "/api/groups/7".
            /// </summary>
            public const string ApiPathSuffix = "/api/";
            public const int HttpTimeoutSeconds = 30;
            public const int ConnectTimeoutSeconds = 5;

            public static class Groups
            {
                public const string BasePath = "groups";
                /// <summary>
                /// The id is interpolated as given, without URL encoding, here and in the other
                /// ByIdPath helpers.
                /// </summary>
                public static string ByIdPath(string id) => $"groups/{id}";
            }

            public static class SetupKeys
            {
                public const string BasePath = "setup-keys";
                public const string DefaultType = "reusable";

                public static string ByIdPath(string id) => $"setup-keys/{id}";
            }

            public static class Policies
            {
                public const string BasePath = "policies";
                public const string DefaultAction = "accept";
                public const string DefaultProtocol = "all";
                public static string ByIdPath(string id) => $"policies/{id}";
            }

            public static class Peers
            {
                public const string BasePath = "peers";
                public static string ByIdPath(string id) => $"peers/{id}";
            }
        }

        public static class GamerScore
        {
            /// <summary>
            /// From mildest to harshest the thresholds run -10, -25, -40 and -50; the declaration
            /// order differs.
            /// </summary>
            public const int AutoBan                   = -50;
            public const int TosWarning                = -25;
            public const int TosViolationWarningLimit  = -10;
            public const int TosViolationWarning       = -40;
        }

        public static class SteamUpdateMaintenance
        {
            /// <summary>
            /// UTC hour window in which parked rigs are brought up to apply the daily Steam updates.
            /// </summary>
            public const int    WindowStartHourUtc     = 2;
            /// <summary>
            /// Both bounds are UTC hours of the day, and start is below end, so the window never
            /// spans midnight.
            /// </summary>
            public const int    WindowEndHourUtc       = 6;

            /// <summary>
            /// A customer session counts as ended only when a rig's last heartbeat is at least this old.
            /// </summary>
            public static readonly TimeSpan IdleThreshold = TimeSpan.FromHours(8);
        }

        public static class SmartPlug
        {
            public const int MaxConsecutiveResets = 3;

            /// <summary>
            /// At DeliveryRetryInterval spacing, 12 quick attempts take 60 seconds, the same as one
            /// SlowDeliveryRetryInterval.
            /// </summary>
            public const int QuickDeliveryAttempts = 12;

            /// <summary>
            /// Vhost on the broker that the switches connect into.
            /// </summary>
            public const string BrokerVhost = "smart-plugs";

            /// <summary>
            /// Ordered 7, 10 and 20 minutes: the inactivity reset comes before both the startup and
            /// the stuck thresholds.
            /// </summary>
            public static readonly TimeSpan AgentInactivityResetInterval = TimeSpan.FromMinutes(7);

            public static readonly TimeSpan AgentStartupThreshold = TimeSpan.FromMinutes(10);

            public static readonly TimeSpan AgentStateStuckThreshold = TimeSpan.FromMinutes(20);

            /// <summary>
            /// How long a reset holds the relay off before turning it back on.
            /// </summary>
            public static readonly TimeSpan OffTimePerReset = TimeSpan.FromSeconds(10);

            public static readonly TimeSpan DeliveryRetryInterval = TimeSpan.FromSeconds(5);
            public static readonly TimeSpan SlowDeliveryRetryInterval = TimeSpan.FromMinutes(1);

            /// <summary>
            /// How long an actuator waits for the device to confirm a switch before it gives up.
            /// </summary>
            public static readonly TimeSpan DeliveryDeadline = TimeSpan.FromHours(6);

            /// <summary>
            /// Same 5-second period as DeliveryRetryInterval.
            /// </summary>
            public static readonly TimeSpan PendingSweepInterval = TimeSpan.FromSeconds(5);

            /// <summary>
            /// Given to the broker on every command, so one that arrives too late is discarded.
            /// </summary>
            public static readonly TimeSpan CommandTtl = TimeSpan.FromSeconds(15);
            /// <summary>
            /// Broker sync runs every 5 minutes and presence reconcile every 30 seconds, ten times
            /// as often.
            /// </summary>
            public static readonly TimeSpan BrokerSyncInterval = TimeSpan.FromMinutes(5);
            public static readonly TimeSpan PresenceReconcileInterval = TimeSpan.FromSeconds(30);
        }
    }
}
