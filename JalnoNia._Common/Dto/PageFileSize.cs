using System.Collections.Generic;
using System.Globalization;

namespace JalnoNia._Common.Dto
{
    /// <summary>
    /// The size, in MB, of the page file the agent gives each VM. <c>0</c> means no page file, and
    /// <see cref="MinMb"/>..<see cref="MaxMb"/> sets one of that many MB. It rides on
    /// <c>Parameters[PageFileSize.ParamName]</c>, so the maintenance command carries it to the agent
    /// without the wire message knowing the feature exists.
    /// </summary>
    public static class PageFileSize
    {
        /// <summary>The parameter the size rides on.</summary>
        public const string ParamName = "PageFileSizeMb";

        /// <summary>The smallest non-zero value accepted.</summary>
        public const int MinMb = 1024;

        /// <summary>The largest value accepted.</summary>
        public const int MaxMb = 131072;

        /// <summary><c>true</c> for 0 or a size from <see cref="MinMb"/> to <see cref="MaxMb"/>.</summary>
        public static bool IsValid(int megabytes) => megabytes == 0 || megabytes >= MinMb && megabytes <= MaxMb;

        /// <summary>The requested size, or <c>null</c> if the parameter is absent or unparseable.</summary>
        public static int? FromParams(IReadOnlyDictionary<string, string> parameters)
            => parameters.TryGetValue(ParamName, out var raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var megabytes)
                    ? megabytes
                    : null;

        /// <summary>The value to put in the command, culture-invariant.</summary>
        public static string ToParam(int megabytes) => megabytes.ToString(CultureInfo.InvariantCulture);
    }
}
