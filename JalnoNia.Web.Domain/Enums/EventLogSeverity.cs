/*
 * Event severities ordered by position, from DEBUG (0) to CRITICAL (3).
 */
namespace JalnoNia.Web.Domain.Enums;

public enum EventLogSeverity
{
    DEBUG,
    INFO,
    WARNING,
    CRITICAL
}
