/*
 * Application error types: every class but the last derives from BaseException and passes a fixed
 * HTTP status code, a short error code and a user-facing message to the base constructor, so
 * callers only need to throw the type. Most classes take no arguments and always produce the same
 * text, while a few take values that are interpolated into the message. The status is 400 unless a
 * comment says otherwise; 401, 403, 500 and 504 mark session, permission, server-side and timeout
 * cases. The final class stands apart and carries the status code and optional response body of a
 * failed external API call.
 */
namespace JalnoNia._Common.Exceptions;

/// <summary>
/// Status 504, the HTTP gateway-timeout code, because the failure lies in waiting on an external
/// service rather than in the request itself.
/// </summary>
public class ServiceTimeoutException : BaseException
{
	public ServiceTimeoutException() : base(504, "serviceTimeout", "Timeout occurred while waiting for a response from the external service.")
	{
	}
}


/// <summary>
/// Uses status 500 rather than 503, so clients see a general server error that is told apart only
/// by the serviceUnavailable error code.
/// </summary>
public class ServiceUnavailableException : BaseException
{
	public ServiceUnavailableException() : base(500, "serviceUnavailable", "Service is temporarly not available or an internal error has occured.")
	{
	}
}


/// <summary>
/// The only class in this file mapped to 401, which separates an expired session from the 403
/// permission errors.
/// </summary>
public class UserSessionExpiredException : BaseException
{
	public UserSessionExpiredException() : base(401, "userSessionExpired", "Your session has expired. Please login again.")
	{
	}
}


/// <summary>
/// Status 403 covers an authenticated caller who lacks permission, in contrast to the 401 session
/// case above.
/// </summary>
public class NoRightsForRequestedActionException : BaseException
{
	public NoRightsForRequestedActionException() : base(403, "noRightsForRequestedAction", "You have no rights for the requested action.")
	{
	}
}


/// <summary>
/// Reports an email uniqueness conflict with 400 rather than 409, in line with the other client
/// errors in this file.
/// </summary>
public class DuplicateGamerEmailException : BaseException
{
	public DuplicateGamerEmailException() : base(400, "duplicateGamerEmail", "There is already another gamer with the same email.")
	{
	}
}


/// <summary>
/// Uses 400, not 404; every not-found class in this file makes the same choice, so clients tell
/// these apart by error code only.
/// </summary>
public class GamerNotFoundException : BaseException
{
	public GamerNotFoundException() : base(400, "gamerNotFound", "The gamer does not exist.")
	{
	}
}


public class UnsupportedCurrencyException : BaseException
{
	public UnsupportedCurrencyException() : base(400, "unsupportedCurrency", "The requested currency is not supported.")
	{
	}
}


public class RequestedCreditAmountNotAvailableException : BaseException
{
	public RequestedCreditAmountNotAvailableException() : base(400, "requestedCreditAmountNotAvailable", "The requested amount of credits is no longer available. Please refresh the page to get the current credit offer.")
	{
	}
}


/// <summary>
/// Signals an account that still exists but is not usable yet; clients can use the error code to
/// retry later instead of treating it as a hard failure.
/// </summary>
public class GamerAccountPendingException : BaseException
{
	public GamerAccountPendingException() : base(400, "gamerAccountPending", "Your account is being created. Please try again later. If the problem persist, please our support.")
	{
	}
}


/// <summary>
/// Status 403: a banned gamer is refused outright instead of receiving a validation error.
/// </summary>
public class GamerBannedException : BaseException
{
	public GamerBannedException() : base(403, "gamerBanned", "Your account is banned and cannot start a new gaming session.")
	{
	}
}


public class PaymentRequestFailedException : BaseException
{
	public PaymentRequestFailedException() : base(400, "paymentRequestFailed", "The payment request has failed. Please try again later. If the problem persist, please our support.")
	{
	}
}


