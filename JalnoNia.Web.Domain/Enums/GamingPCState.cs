namespace JalnoNia.Web.Domain.Enums
{
    /// <summary>
    /// Stored as the database enum gaming_pc_state; every member needs a matching label in that
    /// type.
    /// </summary>
    public enum GamingPCState
    {
        ACTIVE,
        DELETED,
        WAITING_FOR_MAINTENANCE_START,  // A gaming session is active — maintenance will begin after it ends
        IN_MAINTENANCE,                  // PC is unavailable for gamers; maintenance is ongoing
        MAINTENANCE_FAILED,              // Maintenance attempt failed
        AVAILABLE,
        GAMING_SESSION,
        STOPPING_SESSION,
        RESETTING,
        INITIALIZING,
        SETUP_SESSION
    }
}
