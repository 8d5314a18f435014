namespace JalnoNia.Web.Domain
{
    /// <summary>
    /// A game from the Steam catalog (SteamSpy + Steam store data), shared
    /// across all hosters.
    /// </summary>
    public class Game : BaseEntity
    {
        /// <summary>
        /// Text fields here hold catalog values as received, so Publisher, Developer and Owners
        /// need parsing before use as lists or numbers.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>Comma-separated list of publishers (raw from SteamSpy).</summary>
        public string? Publisher { get; set; }

        /// <summary>Comma-separated list of developers (raw from SteamSpy).</summary>
        public string? Developer { get; set; }

        /// <summary>Optional image/logo URL for display in the catalog.</summary>
        public string? ImageUrl { get; set; }

        /// <summary>Current concurrent user count from SteamSpy.</summary>
        public int? Ccu { get; set; }

        /// <summary>True if the game is free-to-play.</summary>
        public bool FreeToPlay { get; set; }

        /// <summary>Price; null if unknown.</summary>
        public decimal? Price { get; set; }

        /// <summary>Median playtime over last 2 weeks, in minutes.</summary>
        public int? Median2Weeks { get; set; }

        /// <summary>
        /// Steam owners-count range string, e.g. "10,000,000 .. 20,000,000".
        /// </summary>
        public string? Owners { get; set; }

        /// <summary>SteamSpy popularity ranking; lower is more popular.</summary>
        public int? Rank { get; set; }

        // --- Store-enrichment fields ---

        /// <summary>Steam genre names.</summary>
        public List<string> Genres { get; set; } = [];

        /// <summary>When the store data was last refreshed.</summary>
        public DateTime FetchedAt { get; set; }

        /// <summary>False once the game is no longer available.</summary>
        public bool Available { get; set; }

        /// <summary>
        /// Size in bytes. Null = unknown.
        /// </summary>
        public long? SizeBytes { get; set; }

        // --- Navigation ---

        private readonly List<GamingRigGame> gamingRigGames = [];

        /// <summary>Link rows to rigs that have this game installed.</summary>
        public ICollection<GamingRigGame> GamingRigGames => gamingRigGames.AsReadOnly();
        /// <summary>
        /// Unlike GamingRigGames, whose read-only wrapper makes Add throw NotSupportedException,
        /// this collection is exposed for direct changes by callers.
        /// </summary>
        public ICollection<GamingPCGame> GamingPCGames { get; } = [];
    }
}
