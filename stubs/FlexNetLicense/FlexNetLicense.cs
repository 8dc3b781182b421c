// Stand-in for the FlexNet licence server's client that the branded GxP client checks its
// licence with. No licence server can be reached here, so checkLicense always refuses
// (FlmLicenseRejection) and the client stays behind its licence gate.
using System.Text.Json;

namespace CALTADEX.GxP.Client
{
    public static class FlexNetLicense
    {
        /// <summary>
        /// The licence configuration file of this Windows user.
        /// </summary>
        public static string licenseFileConfigPath() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "flexnet-license.json");

        /// <summary>
        /// Null when the file cannot be read as a configuration.
        /// </summary>
        public static FlexNetLicenseConfig? readConfig(string path)
        {
            try { return JsonSerializer.Deserialize<FlexNetLicenseConfig>(File.ReadAllText(path)); }
            catch { return null; }
        }

        public static Task checkLicense(FlexNetLicenseConfig cfg) =>
            Task.FromException(new FlmLicenseRejection(cfg.NodeLock
                ? "No node-locked licence on this machine"
                : $"Licence server {cfg.ServerIP} refused the licence"));

        /// <summary>
        /// There is no licence server to configure the client for: nothing is changed.
        /// </summary>
        public static Task configureLicense() => Task.CompletedTask;
    }
}