/// <summary>
/// The first of five payment-webhook checks in a row: request shape, signature, event type, source
/// IP and customer match. All of them return 400 to the webhook sender.
/// </summary>
public class IncorrectStripeWebhookRequestException : BaseException
{
	public IncorrectStripeWebhookRequestException() : base(400, "incorrectStripeWebhookRequest", "Incorrect Stripe webhook request.")
	{
	}
}


public class InvalidStripeWebhookSignatureException : BaseException
{
	public InvalidStripeWebhookSignatureException() : base(400, "invalidStripeWebhookSignature", "Invalid Stripe webhook signature.")
	{
	}
}


public class InvalidStripeWebhookTypeException : BaseException
{
	public InvalidStripeWebhookTypeException() : base(400, "invalidStripeWebhookType", "Invalid Stripe webhook type.")
	{
	}
}


public class StripeWebhookUnknownIpException : BaseException
{
	public StripeWebhookUnknownIpException() : base(400, "StripeWebhookUnknownIp", "Request IP does not match one of Stripe IP addresses.")
	{
	}
}


public class UnknownStripeCustomerException : BaseException
{
	public UnknownStripeCustomerException() : base(400, "unknownStripeCustomer", "The Stripe customer is missing or doesn't match any QuabeTec gamer.")
	{
	}
}


/// <summary>
/// Covers metadata on an incoming payment that cannot be used as it is; the constructor takes no
/// detail, so the response does not say which field failed.
/// </summary>
public class InvalidPaymentMetadataException : BaseException
{
	public InvalidPaymentMetadataException() : base(400, "invalidPaymentMetadata", "Some payment metadata are invalid or incomplete.")
	{
	}
}


public class PaymentCurrencyMismatchException : BaseException
{
	public PaymentCurrencyMismatchException() : base(400, "paymentCurrencyMismatch", "The payment's currency doesn't match the client's currency. The payment has been rejected.")
	{
	}
}


/// <summary>
/// The message ties the denial to an earlier credit purchase, so the check that throws this must
/// run after the purchase history is known.
/// </summary>
public class CurrencyChangeDeniedException : BaseException
{
	public CurrencyChangeDeniedException() : base(400, "currencyChangeDenied", "The currency cannot be changed because you have already purchased a credit.")
	{
	}
}


/// <summary>
/// The 24-hour upper limit exists only as text here; the constructor takes no value, so a change to
/// the enforced limit needs this message changed too.
/// </summary>
public class MaximumGamingSessionLengthExceededException : BaseException
{
	public MaximumGamingSessionLengthExceededException() : base(400, "maximumGamingSessionLengthExceeded", "The maximum gaming session length is 24 hours.")
	{
	}
}


/// <summary>
/// Reports the lower bound; the 6-minute figure lives only in this message text and must be kept in
/// step with the limit that is actually enforced.
/// </summary>
public class MinimumGamingSessionLengthExceededException : BaseException
{
	public MinimumGamingSessionLengthExceededException() : base(400, "minimumGamingSessionLengthExceeded", "The minum gaming session length is 6 minutes.")
	{
	}
}


public class GamingRigNotFoundException : BaseException
{
	public GamingRigNotFoundException() : base(400, "gamingRigNotFound", "The gaming rig does not exist.")
	{
	}
}


/// <summary>
/// Differs from GamingRigNoLongerAvailableException below: this one asks the user to try the same
/// rig later, while that one asks for another rig.
/// </summary>
public class GamingRigNotReadyException : BaseException
{
	public GamingRigNotReadyException() : base(400, "gamingRigNotReady", "The gaming rig is not ready yet. Please try again later.")
	{
	}
}


public class GamingSessionAlreadyOpenedException : BaseException
{
	public GamingSessionAlreadyOpenedException() : base(400, "gamingSessionAlreadyOpened", "You already have an opened gaming session.")
	{
	}
}


public class GamingRigNoLongerAvailableException : BaseException
{
	public GamingRigNoLongerAvailableException() : base(400, "gamingRigNoLongerAvailable", "Unfortunately this gaming rig is no longer available. Please choose another one.")
	{
	}
}


