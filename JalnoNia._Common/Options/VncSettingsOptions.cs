namespace JalnoNia._Common.Options
{
    /// <summary>
    /// Both values default to empty strings when not configured.
    /// </summary>
    public class VncSettingsOptions
    {
        /// <summary>The key shared with the Guacamole JSON authentication, in hex (signs and encrypts the link's data).</summary>
        public string SecretKey { get; set; } = string.Empty;

        /// <summary>The address of the Guacamole client the link opens.</summary>
        public string VncBaseUrl { get; set; } = string.Empty;
    }
}
