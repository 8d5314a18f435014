namespace JalnoNia.Web.Domain.Enums
{
    public enum GamingRigState
    {
        /// <summary>
        /// Numbered by position: INACTIVE is 0 and SETUP_SESSION is 16. Inserting a member shifts
        /// every later number.
        /// </summary>
        INACTIVE,
        AVAILABLE,
        GAMING_SESSION,
        STOPPING_SESSION,
        RESETTING,
        ERROR,
        RESETTING_VM,
        VM_RESET_FAILED,
        CREATING_VM,
        VM_CREATE_FAILED,
        DELETING_VM,
        VM_DELETE_FAILED,
        DELETED,
        VM_UKNOWN_STATE,
        WAITING_FOR_MAINTENANCE_START,  // A gamer session is active — reset will happen after it ends
        INITIALIZING,                   // Rig has just been created by a hoster; AgentInit is processing
        SETUP_SESSION                   // Windows 11 first-login guest-state setup session (ENG-003)
    }
}
