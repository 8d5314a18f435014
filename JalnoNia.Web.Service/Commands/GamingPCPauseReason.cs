namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Why a rig is out of circulation.
    /// </summary>
    public enum GamingPCPauseReason
    {
        HOSTER,
        MANAGER,
        MAINTENANCE
    }
}
