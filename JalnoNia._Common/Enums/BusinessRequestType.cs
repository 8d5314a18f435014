/*
 * Kinds of business request, with Maintenance the only one, matching MaintenanceRequest.
 */
namespace JalnoNia._Common.Enums
{
    public enum BusinessRequestType
    {
        Maintenance
    }
}
