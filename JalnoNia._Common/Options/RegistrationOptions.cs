/*
 * Holds a single registration switch, which is on by default.
 */
namespace JalnoNia._Common.Options;

public class RegistrationOptions
{
    public bool Enabled { get; set; } = true;
}
