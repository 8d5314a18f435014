/*
 * Holds a gamer's account: Firebase id, email, nickname, credit balance, score, currency, ban
 * details, timestamps and NetBird setup fields. Sessions and credit transactions sit in private
 * lists that are exposed only through read-only views.
 */
using JalnoNia.Web.Domain.Enums;
using System.Text.Json;

namespace JalnoNia.Web.Domain
{
    public class Gamer : BaseEntity
    {
        public string? FirebaseId { get; set; }
        public string? Email { get; set; }
        public string? Nickname { get; set; }
        public decimal Credit { get; set; }
        public int Score { get; set; }
        public Currency Currency { get; set; }
        public bool IsBanned { get; set; }
        public string? BanReason { get; set; }
        public string? BannedBy { get; set; }
        public DateTime? BannedAt { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastUpdate { get; set; }

        // NetBird fields (Phase 3)
        public string? NetBirdSetupKeyId { get; set; }
        public string? NetBirdSetupKey { get; set; }
        public string? NetBirdGroupId { get; set; }

        // navigation
        public IReadOnlyCollection<GamingSession> GamingSessions => gamingSessions.AsReadOnly();
        /// <summary>
        /// AsReadOnly wraps the list without copying it, so both views show later changes made to
        /// the private lists.
        /// </summary>
        public IReadOnlyCollection<CreditTransaction> CreditTransactions => creditTransactions.AsReadOnly();
        private readonly List<CreditTransaction> creditTransactions = [];
        private readonly List<GamingSession> gamingSessions = [];
    }
}