public class NoOpenedGamingSessionException : BaseException
{
	public NoOpenedGamingSessionException() : base(400, "noOpenedGamingSession", "You have no opened gaming session. Please refresh the page.")
	{
	}
}


/// <summary>
/// The first of three login errors for the streaming service: bad credentials and an internal
/// failure both return 400, and the timeout below returns 504.
/// </summary>
public class InvalidParsecCredentialsException : BaseException
{
	public InvalidParsecCredentialsException() : base(400, "invalidParsecCredentials", "The Parsec email or password is not valid. Please try again.")
	{
	}
}


public class LoginToParsecFailedException : BaseException
{
	public LoginToParsecFailedException() : base(400, "loginToParsecFailed", "Login to Parsec failed due to an internal error. Please try again.")
	{
	}
}


/// <summary>
/// Returns 504 like ServiceTimeoutException, so timeouts form a single status class for clients.
/// </summary>
public class LoginToParsecTimeoutException : BaseException
{
	public LoginToParsecTimeoutException() : base(504, "loginToParsecTimeout", "Login to Parsec timed out. Please try again.")
	{
	}
}


/// <summary>
/// Concerns the token between two backends rather than an end user, yet it still returns 400.
/// </summary>
public class InvalidFirebasePrivateAPITokenException : BaseException
{
	public InvalidFirebasePrivateAPITokenException() : base(400, "invalidFirebasePrivateAPIToken", "The token for the communication from backend Firebase to backend business QuabeTec is missing or invalid.")
	{
	}
}


/// <summary>
/// Raised when a concurrent change to the same record wins; the message asks the user to repeat the
/// action, marking it as a conflict that can be retried.
/// </summary>
public class RequestRejectedConcurrentActionException : BaseException
{
	public RequestRejectedConcurrentActionException() : base(400, "requestRejectedConcurrentAction", "Your request was rejected due to another concurrent action on the same record. Please repeat the action.")
	{
	}
}


public class GamingSessionAlreadyTerminatedException : BaseException
{
	public GamingSessionAlreadyTerminatedException() : base(400, "gamingSessionAlreadyTerminated", "Your gaming session has already been terminated. Start a new gaming session.")
	{
	}
}


public class GamingPCNotFoundException : BaseException
{
	public GamingPCNotFoundException() : base(400, "gamingPCNotFound", "The gaming PC does not exist.")
	{
	}
}


public class GamingPCIsDeletedException : BaseException
{
	public GamingPCIsDeletedException() : base(400, "gamingPCIsDeleted", "The gaming PC is deleted.")
	{
	}
}


/// <summary>
/// The message lists the accepted sort keys; if the set of keys handled elsewhere changes, this
/// text must change with it. The same holds for the sort and severity classes that follow.
/// </summary>
public class UnknownGamingPCSortValueException : BaseException
{
	public UnknownGamingPCSortValueException() : base(400, "unknownGamingPCSortValue", "Unknown sort value for the list of gaming PCs. Allowed values are \"lastUpdate\", \"internalName\".")
	{
	}
}


public class UnknownGamingRigSortValueException : BaseException
{
	public UnknownGamingRigSortValueException() : base(400, "unknownGamingRigSortValue", "Unknown sort value for the list of gaming rigs. Allowed values are \"lastUpdate\", \"internalName\", \"price\", \"performance\".")
	{
	}
}


public class UnknownGamerSortValueException : BaseException
{
	public UnknownGamerSortValueException() : base(400, "unknownGamerSortValue", "Unknown sort value for the list of gamers. Allowed values are \"lastUpdate\", \"email\".")
	{
	}
}


/// <summary>
/// The message lists the four accepted severity names: debug, info, warning and critical.
/// </summary>
public class UnknownEventLogSeverityValueException : BaseException
{
	public UnknownEventLogSeverityValueException() : base(400, "unknownEventLogSeverityValue", "Unknown severity value for the event log. Allowed values are \"debug\", \"info\", \"warning\", \"critical\".")
	{
	}
}


