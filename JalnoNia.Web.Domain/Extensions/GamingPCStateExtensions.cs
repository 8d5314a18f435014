/*
 * Counts WAITING_FOR_MAINTENANCE_START and IN_MAINTENANCE as maintenance; MAINTENANCE_FAILED and
 * every other state do not.
 */
using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Domain.Extensions
{
    public static class GamingPCStateExtensions
    {
        public static bool IsInMaintenance(this GamingPCState state) =>
            state is GamingPCState.WAITING_FOR_MAINTENANCE_START
                  or GamingPCState.IN_MAINTENANCE;
    }
}
