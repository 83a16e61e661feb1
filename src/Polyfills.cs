using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>Marks a partial method whose regular expression the build supplies; on .NET Framework the part below does.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string pattern, RegexOptions options) { }
    }
}

namespace Zenvora.Desktop
{
    /// <summary>
    /// Framework members that .NET Framework 4.8 lacks and the Polyfill package does not supply.
    /// </summary>
    internal static class FrameworkPolyfills
    {
        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>Mono's TextBox draws no placeholder, so the hint is kept as the box's accessible description.</summary>
        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => box.AccessibleDescription ?? "";
                set => box.AccessibleDescription = value;
            }
        }
    }

    /// <summary>A calendar day without a time of day.</summary>
    internal readonly record struct DateOnly(int Year, int Month, int Day)
    {
        public static DateOnly FromDateTime(DateTime value) => new(value.Year, value.Month, value.Day);
    }

    internal static partial class DesktopAppProtocol
    {
        private static readonly Regex idPattern = new("^[A-Za-z0-9_-]{1,96}$", RegexOptions.CultureInvariant);
        internal static partial Regex IdPattern() => idPattern;
    }
}