public class UnknownGamingSessionSortValueException : BaseException
{
	public UnknownGamingSessionSortValueException() : base(400, "unknownGamingSessionSortValue", "Unknown sort value for the list of gaming sessions. Allowed values are \"lastUpdate\", \"created\", \"paidMinutes\", \"creditSpent\".")
	{
	}
}


public class ActiveGamingPCRequiredException : BaseException
{
	public ActiveGamingPCRequiredException() : base(400, "activeGamingPCRequired", "This action requires an active gaming PC.")
	{
	}
}


/// <summary>
/// The message blames a failure to load the GPU list, so it fits only that cause of a failed rig
/// update.
/// </summary>
public class GamingRigsUpdateFailedException : BaseException
{
	public GamingRigsUpdateFailedException() : base(400, "gamingRigsUpdateFailed", "The update of the gaming rigs failed. The list of GPUs couldn't be loaded.")
	{
	}
}


public class InvalidCreditPriceException : BaseException
{
	public InvalidCreditPriceException() : base(400, "invalidCreditPrice", "The credit price is invalid.")
	{
	}
}


public class InvalidALLAVIABenchmarkScoreException : BaseException
{
	public InvalidALLAVIABenchmarkScoreException() : base(400, "invalidALLAVIABenchmarkScore", "The ALLAVIA Benchmark score is invalid.")
	{
	}
}


public class InvalidMemoryGBException : BaseException
{
	public InvalidMemoryGBException() : base(400, "invalidMemoryGB", "The memoryGB value is invalid.")
	{
	}
}


/// <summary>
/// Status 500: a missing credit offer configuration is a setup problem on the server, not a client
/// error.
/// </summary>
public class CreditOfferConfigurationRequiredException : BaseException
{
	public CreditOfferConfigurationRequiredException() : base(500, "creditOfferConfigurationRequired", "The credit offer configuration is required.")
	{
	}
}


public class InvalidDiskSizeGBException : BaseException
{
	public InvalidDiskSizeGBException() : base(400, "invalidDiskSizeGB", "The diskSizeGB value is invalid.")
	{
	}
}


public class InvalidCpuCoresException : BaseException
{
	public InvalidCpuCoresException() : base(400, "invalidCpuCores", "The cpuCores value is invalid.")
	{
	}
}


/// <summary>
/// The message names INACTIVE and VM_CREATE_FAILED as the only states from which VM creation may
/// start; these state names appear here only as text.
/// </summary>
public class InvalidGamingRigStateToCreateVMException : BaseException
{
	public InvalidGamingRigStateToCreateVMException() : base(400, "invalidGamingRigStateToCreateVM", "The gaming rig must be INACTIVE or VM_CREATE_FAILED to start the Create VM action.")
	{
	}
}


/// <summary>
/// The message lists the four rig states from which disabling is allowed; keep it in step with the
/// real state check.
/// </summary>
public class InvalidGamingRigStateToDisableException : BaseException
{
	public InvalidGamingRigStateToDisableException() : base(400, "invalidGamingRigStateToDisable", "The gaming rig must be in one of these states AVAILABLE, GAMING_SESSION, RESET_FAILED or VM_CREATE_FAILED to start the disable action.")
	{
	}
}


/// <summary>
/// A pair with DeactivateGamingRigFirstException below; each one names the activation state an
/// action needs before it can proceed.
/// </summary>
public class ActivateGamingRigFirstException : BaseException
{
	public ActivateGamingRigFirstException() : base(400, "activateGamingRigFirst", "Activate the gaming rig before performing the action.")
	{
	}
}


public class DeactivateGamingRigFirstException : BaseException
{
	public DeactivateGamingRigFirstException() : base(400, "deactivateGamingRigFirst", "Deactivate the gaming rig before performing the action.")
	{
	}
}


