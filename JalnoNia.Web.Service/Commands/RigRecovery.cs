namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// How far a rig's recovery goes: an agent reset, or a smart plug power-cycle followed by the same agent reset.
/// </summary>
public enum RigRecovery
{
    /// <summary>
    /// The level passed by listing approval and by return-to-offer.
    /// </summary>
    AgentReset,
    HardReset
}
