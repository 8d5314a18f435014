using System.Text.Json.Serialization;
using JalnoNia._Common.CommandResults.System_Report;

namespace JalnoNia._Common.CommandResults
{
    /// <summary>
    /// Result of a command the Hoster executed and sent back to the Backend.
    /// An agent can report its state more than once for the same MessageId: while a command is still in progress
    /// it sends a <see cref="CommandPhase.Processing"/> result, and then the final <see cref="CommandPhase.Completed"/> one.
    /// </summary>
    // RabbitMq
    [JsonDerivedType(typeof(MaintenanceRequestCommandResult), nameof(MaintenanceRequestCommandResult))]
    [JsonDerivedType(typeof(MaintenanceExecutedCommandResult), nameof(MaintenanceExecutedCommandResult))]
    // Pipe
    [JsonDerivedType(typeof(ReportGPUsAgentCommandResult), nameof(ReportGPUsAgentCommandResult))]
    [JsonDerivedType(typeof(CreateVMAgentCommandResult), nameof(CreateVMAgentCommandResult))]
    [JsonDerivedType(typeof(DeleteVMAgentCommandResult), nameof(DeleteVMAgentCommandResult))]
    [JsonDerivedType(typeof(GetStatusOfAllVMsAgentCommandResult), nameof(GetStatusOfAllVMsAgentCommandResult))]
    [JsonDerivedType(typeof(LoginToParsecAgentCommandResult), nameof(LoginToParsecAgentCommandResult))]
    [JsonDerivedType(typeof(ResetVMAgentCommandResult), nameof(ResetVMAgentCommandResult))]
    [JsonDerivedType(typeof(GetParsecLoginHistoryAgentCommandResult), nameof(GetParsecLoginHistoryAgentCommandResult))]
    [JsonDerivedType(typeof(SystemReportAgentCommandResult), nameof(SystemReportAgentCommandResult))]
    [JsonDerivedType(typeof(ExecuteMaintenanceAgentCommandResult), nameof(ExecuteMaintenanceAgentCommandResult))]
    [JsonDerivedType(typeof(ListAllAssignedDevicesAgentCommandResult), nameof(ListAllAssignedDevicesAgentCommandResult))]
    public class AgentCommandResult
    {
        /// <summary>Id of the command this result belongs to (echoes <c>AgentCommand.MessageId</c>).</summary>
        public required string MessageId { get; set; }

        /// <summary>Id of the Hoster that produced this result.</summary>
        public required string HostId { get; set; }

        /// <summary>
        /// Defaults to false, so a result whose JSON omits this field reads as a failure.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>Set when the command failed; null on success.</summary>
        public string? Error { get; set; }

        /// <summary>
        /// Whether the command leaves the agent needing a restart before it is used again.
        /// </summary>
        public bool RestartRequested { get; set; }

        /// <summary>
        /// Whether this result completes the command or is only an interim status while it keeps running.
        /// Defaults to <see cref="CommandPhase.Completed"/> so a result from an agent that does not report phases is treated as final.
        /// </summary>
        public CommandPhase Phase { get; set; } = CommandPhase.Completed;
    }

    /// <summary>
    /// Each subclass is registered on AgentCommandResult with its class name as the JSON
    /// discriminator. Renaming one changes the wire format, and a new one needs its own attribute
    /// there.
    /// </summary>
    public class CreateVMAgentCommandResult : AgentCommandResult
    {
        public string VMName { get; set; } = string.Empty;
    }

    public class DeleteVMAgentCommandResult : AgentCommandResult
    {
        public string VMName { get; set; } = string.Empty;
    }

    public class GetStatusOfAllVMsAgentCommandResult : AgentCommandResult
    {
        /// <summary>
        /// Empty, not null, when the JSON omits the field; an explicit null still yields null.
        /// </summary>
        public VMStatus[] VMList { get; set; } = [];
    }

    public class VMStatus
    {
        public string VMName { get; set; } = string.Empty;
        public bool Running { get; set; }
        public string? CommandBeingExecuted { get; set; }
    }

    public class ResetVMAgentCommandResult : AgentCommandResult
    {
        public string VMName { get; set; } = string.Empty;
        public string NewPassword { get; set; } = string.Empty;
    }

    public class ExecuteMaintenanceAgentCommandResult : AgentCommandResult
    {
        /// <summary>
        /// Unlike the other lists in these results, this one is nullable with no default, so an
        /// absent field means null.
        /// </summary>
        public VMActionResult[]? VMList { get; set; }
    }

    public class VMActionResult
    {
        public string VMName { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    public class MaintenanceExecutedCommandResult : AgentCommandResult
    {
        /// <summary>
        /// A List defaulting to empty, while ExecuteMaintenanceAgentCommandResult carries the same
        /// items in a nullable array.
        /// </summary>
        public List<VMActionResult> VMList { get; set; } = [];
    }

    public class MaintenanceRequestCommandResult : AgentCommandResult
    {
        public bool Urgent { get; set; }
    }

    public class GetParsecLoginHistoryAgentCommandResult : AgentCommandResult
    {
        public ParsecLoginEntry[] ParsecLoginEntries { get; set; } = [];
    }

    public class ParsecLoginEntry
    {
        /// <summary>
        /// DateTime holds no offset; its Kind comes from the JSON text, and is Utc only if that
        /// ends in Z.
        /// </summary>
        public DateTime Date { get; set; }
        public bool Connected { get; set; }
        public string User { get; set; } = string.Empty;
    }

    public class LoginToParsecAgentCommandResult : AgentCommandResult
    {
        public string VMName { get; set; } = string.Empty;
    }

    public class ListAllAssignedDevicesAgentCommandResult : AgentCommandResult
    {
        /// <summary>
        /// One opaque string rather than typed records, so its format is set by whoever fills it.
        /// </summary>
        public string AssignedDevicesData { get; set; } = string.Empty;
    }
    public class ReportGPUsAgentCommandResult : AgentCommandResult
    {
        public GPUReportData[] Data { get; set; } = [];
    }

    public class GPUReportData
    {
        public string InstanceId { get; set; } = string.Empty;
        public string LocationPath { get; set; } = string.Empty;
    }
}