/// <summary>
/// Returned when a rig already has an action running, so two operations are not started on it at
/// once.
/// </summary>
public class AnotherActionInProgressException : BaseException
{
	public AnotherActionInProgressException() : base(400, "anotherActionInProgress", "There is another action in progress on the gaming rig. Wait before it is finished.")
	{
	}
}


/// <summary>
/// Blocks deleting a gaming PC while any of its rigs is not yet deleted; the message tells the
/// caller to delete the rigs first.
/// </summary>
public class UndeletedGamingRigFoundException : BaseException
{
	public UndeletedGamingRigFoundException() : base(400, "undeletedGamingRigFound", "There is an undeleted gaming rig in this gaming PC. Delete all gaming rigs first.")
	{
	}
}


public class GamingRigIsDeletedException : BaseException
{
	public GamingRigIsDeletedException() : base(400, "gamingRigIsDeleted", "The gaming rig is deleted. The action cannot be performed.")
	{
	}
}


public class GamingSessionNotFoundException : BaseException
{
	public GamingSessionNotFoundException() : base(400, "gamingSessionNotFound", "The gaming session does not exist.")
	{
	}
}


/// <summary>
/// The message states a rating range of 0 to 5 inclusive, in whole numbers.
/// </summary>
public class InvalidRatingValueException : BaseException
{
	public InvalidRatingValueException() : base(400, "invalidRatingValue", "The rating must be an integer 0 - 5.")
	{
	}
}


/// <summary>
/// Thrown when a text rating arrives without a numeric rating, because the description depends on
/// the number.
/// </summary>
public class NumericRatingRequiredException : BaseException
{
	public NumericRatingRequiredException() : base(400, "numericRatingRequired", "The numeric rating is required for the rating description.")
	{
	}
}


public class GamingRigMustBeEnabledException : BaseException
{
	public GamingRigMustBeEnabledException() : base(400, "gamingRigMustBeEnabled", "The gaming rig must be enabled before performing the action. ")
	{
	}
}


/// <summary>
/// Covers both a planned and a running maintenance, so the client cannot tell from this error which
/// of the two applies.
/// </summary>
public class GamingPCInMaintenanceException : BaseException
{
	public GamingPCInMaintenanceException() : base(400, "gamingPCInMaintenance", "The gaming PC has a planned maintenance or the maintenance is in progress. Wait until the maintenance is finished.")
	{
	}
}


public class EventLogNotFoundException : BaseException
{
	public EventLogNotFoundException() : base(400, "eventLogNotFound", "The event log does not exist.")
	{
	}
}


public class TerminatedGamingSessionRequiredException : BaseException
{
	public TerminatedGamingSessionRequiredException() : base(400, "terminatedGamingSessionRequired", "Session must be terminated.")
	{
	}
}


public class GamingSessionAlreadyRatedException : BaseException
{
	public GamingSessionAlreadyRatedException() : base(400, "gamingSessionAlreadyRated", "Session is already rated.")
	{
	}
}


public class NotEnoughCreditException : BaseException
{
	public NotEnoughCreditException() : base(400, "notEnoughCredit", "Not enough credit to start a session")
	{
	}
}


/// <summary>
/// A pair with GamingSessionNotTerminatedException below; each one names the single session state
/// the action requires.
/// </summary>
public class GamingSessionNotActiveException : BaseException
{
	public GamingSessionNotActiveException() : base(400, "gamingSessionNotActive", "The gaming session is not in ACTIVE state.")
	{
	}
}


public class GamingSessionNotTerminatedException : BaseException
{
	public GamingSessionNotTerminatedException() : base(400, "gamingSessionNotTerminated", "The gaming session is not in TERMINATED state.")
	{
	}
}


