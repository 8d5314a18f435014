/*
 * Maps a user agent to a coarse OS name, using the first case-insensitive marker it finds in an
 * ordered table.
 */
using System;

namespace JalnoNia._Common;

public static class UserAgentOs {
  /// <summary>
  /// Order matters: iPhone agents also contain "like Mac OS X", so the iOS markers must come before
  /// the macOS ones.
  /// </summary>
  private static readonly (string marker, string name)[] Markers = new[] {
    ("Windows NT", "Windows"),
    ("iPhone", "iOS"),
    ("iPad", "iOS"),
    ("iPod", "iOS"),
    ("Mac OS X", "macOS"),
    ("Macintosh", "macOS"),
    ("Android", "Android"),
    ("CrOS", "ChromeOS"),
    ("Linux", "Linux"),
  };

  public static string FromUserAgent(string userAgent) {
    if (string.IsNullOrWhiteSpace(userAgent)) return "Unknown";
    foreach (var (marker, name) in Markers) {
      if (userAgent.Contains(marker, StringComparison.OrdinalIgnoreCase)) return name;
    }
    // Reached for non-blank input that matches no marker, so it stays distinct from Unknown.
    return "Other";
  }
}
