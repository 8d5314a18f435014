/*
 * Defines the generic agent message envelope: a Type string naming the operation, a fresh random
 * MessageId for each instance, and parameters as either one string map or an array of maps. Two
 * enums list command and report names and the protocol versions.
 */
namespace JalnoNia._Bus.Model;

public class AgentMessage: IMessage
{
    /// <summary>
    /// Computed rather than stored, so it is always V1 whatever incoming data says.
    /// </summary>
    public AgentMessageVersion Version => AgentMessageVersion.V1;
    public required string Type { get; set; }
    public Guid MessageId { get; set; } = Guid.NewGuid();
    public Dictionary<string, string> Params { get; set; } = new();
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can iterate without a null check.
    /// </summary>
    public Dictionary<string, string>[] ParamsArray { get; set; } = [];
}
public enum AgentCommandType
{
    DisableUWF,
    MaintenanceAndRestartSession,
    SetupPassword,
    EnableWdac,
    UWFStatusReport,
    PerformedChecksReport,
    AgentShutdownReport,
    AgentHeartbeatReport,
    NetBirdConnectedReport,
    TosViolationReport,
    HardwareReport,
    DisplayReport,
    SteamLibraryReport,
    WindowsLicenseReport,
    Test,
    ShowMessage,
    GetParsecLoginHistory,
    LoginParsecUser,
    LogoutCurrentParsecUser,
    ListAssignedDevices,
    ReportGPUs,
    SyncGamesDiskTemplate,
    SyncSystemDiskTemplate,
    GetSytemReport,
    GetStatusOfAllVMs,
    ResetAdministratorPassword,
    StartVM,
    StopVM,
    CREATE_VM,
    DELETE_VM,
    ResetVM,
    ExecuteMaintenance,
    CheckGamerLaunchedApplication
}
public enum AgentMessageVersion
{
    V1
}