/// <summary>
/// Agent configuration needs exactly one rig on the PC; zero rigs or two or more rigs both raise
/// this.
/// </summary>
public class SingleGamingRigRequiredException : BaseException
{
	public SingleGamingRigRequiredException() : base(400, "singleGamingRigRequired", "The gaming PC must have exactly one gaming rig to generate the agent configuration. Update the list of GPUs first.")
	{
	}
}


public class InvalidRigInternalNameException : BaseException
{
	/// <summary>
	/// The offending name is quoted in the message; for example "GPU-3" yields: The gaming rig
	/// internal name "GPU-3" does not match the expected "PC-&lt;number&gt;" format, so the rig
	/// number cannot be derived.
	/// </summary>
	public InvalidRigInternalNameException(string internalName) : base(400, "invalidRigInternalName", $"The gaming rig internal name \"{internalName}\" does not match the expected \"PC-<number>\" format, so the rig number cannot be derived.")
	{
	}
}


public class UnknownHosterSortValueException : BaseException
{
	public UnknownHosterSortValueException() : base(400, "unknownHosterSortValue", "The requested hoster sort value is not supported.")
	{
	}
}


public class HosterNotFoundException : BaseException
{
	public HosterNotFoundException() : base(400, "hosterNotFound", "The hoster does not exist.")
	{
	}
}


public class NotAHosterException : BaseException
{
	/// <summary>
	/// Status 403. A null email is replaced by a generic phrase, giving "The account you signed in
	/// with has no access to the hoster portal."
	/// </summary>
	public NotAHosterException(string? email) : base(403, "notAHoster", $"The account {email ?? "you signed in with"} has no access to the hoster portal.")
	{
	}
}


/// <summary>
/// Status 403, with a message scoped to registering or changing machines rather than to gaming
/// sessions.
/// </summary>
public class HosterBannedException : BaseException
{
	public HosterBannedException() : base(403, "hosterBanned", "Your account is banned, so you cannot register or change machines.")
	{
	}
}


public class MachineNameRequiredException : BaseException
{
	public MachineNameRequiredException() : base(400, "machineNameRequired", "Give the machine a name so you can tell it apart from your others.")
	{
	}
}


public class HosterRigLimitReachedException : BaseException
{
	/// <summary>
	/// The caller supplies the current limit; for example, 3 produces "You have reached your limit
	/// of 3 machines."
	/// </summary>
	public HosterRigLimitReachedException(int maxRigs) : base(400, "hosterRigLimitReached", $"You have reached your limit of {maxRigs} machines. Contact QuabeTec to have it raised.")
	{
	}
}


public class GamingPCNotReadyForReviewException : BaseException
{
	public GamingPCNotReadyForReviewException() : base(400, "gamingPCNotReadyForReview", "The machine does not meet the requirements for review yet.")
	{
	}
}


/// <summary>
/// Raised when a machine with known problems is submitted before those problems have been
/// confirmed.
/// </summary>
public class GamingPCProblemsNotAcknowledgedException : BaseException
{
	public GamingPCProblemsNotAcknowledgedException() : base(400, "gamingPCProblemsNotAcknowledged", "Confirm that you know about the machine's problems before you submit it.")
	{
	}
}


public class InvalidListingStateTransitionException : BaseException
{
	/// <summary>
	/// Both state names are inserted as given; for example, ("A", "B") gives "A machine cannot move
	/// from A to B."
	/// </summary>
	public InvalidListingStateTransitionException(string from, string to) : base(400, "invalidListingStateTransition", $"A machine cannot move from {from} to {to}.")
	{
	}
}


/// <summary>
/// Prevents deleting a hoster that still owns gaming PCs, so those PCs have to be removed or
/// reassigned first.
/// </summary>
public class HosterHasGamingPCsException : BaseException
{
	public HosterHasGamingPCsException() : base(400, "hosterHasGamingPCs", "The hoster still owns gaming PCs and cannot be deleted.")
	{
	}
}


