/*
 * Holds the Guacamole ping address setting, which starts as an empty string rather than null.
 */
namespace JalnoNia._Common.Options
{
    public class GuacamoleOptions
    {
        public string PingAddress { get; set; } = string.Empty;
    }
}
