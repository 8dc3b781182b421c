using System;
using System.ComponentModel;
using System.Diagnostics;

namespace CALTADEX.GxP.Admin {
    /// <summary>
    /// sc.exe failed: exitCode is its exit code (1060: no such service), or the system error code when
    /// sc.exe could not be started.
    /// </summary>
    public class WindowsServiceException : Exception {
        public WindowsServiceException(int exitCode, string message) : base(message) { this.exitCode = exitCode; }
        public int exitCode { get; }
    }

    /// <summary>
    /// Windows service control through sc.exe (needs an elevated process).
    /// </summary>
    public static class WindowsService {
        /// <summary>command is the service's command line, with its quotes already escaped as \".</summary>
        public static void install(string name, string command) => sc($"create \"{name}\" binPath= \"{command}\"");

        public static void uninstall(string name) => sc($"delete \"{name}\"");

        public static void start(string name) => sc($"start \"{name}\"");

        public static void stop(string name) => sc($"stop \"{name}\"");

        /// <summary>The status text, or the error text when the query fails; it does not throw.</summary>
        public static string query(string name) {
            try {
                return sc($"query \"{name}\"");
            } catch (WindowsServiceException e) {
                return e.Message;
            }
        }

        static string sc(string arguments) {
            try {
                using var p = Process.Start(new ProcessStartInfo("sc.exe", arguments) {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                })!;
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new WindowsServiceException(p.ExitCode, output.Trim());
                return output;
            } catch (Win32Exception e) {
                throw new WindowsServiceException(e.NativeErrorCode, $"sc.exe: {e.Message}");
            }
        }
    }
}
