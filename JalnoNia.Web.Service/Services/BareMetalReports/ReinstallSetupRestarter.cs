namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Restarts the initial setup of a gaming PC whose Windows was reinstalled. Registered by AddBareMetalReports;
/// nothing in the code calls a member of it.
/// </summary>
public class ReinstallSetupRestarter
{
}
