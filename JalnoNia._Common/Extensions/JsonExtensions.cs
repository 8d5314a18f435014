/*
 * Tries JSON deserialization without throwing: blank input returns false, a parse exception is
 * logged when a logger is given, and a null result such as the literal null also returns false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.Extensions.Logging;


namespace JalnoNia._Common.Extensions;

public static class JsonExtensions
{
	public static bool TryDeserialize<T>(this string json,
	                                     [NotNullWhen(true)] out T? result,
	                                     JsonSerializerOptions? options = null,
	                                     ILogger? logger = null)
	{
		result = default;

		if (string.IsNullOrWhiteSpace(json))
		{
			return false;
		}

		try
		{
			result = JsonSerializer.Deserialize<T>(json, options);
			return result != null;
		}
		catch (Exception ex)
		{
			logger?.LogError(ex, "Failed to parse json: {Json}", json);
			return false;
		}
	}
}
