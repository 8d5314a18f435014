using JalnoNia.Web.Infrastructure.Repositories;

namespace JalnoNia.Web.Infrastructure.Repositories;

/// <summary>
/// Aggregated play statistics for a machine or user.
///
/// <para>
/// <see cref="Sessions"/> and <see cref="PlayedMinutes"/> represent the all-time
/// totals.
/// </para>
///
/// <para>
/// <see cref="RecentPlayedMinutes"/> and <see cref="RecentPriceMinutes"/> cover
/// a recent period and are used to compute
/// <see cref="RecentAveragePricePerHour"/>.
/// </para>
/// </summary>
/// <param name="Sessions">Total number of play sessions (all time).</param>
/// <param name="PlayedMinutes">Total minutes played across all sessions (all time).</param>
/// <param name="RecentPlayedMinutes">Minutes played in the recent period (denominator for the average).</param>
/// <param name="RecentPriceMinutes">Sum of (minutes × price/hour) for the recent period — numerator for the average.</param>
public record PlayStats(
    int Sessions,
    long PlayedMinutes,
    long RecentPlayedMinutes,
    long RecentPriceMinutes)
{
    /// <summary>
    /// Average price per hour over the recent period, each minute weighted
    /// by its price.
    /// Returns <c>null</c> when no time has been played in the recent period.
    /// </summary>
    public decimal? RecentAveragePricePerHour =>
        RecentPlayedMinutes == 0 ? null : (decimal)RecentPriceMinutes / RecentPlayedMinutes;

    /// <summary>
    /// Empty statistics: RecentAveragePricePerHour is null, not zero, since RecentPlayedMinutes is
    /// 0. As a record, any all-zero PlayStats equals this. Average example: 30 minutes at 40/hour
    /// plus 90 at 20/hour gives 3000 / 120 = 25.
    /// </summary>
    public static readonly PlayStats None = new(0, 0, 0, 0);
}
