/*
 * Abstract base that carries an HTTP status code and an error code alongside the message, each set
 * by the subclass constructor.
 */
namespace JalnoNia._Common.Exceptions;

public abstract class BaseException : Exception
{
	protected BaseException(int statusCode,
	                        string errorCode,
	                        string message) : base(message)
	{
		StatusCode = statusCode;
		ErrorCode = errorCode;
	}

	public int StatusCode { get; init; }


	public string ErrorCode { get; init; }
}
