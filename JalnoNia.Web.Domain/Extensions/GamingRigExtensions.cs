using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Domain.Extensions
{
    /// <summary>
    /// Only the listed states count as in process; others, such as AVAILABLE or
    /// WAITING_FOR_MAINTENANCE_START, return false.
    /// </summary>
    public static class GamingRigExtensions
    {
        /// <summary>Whether a gaming session or an operation on the rig is still running, so its state is about to change.</summary>
        public static bool IsInProcess(this GamingRig gamingRig) =>
            gamingRig.State is GamingRigState.GAMING_SESSION
                or GamingRigState.STOPPING_SESSION
                or GamingRigState.RESETTING
                or GamingRigState.RESETTING_VM
                or GamingRigState.CREATING_VM
                or GamingRigState.DELETING_VM
                or GamingRigState.INITIALIZING
                or GamingRigState.SETUP_SESSION;
    }
}
