/*
 * Shortens a string to at most maxLength characters; null passes through unchanged, and a negative
 * length throws.
 */
namespace JalnoNia._Common.Extensions;

public static class StringExtensions
{
	public static string? Truncate(this string? value, int maxLength)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(maxLength);

		if (value != null && value.Length > maxLength)
		{
			return value.Substring(0, maxLength);
		}

		return value;
	}
}
