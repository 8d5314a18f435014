namespace JalnoNia.Web.Domain.Enums;

/// <summary>
/// SHELLY is 0, so an unset Vendor still reads SHELLY.
/// </summary>
public enum SmartPlugVendor
{
    SHELLY                          // Gen2 Shelly smart plugs — only vendor until another is supported
}
