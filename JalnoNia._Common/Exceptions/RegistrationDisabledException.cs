/*
 * Defines the exception for refused registration, which passes status 403, a fixed error code and
 * a message to the base exception.
 */
namespace JalnoNia._Common.Exceptions;

public class RegistrationDisabledException : BaseException
{
    public RegistrationDisabledException() : base(
        403,
        "registrationDisabled", 
        "Registration is currently disabled on this environemnt. Please use https://gaming.example/ instead.")
    {
    }
}
