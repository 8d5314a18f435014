using System;
using System.Text.Json.Serialization;
using JalnoNia._Common.Enums;

namespace JalnoNia._Common.Dto;

/// <summary>
/// Shared constants for rearm tracking on the gaming PC.
/// </summary>
public static class WindowsLicenseRearm
{
  public const string CheckName = "WindowsLicenseRearmed";

  /// <summary>
  /// Threshold is 36 hours.
  /// </summary>
  public static readonly TimeSpan Threshold = TimeSpan.FromHours(36);

  /// <summary>EvaluationPeriod (90d).</summary>
  public static readonly TimeSpan EvaluationPeriod = TimeSpan.FromDays(90);

  /// <summary>Free extension gained per rearm (90d − 36h).</summary>
  public static TimeSpan GainPerRearm => EvaluationPeriod - Threshold;
}
