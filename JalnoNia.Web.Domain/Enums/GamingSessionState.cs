/*
 * Session states: two Parsec login stages, then ACTIVE and TERMINATED.
 */
namespace JalnoNia.Web.Domain.Enums
{
    public enum GamingSessionState
    {
        PARSEC_LOGIN_PENDING,
        PARSEC_LOGIN_CONFIRMATION_PENDING,
        ACTIVE,
        TERMINATED
    }
}
