namespace JalnoNia._Common.Extensions;

public static class DateTimeExtensions
{
	/// <summary>The moment rounded to the nearest whole minute, keeping its kind.</summary>
	public static DateTime RoundToMinutes(this DateTime value)
	{
		// Half a minute rounds up: 10:15:30 gives 10:16, and 10:15:29 gives 10:15.
		var minutes = Math.Round(value.Ticks / (double)TimeSpan.TicksPerMinute, MidpointRounding.AwayFromZero);
		return new DateTime((long)minutes * TimeSpan.TicksPerMinute, value.Kind);
	}
}
