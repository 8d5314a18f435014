using JalnoNia._Common.Dto;
using JalnoNia.Web.Domain;

namespace JalnoNia.Web.Service.WindowsLicenses;

/// <summary>Where a gaming PC's Windows evaluation stands, read from its last report.</summary>
public enum WindowsLicenseState
{
    /// <summary>The PC has reported no licence yet.</summary>
    Unknown,

    /// <summary>The licence is not the evaluation, or reports no end.</summary>
    NotEvaluation,

    /// <summary>The grace period is past, or the licence is not in the licensed status.</summary>
    Expired,

    /// <summary>The evaluation is within its last <see cref="WindowsLicenseRearm.Threshold"/>
    /// with rearms left.</summary>
    Tracked,

    /// <summary>The evaluation is running and not yet due for a rearm.</summary>
    Overbooked,
}

/// <summary>The state of a gaming PC's Windows evaluation and how many days it lasts
/// with every rearm left spent.</summary>
public sealed record WindowsLicenseOutlook(WindowsLicenseState State, int? DaysToReinstall)
{
    public static WindowsLicenseOutlook For(Agent agent, DateTime now) =>
        For(WindowsLicenseRecord.Read(agent), now);

    /// <summary>
    /// The run-out of the evaluation as it stands now: the grace period left, plus <see
    /// cref="WindowsLicenseRearm.GainPerRearm"/> for every rearm left, in whole days.
    /// No days when there is no record or no evaluation to count.
    /// </summary>
    public static WindowsLicenseOutlook For(WindowsLicenseRecord? license, DateTime now)
    {
        if (license is null)
            return new WindowsLicenseOutlook(WindowsLicenseState.Unknown, null);

        // An evaluation with no end is treated as not an evaluation.
        if (license is not { Evaluation: true, ExpiresAt: { } expiresAt })
            return new WindowsLicenseOutlook(WindowsLicenseState.NotEvaluation, null);

        // A missing or negative count counts as no rearms.
        var rearms = Math.Max(license.RearmsLeft ?? 0, 0);

        // Measured from now, whereas RearmDue measures from ReportedAt.
        var remaining = expiresAt - now;
        // A passed grace period adds nothing rather than subtracting from the rearm gain.
        var horizon = (remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero)
            + WindowsLicenseRearm.GainPerRearm * rearms;

        // Expired wins over Tracked; a null Status, or any value but 1, counts as not licensed.
        var state = remaining <= TimeSpan.Zero || license.Status != 1
            ? WindowsLicenseState.Expired
            : remaining < WindowsLicenseRearm.Threshold && rearms > 0
                ? WindowsLicenseState.Tracked
                : WindowsLicenseState.Overbooked;

        // Whole days, rounded down: 1 day 23 hours gives 1.
        return new WindowsLicenseOutlook(state, (int)Math.Floor(horizon.TotalDays));
    }
}
