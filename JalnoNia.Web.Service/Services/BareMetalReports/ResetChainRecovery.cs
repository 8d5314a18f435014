namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Recovers a rig whose reset chain stopped half way. Registered by AddBareMetalReports; nothing in the code calls a
/// member of it.
/// </summary>
public class ResetChainRecovery
{
}
