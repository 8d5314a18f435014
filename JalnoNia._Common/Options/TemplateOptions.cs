namespace JalnoNia._Common.Options;

/// <summary>
/// Empty unless the setting is configured.
/// </summary>
public class TemplateOptions
{
    /// <summary>Password of the user in the rig's template image.</summary>
    public string TemplatePassword { get; set; } = string.Empty;
}
