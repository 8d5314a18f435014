/*
 * Immutable snapshot of agent connectivity, gaming PC state and session flags.
 */
using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Infrastructure.Repositories;

public sealed record SmartPlugMachineState(
    bool AgentOnline,
    GamingPCState? State,
    bool HasOpenSession,
    bool SessionStartedSince);
