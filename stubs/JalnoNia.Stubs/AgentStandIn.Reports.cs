// The report part of the rig-agent stand-in (see AgentStandIn.cs): the agent reports its machine on the agent-report
// queue as StatusMessage JSON. A test has it publish a report of any type; and, as the real agent does after a
// command that restarts the machine, it reports its write filter (UWF) when it comes back: off after DisableUWF, and
// after a maintenance (MaintenanceAndRestartSession) as the maintenance's FinishAction leaves it.
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;

namespace JalnoNia.Stubs;

public partial class AgentStandIn
{
    public const string ReportQueue = "agent-report";

    /// <summary>Whether the machine's write filter (UWF) is on.</summary>
    public bool UwfEnabled { get; private set; } = true;

    /// <summary>Publishes a report of the machine, as from this agent.</summary>
    public void Report(StatusMessage report)
    {
        report.AgentId = AgentId;
        Publish(ReportQueue, report);
    }

    /// <summary>A carried-out command that restarts the machine: it comes back and reports its write filter.</summary>
    private void Restarted(AgentMessage message, AgentCommandResult result)
    {
        if (!result.Success)
        {
            return;
        }

        var finish = MaintenanceFinishAction.FromParams(message.Params);
        bool? uwfEnabled = message.Type switch
        {
            nameof(AgentCommandType.DisableUWF) => false,
            nameof(AgentCommandType.MaintenanceAndRestartSession)
                when finish.Restart => finish.EnableUwf,
            _ => null
        };

        if (uwfEnabled is { } enabled)
        {
            UwfEnabled = enabled;
            Report(new UwfStatusMessage { AgentId = AgentId, UWFEnabled = enabled });
        }
    }
}
