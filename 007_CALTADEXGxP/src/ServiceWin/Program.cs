using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using CALTADEX.CFR;
using CALTADEX.GxP.SQL;

namespace CALTADEX.GxP.Server
{
    class Program
    {
        static int Main(string[] args)
        {
            var folder = args.FirstOrDefault(a => a.StartsWith("-sf="))?.Substring(4);
            if (folder == null)
            {
                Console.Error.WriteLine("usage: service-win -sf=<secure folder>");
                return 1;
            }

            var config = Config.read(Path.Combine(folder, "server.config"));
            var r = CFRConnect.connect(folder, config.archiveVolumes);
            if (r.status != CFRConnectStatus.OK)
            {
                Log.write($"Cannot open secure folder {folder} - {r.statusString}");
                return 2;
            }

            var server = new GxPHTTPServer(r.cfr);
            server.start(config.remote, config.http ? config.httpPort : null, config.https ? config.httpsPort : null);
            Log.write($"service-win: {folder} on http {(config.http ? config.httpPort : "off")}, https {(config.https ? config.httpsPort : "off")}");

            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                // Started by the Windows service control manager (AdminTool installs it with sc.exe):
                // answer it until the service is stopped.
                server.listen(fault => Log.write($"service-win: {fault}"));
                ServiceBase.Run(new GxPService(server));
                return 0;
            }

            // Ctrl+C and the process being ended (SIGTERM) both stop the server and let Main return.
            using var stopped = new ManualResetEventSlim();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.Set(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.Set(); });
            server.listen(fault => Log.write($"service-win: {fault}"));
            stopped.Wait();
            server.stop();
            return 0;
        }
    }

    /// <summary>
    /// The Windows service around a started server: stopping the service stops the server.
    /// </summary>
    class GxPService(GxPHTTPServer server) : ServiceBase
    {
        protected override void OnStop() => server.stop();
    }
}
