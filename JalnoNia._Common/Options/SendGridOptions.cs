namespace JalnoNia._Common.Options;

/// <summary>
/// Only Host has a working default; ApiKey, FromEmail and FromName stay empty until configured.
/// </summary>
public class SendGridOptions
{
    /// <summary>Key of the SendGrid account that sends the mails.</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>Address of SendGrid's API (https://api.sendgrid.com).</summary>
    public string Host { get; set; } = "https://api.sendgrid.com";

    /// <summary>Sender of the mails.</summary>
    public string FromEmail { get; set; } = string.Empty;

    public string FromName { get; set; } = string.Empty;
}
