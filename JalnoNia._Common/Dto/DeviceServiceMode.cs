/*
 * Defines a three-level device service mode with fixed numeric values, and string names for device
 * service parameters.
 */
namespace JalnoNia._Common.Dto;

public enum DeviceServiceMode
{
  Off = 0,
  DryRun = 1,
  Enforce = 2,
}

public static class DeviceServiceParams
{
  public const string Mode = "DeviceServiceMode";
  public const string Required = "DeviceServiceRequired";
  public const string CriticalProcess = "DeviceServiceCriticalProcess";
}
