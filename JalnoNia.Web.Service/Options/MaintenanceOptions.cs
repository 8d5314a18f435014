/*
 * Settings for the SteamCMD path and Steam login. All three are required members, so an object
 * initializer must set each one.
 */
namespace JalnoNia.Web.Service.Options;

public class MaintenanceOptions
{
    public required string SteamCMDPath { get; set; }
    public required string SteamUser { get; set; }
    public required string SteamPassword { get; set; }
}
