/*
 * Reports Parsec login success for any state past both login-pending ones, so ACTIVE and
 * TERMINATED both count.
 */
using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Domain.Extensions
{
    public static class GamingSessionExtensions
    {
        public static bool IsParsecLoginSuccessful(this GamingSession session) =>
            session.State is not (GamingSessionState.PARSEC_LOGIN_PENDING or GamingSessionState.PARSEC_LOGIN_CONFIRMATION_PENDING);
    }
}
