/*
 * License report: when the data was read, plus an optional WindowsLicense snapshot.
 */
namespace JalnoNia._Bus.Model;

public class WindowsLicenseReportMessage: StatusMessage, IMessage
{
    public DateTime ReadAt { get; set; }
    public WindowsLicense? License { get; set; }
}

public sealed class WindowsLicense
{
    public const string EvaluationChannel = "TIMEBASED_EVAL";

    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? ProductKeyChannel { get; set; }
    public int LicenseStatus { get; set; }
    public long GracePeriodRemainingMinutes { get; set; }
    public int RemainingRearmCount { get; set; }

    /// <summary>
    /// Case-insensitive substring test, so a Description containing "timebased_eval" yields true. A
    /// null Description gives null == true, which is false.
    /// </summary>
    public bool IsEvaluation =>
        Description?.Contains(EvaluationChannel, StringComparison.OrdinalIgnoreCase) == true;
}
