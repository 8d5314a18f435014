using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Caching.Memory;

namespace JalnoNia.Web.Service.Commands.Public
{
    /// <summary>Per-rig and per-hoster play tallies shown publicly.</summary>
    public record GetPublicPlayStatsCommand : IRequest<PublicPlayStats>
    {
    }

    public record PublicPlayStats(
        IReadOnlyDictionary<string, PlayStats> ByGamingPC,
        IReadOnlyDictionary<string, PlayStats> ByHoster,
        DateTime ComputedAt)
    {
        /// <summary>
        /// Ids with no tallies return PlayStats.None instead of throwing, so a rig or hoster
        /// without sessions in the period still gets a value.
        /// </summary>
        public PlayStats ForGamingPC(string id) => ByGamingPC.GetValueOrDefault(id, PlayStats.None);
        public PlayStats ForHoster(string id) => ByHoster.GetValueOrDefault(id, PlayStats.None);
    }

    /// <summary>
    /// The tallies are requested on unauthenticated public hits, so they are cached for five
    /// minutes. Two concurrent computes while the cache is empty are accepted rather than
    /// pulling in a locking cache for this.
    /// </summary>
    public class GetPublicPlayStatsCommandHandler : IRequestHandler<GetPublicPlayStatsCommand, PublicPlayStats>
    {
        public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(5);

        public GetPublicPlayStatsCommandHandler(IMemoryCache cache, IUnitOfWork unitOfWork)
        {
            _cache = cache;
            _unitOfWork = unitOfWork;
        }

        private IMemoryCache _cache { get; set; }
        private IUnitOfWork _unitOfWork { get; set; }
        private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();

        private const string CacheKey = "public:play-stats";

        /// <summary>How far back the average price reaches.</summary>
        public static readonly TimeSpan AveragePricePeriod = TimeSpan.FromDays(30);

        public async Task<PublicPlayStats> Handle(GetPublicPlayStatsCommand request, CancellationToken cancellationToken)
        {
            // A null stored under the key counts as a miss and is recomputed.
            if (_cache.TryGetValue(CacheKey, out PublicPlayStats? cached) && cached is not null)
                return cached;

            DateTime now = DateTime.UtcNow;
            // A compute at noon reaches back to noon thirty days earlier.
            DateTime recentSince = now - AveragePricePeriod;

            var byGamingPC = await gamingSessionRepository.GetPlayStatsByGamingPCAsync(recentSince, cancellationToken);
            var byHoster = await gamingSessionRepository.GetPlayStatsByHosterAsync(recentSince, cancellationToken);

            // ComputedAt marks when the tallies were taken, so a cached copy can be served up to
            // five minutes after it.
            var result = new PublicPlayStats(byGamingPC, byHoster, now);
            // Expiry is absolute from now, so repeated reads never extend the entry's life.
            _cache.Set(CacheKey, result, CacheFor);

            return result;
        }
    }
}
