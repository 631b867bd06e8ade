/*
 * Decides whether attendance features are on, from either an environment variable or a marker file
 * beside the executable.
 */
using System;
using System.IO;

namespace WelmeDex.Desktop.Services
{
    public static class DesktopFeatureFlags
    {
        public static bool AttendanceEnabled => IsEnabled("WELMEDEX_ENABLE_ATTENDANCE") ||
            File.Exists(Path.Combine(AppContext.BaseDirectory, "enable-attendance.flag"));

        private static bool IsEnabled(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            // Accepts only 1, true, yes or on, ignoring case. An unset variable or any other value
            // counts as off.
            return value != null && (
                value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("on", StringComparison.OrdinalIgnoreCase));
        }
    }
}
