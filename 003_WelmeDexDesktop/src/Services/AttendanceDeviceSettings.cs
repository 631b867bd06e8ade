/*
 * Holds the connection settings for an attendance device. It picks a default SDK folder when
 * constructed, by probing fixed locations for a known SDK file.
 */
using System;
using System.IO;

namespace WelmeDex.Desktop.Services
{
    public sealed class AttendanceDeviceSettings
    {
        public string SdkDirectory { get; set; } = FindDefaultSdkDirectory();

        public string IpAddress { get; set; } = "192.168.1.220";

        public int Port { get; set; } = 5005;

        public int CommKey { get; set; }

        public int MachineNumber { get; set; } = 1;

        private static string FindDefaultSdkDirectory()
        {
            // The folders are checked in order: beside the executable, a nested folder beside it,
            // the same nested folder four levels up, and then under the user's desktop.
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "AttendanceSdk"),
                Path.Combine(AppContext.BaseDirectory, "May cham cong", "AttendanceF"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "May cham cong", "AttendanceF")),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "APP Ca Phe", "May cham cong", "AttendanceF")
            };

            // The first folder that holds any of the three SDK files wins. With no match, the
            // directory is an empty string rather than null.
            return Array.Find(candidates, path =>
                File.Exists(Path.Combine(path, "TM200PC.ocx")) ||
                File.Exists(Path.Combine(path, "SBXPC.ocx")) ||
                File.Exists(Path.Combine(path, "SBXPCDLL64.dll"))
                ) ?? string.Empty;
        }
    }
}
