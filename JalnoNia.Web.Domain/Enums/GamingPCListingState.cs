namespace JalnoNia.Web.Domain.Enums
{
    public enum GamingPCListingState
    {
        /// <summary>
        /// Initial state after HyperV creation — PC exists but image is not ready yet.
        /// </summary>
        PREPARING,
        /// <summary>
        /// PREPARING is 0, so an unset listing state reads as PREPARING.
        /// </summary>
        PENDING,
        APPROVED,
        REJECTED,
        DISABLED,       // hoster opted out; admin must reactivate
        BANNED          // admin-blocked; hoster must not re-enable without admin action
    }
}
