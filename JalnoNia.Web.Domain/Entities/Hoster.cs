namespace JalnoNia.Web.Domain
{
    public class Hoster : BaseEntity
    {
        public string? GamerId { get; set; }          // one-to-one with Gamer
        public decimal Credit { get; set; }
        public string? Nickname { get; set; }
        public int MaxRigs { get; set; } = 5;           // default max concurrent rigs
        /// <summary>
        /// Example: at 50, a 200-credit gamer payment gives the hoster 100 credits.
        /// </summary>
        public int CreditPercent { get; set; } = 50;    // credit revenue share percentage from gamer payments
        public DateTime Created { get; set; }
        public DateTime LastUpdate { get; set; }

        // navigation
        public virtual Gamer? Gamer { get; set; }
    }
}
