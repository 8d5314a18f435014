/*
 * Defines a rig's possible states as one enum whose members take implicit integer values in
 * declaration order.
 */
namespace JalnoNia.Web.Domain.Enums
{
    public enum RigState
    {
        /// <summary>
        /// INACTIVE is 0 and the default value, and inserting or reordering members renumbers every
        /// later member.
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
        WAITING_FOR_MAINTENANCE_START,
        INITIALIZING,
        SETUP_SESSION,
    }
}
