/*
 * Defines the gaming rental errors. Each is a BaseException subclass that passes status 400, a
 * camelCase error code and an English message to the base constructor. Two build their message
 * from constructor arguments: one from a state name, the other from a nickname length range. None
 * adds members of its own.
 */
using JalnoNia._Common.Exceptions;

namespace JalnoNia._Common.Exceptions;

public class RigNotFoundException : BaseException
{
    public RigNotFoundException() : base(400, "gamingRigNotFound", "The gaming PC does not exist.") {}
}

public class RigNotReadyException : BaseException
{
    public RigNotReadyException() : base(400, "gamingRigNotReady", "The gaming PC is not ready yet. Please try again later.") {}
}

public class RigNoLongerAvailableException : BaseException
{
    public RigNoLongerAvailableException() : base(400, "gamingRigNoLongerAvailable", "Unfortunately this gaming PC is no longer available. Please choose another one.") {}
}

public class UnknownRigOfferSortValueException : BaseException
{
    /// <summary>
    /// The allowed sort values are fixed text inside this message, so changing which sort values
    /// are accepted means editing this string as well.
    /// </summary>
    public UnknownRigOfferSortValueException() : base(400, "unknownGamingRigSortValue", "Unknown sort value for the list of gaming PCs. Allowed values are \"lastUpdate\", \"internalName\", \"price\", \"performance\".") {}
}

public class SetCreditPriceFirstException : BaseException
{
    public SetCreditPriceFirstException() : base(400, "setCreditPriceFirst", "Set the price of the gaming PC before offering it.") {}
}

public class DisableGamingPCFirstException : BaseException
{
    public DisableGamingPCFirstException() : base(400, "disableGamingPCFirst", "A gaming session is open on the gaming PC. Disable the gaming PC before deleting it.") {}
}

public class RigIsDeletedException : BaseException
{
    public RigIsDeletedException() : base(400, "gamingRigIsDeleted", "The gaming PC is deleted. The action cannot be performed.") {}
}

public class InitialSetupNotRunningException : BaseException
{
    /// <summary>
    /// The state is concatenated as given. For example, "Running" gives "The gaming PC is in
    /// Running, not in its initial setup." A null state leaves a blank where the state name would
    /// be.
    /// </summary>
    public InitialSetupNotRunningException(string state) : base(400, "initialSetupNotRunning", "The gaming PC is in " + state + ", not in its initial setup.") {}
}

public class InvalidHosterNicknameException : BaseException
{
    /// <summary>
    /// The bounds only fill the message and are not checked here. For example, 3 and 20 give "The
    /// nickname must be 3 to 20 characters long."
    /// </summary>
    public InvalidHosterNicknameException(int minLength, int maxLength) : base(400, "invalidHosterNickname", $"The nickname must be {minLength} to {maxLength} characters long.") {}
}

public class HosterNicknameTakenException : BaseException
{
    public HosterNicknameTakenException() : base(400, "hosterNicknameTaken", "Another host already uses this nickname. Choose a different one.") {}
}

public class HosterNicknameReservedException : BaseException
{
    public HosterNicknameReservedException() : base(400, "hosterNicknameReserved", "This nickname is reserved for Ministry of Gaming. Choose a different one.") {}
}
