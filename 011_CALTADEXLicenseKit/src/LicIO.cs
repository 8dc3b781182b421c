/*
 * Runs the TLACS executable as a hidden child process, one verb per public method, and returns its
 * exit code and standard output. Each public method puts its verb first in the argument list and
 * passes it to the shared private runner. The runner executes on a thread-pool task, so callers
 * can await it without blocking.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace CALTADEX.LicenseKit
{
    public static class LicIO
    {
        /// <summary>
        /// Arguments are added through ArgumentList, so each one reaches the process as a separate,
        /// individually quoted argument. A null becomes an empty string rather than being dropped,
        /// which keeps every argument in its position.
        /// </summary>
        private static Task<LicenseResult> TLACS(string tlacspath, params string[] args)
        {
            return Task.Run(() =>
            {
                // Start the TLACS binary process.
                var cmd = new Process
                {
                    StartInfo =
                    {
                        FileName = tlacspath,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    }
                };
                foreach (var arg in args)
                {
                    cmd.StartInfo.ArgumentList.Add(arg ?? "");
                }
                cmd.Start();
                // The output is read to the end before waiting for exit, because waiting first
                // could stall once the child fills the redirected pipe buffer.
                string output = cmd.StandardOutput.ReadToEnd();
                cmd.WaitForExit();
                if (cmd.ExitCode == 0)
                {
                    return new LicenseResult() { Code = 0, Output = output };
                }
                return new LicenseResult() { Code = cmd.ExitCode, Output = output };
            });
        }

        public static Task<LicenseResult> Acquire(string tlacspath, string activationid, string feature, string version, string offlineRequestFile = "")
        {
            return TLACS(tlacspath, "acquire", activationid, feature, version, offlineRequestFile);
        }

        public static Task<LicenseResult> Return(string tlacspath, string activationid, string feature, string version, string offlineRequestFile = "")
        {
            return TLACS(tlacspath, "return", activationid, feature, version, offlineRequestFile);
        }

        public static Task<LicenseResult> Check(string tlacspath, string feature, string version)
        {
            return TLACS(tlacspath, "check", feature, version);
        }

        public static Task<LicenseResult> Process(string tlacspath, string responsefile)
        {
            return TLACS(tlacspath, "process", responsefile);
        }

        public static Task<LicenseResult> Proxy(string tlacspath, string requestFile)
        {
            return TLACS(tlacspath, "proxy", requestFile);
        }
    }
}
