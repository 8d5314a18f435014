/*
 * Performed-checks report: a string-to-bool map that has no initializer, so it starts null.
 */
namespace JalnoNia._Bus.Model;

public class CheckReportStatusMessage: StatusMessage, IMessage
{
    public Dictionary<string, bool> PerformedChecks { get; set; }
}
