/*
 * Two parameterless gaming-rig errors, each handing BaseException status 400, a code key and a
 * fixed message.
 */
namespace JalnoNia._Common.Exceptions;

public class ActivateRigFirstException() : BaseException(StatusCodes.Status400BadRequest,
    "activateGamingRigFirst", "Activate the gaming PC before performing the action.");

/// <summary>
/// Its own key separates a disabled rig from an unactivated one.
/// </summary>
public class RigMustBeEnabledException() : BaseException(StatusCodes.Status400BadRequest,
    "gamingRigMustBeEnabled", "The gaming PC must be enabled before performing the action.");
