/*
 * Holds the Wazuh token setting, which starts as an empty string rather than null until
 * configured.
 */
namespace JalnoNia._Common.Options
{
    public class WazuhOptions
    {
        public string Token { get; set; } = string.Empty;
    }
}