public class GamingPCNotPausableException : BaseException
{
	/// <summary>
	/// The rejected listing state is named in the message, because only offered machines can be
	/// paused.
	/// </summary>
	public GamingPCNotPausableException(string listingState) : base(400, "gamingPCNotPausable", $"A machine in {listingState} is not offered, so it cannot be paused.")
	{
	}
}


public class MaintenanceHoldNotApplicableException : BaseException
{
	/// <summary>
	/// The rig's current state is inserted into the message, for example "A rig in X cannot be held
	/// in maintenance."
	/// </summary>
	public MaintenanceHoldNotApplicableException(string rigState) : base(400, "maintenanceHoldNotApplicable", $"A rig in {rigState} cannot be held in maintenance.")
	{
	}
}


public class InvalidBaselinePasswordException : BaseException
{
	/// <summary>
	/// The caller passes the field name; for example, "NewPassword" yields "NewPassword must not be
	/// empty or contain double quotes."
	/// </summary>
	public InvalidBaselinePasswordException(string field) : base(400, "invalidBaselinePassword", $"{field} must not be empty or contain double quotes.")
	{
	}
}


public class InvalidPageFileSizeException : BaseException
{
	/// <summary>
	/// Only the message states the allowed sizes, 0 or 1024 to 131072 MB; the constructor accepts
	/// any int, so 512 produces this error text unchanged.
	/// </summary>
	public InvalidPageFileSizeException(int megabytes) : base(400, "invalidPageFileSize", $"Page file size {megabytes} MB is not allowed: use 0 for no page file, or 1024 to 131072 MB.")
	{
	}
}


public class SmartPlugNotFoundException : BaseException
{
	public SmartPlugNotFoundException() : base(400, "smartPlugNotFound", "The machine has no smart plug.")
	{
	}
}


/// <summary>
/// Returned as 400 even though the missing MQTT broker address is a server setting.
/// </summary>
public class SmartPlugBrokerNotConfiguredException : BaseException
{
	public SmartPlugBrokerNotConfiguredException() : base(400, "smartPlugBrokerNotConfigured", "The MQTT broker address for smart plugs is not configured on this server.")
	{
	}
}


public class GameNotAvailableException : BaseException
{
	/// <summary>
	/// Joins the ids with ", ", so ["a", "b"] gives "...on a machine: a, b."; an empty sequence
	/// leaves ": ." at the end.
	/// </summary>
	public GameNotAvailableException(IEnumerable<string> gameIds) : base(400, "gameNotAvailable", $"These games cannot be installed on a machine: {string.Join(", ", gameIds)}.")
	{
	}
}


public class MachineNameTooLongException : BaseException
{
	/// <summary>
	/// For example, a maxLength of 32 produces "The machine name can be at most 32 characters
	/// long."
	/// </summary>
	public MachineNameTooLongException(int maxLength) : base(400, "machineNameTooLong", $"The machine name can be at most {maxLength} characters long.")
	{
	}
}


public class NotEnoughDiskSpaceException : BaseException
{
	/// <summary>
	/// The "0" format rounds both values to whole gigabytes; for example, 12.6 and 3.2 show as
	/// "about 13 GB more" and "only 3 GB".
	/// </summary>
	public NotEnoughDiskSpaceException(double requiredGb, double availableGb) : base(400, "notEnoughDiskSpace", $"The selected games need about {requiredGb:0} GB more, but the machine has only {availableGb:0} GB to spare. Deselect some games or free up space on the machine.")
	{
	}
}


/// <summary>
/// Derives from Exception, not BaseException, so it has no ErrorCode, and handlers that match
/// BaseException do not match it.
/// </summary>
public class NetBirdApiException : Exception
{
	/// <summary>
	/// The status code and body come from the failed HTTP response; the body may be omitted and
	/// then stays null.
	/// </summary>
	public NetBirdApiException(int statusCode, string message, string? responseBody = null) : base(message)
	{
		StatusCode = statusCode;
		ResponseBody = responseBody;
	}


	public int StatusCode { get; }


	public string? ResponseBody { get; }
}
