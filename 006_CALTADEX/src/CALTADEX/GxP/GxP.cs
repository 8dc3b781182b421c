/*
 * Turns an integration's collection and app names into a fixed executable path, then builds a
 * command line by filling placeholders from an argument sheet and starts that executable.
 * ExecutablePath picks a per-product helper by collection, and each helper picks a path by app
 * name. IntegrationLaunchInfo builds cmdline in its constructor, so the working-folder file lookup
 * and any save dialog run at construction, before launch is called. Exists remembers each
 * File.Exists answer for the lifetime of the process.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CALTADEX.CFR;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP
{

public static class IntegrationExecutable
{
    public static string? ExecutablePath(CFR.Integration i)
    {
        // A known collection with an unknown app name yields null from its helper, while an
        // unknown collection throws NotImplementedException.
        return i.Collection switch
        {
            "PhoretixArray" => _arrayExe(i.App),
            "Phoretix1D" => _oneDeeExe(i.App),
            "PhoretixColony" => _colonyExe(i.App),
            "PhoretixToolbox" => _toolboxExe(i.App),
            "SpotMap" => _spotmapExe(i.App),
            "AzureSpotPro" => _azureSpotProExe(i.App),
            "IQTL10" => _iqtl10Exe(i.App),
            "IQTL11" => _iqtl11Exe(i.App),
            "CLIQS" => null,
            "TEER96" => _teer96Exe(i.App),
            "MIPAR" => _miparExe(i.App),
            "DEWESOFT" => _dewesoftExe(i.App),
            _ => throw new NotImplementedException("unknown integration collection " + i.Collection)
        };
    }

    private static string? _arrayExe(string app) => _phoretixExe(@"C:\Program Files\Phoretix Array", "Phoretix Array.exe", app);

    private static string? _oneDeeExe(string app) => _phoretixExe(@"C:\Program Files\Phoretix1D", "Phoretix1D.exe", app);

    private static string? _colonyExe(string app) => _phoretixExe(@"C:\Program Files\Phoretix Colony Counter", "Phoretix Colony Counter.exe", app);

    private static string? _toolboxExe(string app) => _phoretixExe(@"C:\Program Files\Phoretix Toolbox", "Phoretix Toolbox.exe", app);

    /// <summary>
    /// The Phoretix products share one layout: the home executable sits in the folder root and the
    /// tools sit under resources, so _arrayExe("CalGen") gives C:\Program Files\Phoretix
    /// Array\resources\GenerateCal.exe.
    /// </summary>
    private static string? _phoretixExe(string folder, string homeExe, string app)
    {
        return app switch
        {
            "Home"           => Path.Combine(folder, homeExe),
            "CalGen"         => Path.Combine(folder, "resources", "GenerateCal.exe"),
            "CalApply"       => Path.Combine(folder, "resources", "ApplyCal.exe"),
            "ImageInspector" => Path.Combine(folder, "resources", "ImageInspector.exe"),
            _                => null
        };
    }

    private static string? _azureSpotProExe(string app)
    {
        const string folder = @"C:\Program Files\AzureSpot Pro";
        return app switch
        {
            "Home"           => Path.Combine(folder, "AzureSpot Pro.exe"),
            "CalGen"         => Path.Combine(folder, "GenerateCal.exe"),
            "CalApply"       => Path.Combine(folder, "ApplyCal.exe"),
            "ImageInspector" => Path.Combine(folder, "ImageInspector.exe"),
            _                => null
        };
    }
    
    private static string? _teer96Exe(string app)
    {
        const string folder = @"C:\Program Files\Applied BioPhysics\ECIS TEER96";
        return app switch
        {
            "Core"   => Path.Combine(folder, "ECIS2_Core.exe"),
            "TEER96" => Path.Combine(folder, "TEER96.exe"),
            "Explorer" => @"C:\Windows\Explorer.exe",
            _        => null
        };
    }
    
    /// <summary>
    /// The app argument is not used, so every app name maps to the same MIPAR.exe; when the
    /// miparInstall environment variable is unset the result is an empty string rather than null.
    /// </summary>
    private static string _miparExe(string app)
    {
        var miparInstall = Environment.GetEnvironmentVariable("miparInstall");
        if (miparInstall == null) return "";
        return Path.Combine(miparInstall, "application", "MIPAR.exe");
    }

    private static string? _iqtl10Exe(string app)
    {
        const string folder = @"C:\Program Files\IQTL";
        return app switch
        {
            "Home"           => Path.Combine(folder, "IQTL.exe"),
            "ImageInspector" => Path.Combine(folder, "ImageInspector.exe"),
            _                => null
        };
    }
    
    private static string? _iqtl11Exe(string app)
    {
        const string folder = @"C:\Program Files\ImageQuant CALTADEX";
        return app switch
        {
            "Home"           => Path.Combine(folder, "ImageQuant CALTADEX.exe"),
            "ImageInspector" => Path.Combine(folder, @"resources\ImageInspector.exe"),
            _                => null
        };
    }
    
    private static string? _spotmapExe(string app)
    {
        const string folder = @"C:\Program Files (x86)\SpotMap";
        return app switch
        {
            "SpotMap"        => Path.Combine(folder, "SpotMap.exe"),
            "CalGen"         => Path.Combine(folder, "GenerateCal.exe"),
            "CalApply"       => Path.Combine(folder, "ApplyCal.exe"),
            "ImageInspector" => Path.Combine(folder, "ImageInspector.exe"),
            _                => null
        };
    }
    
    private static string? _dewesoftExe(string app)
    {
        return app switch
        {
            "Core"   => @"C:\Program Files\DewesoftX\Bin64\DEWEsoft.exe",
            "Explorer" => @"C:\Windows\Explorer.exe",
            _        => null
        };
    }

    /// <summary>
    /// Entries are never removed, so an executable installed or deleted after its first check keeps
    /// its earlier answer; keys are exact strings, so two spellings of one path are checked
    /// separately.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, bool> _existenceCache = new();
    
    public static bool Exists(string exe)
    {
        if (!_existenceCache.TryGetValue(exe, out var result))
        {
            result = File.Exists(exe);
            _existenceCache[exe] = result;
        }
        return result;
    }
}

public partial class IntegrationLaunchInfo
{
    public CFR.Integration integration { get; init; }
    public string cmdline { get; init; }

    public IntegrationLaunchInfo(CFR.Integration integration, IntegrationArgs args)
    {
        this.integration = integration;
        // Each CommandLine element is wrapped in double quotes before substitution, so
        // ["{workingFolder}", "-r"] becomes "{workingFolder}" "-r" and the substituted values land
        // inside those quotes.
        this.cmdline = substitute(
            string.Join(' ', integration.CommandLine.Select(a => "\"" + a + "\"")),
            args
        );
    }

    /// <summary>
    /// Run the integration as decribed by the args sheet.
    /// </summary>
    public Process launch()
    {
        var exe = IntegrationExecutable.ExecutablePath(integration);
        // The working directory is the executable's own folder; the analysis working folder
        // reaches the tool only through placeholders in cmdline.
        return Process.Start(new ProcessStartInfo(exe, cmdline) { WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    private static string substitute(string s, IntegrationArgs a)
    {
        // Dates are passed as DateTime ticks, or 0 when absent, and flags as 1 or 0. Only the
        // name-like values go through escapeArg; a null name makes String.Replace remove its
        // placeholder entirely.
        var after = 
            s.Replace("{workingFolder}", a.workingFolder.FullName)
            .Replace("{approved}", (a.approved ? 1 : 0).ToString())
            .Replace("{approvalDate}", (a.approvalDate?.Ticks ?? 0).ToString())
            .Replace("{analysisDate}", (a.analysisDate?.Ticks ?? 0).ToString())
            .Replace("{projectName}", escapeArg(a.project.name))
            .Replace("{user}", escapeArg(a.user))
            .Replace("{analysisUser}", escapeArg(a.analysisUser))
            .Replace("{approveUser}", escapeArg(a.approveUser))
            .Replace("{revision}", a.commitRevision.ToString())
            .Replace("{readOnly}", (a.readOnly ? 1: 0).ToString());

        // Replace later swaps every match of this pattern for the same file path.
        var fileSpec = fileSpecRegex();
        var fileSpecMatch = fileSpec.Match(after);
        if (fileSpecMatch.Success)
        {
            var spec = fileSpecMatch.Groups[1].Value;
            var parts = new string[] { spec };
            // Splitting happens only when a comma appears after the first character. Patterns are
            // tried in order and the first one with any file wins, so for "*.tif, *.png" with only
            // a.png present, a.png's full path is used.
            if (spec.IndexOf(",") > 0)
                parts = spec.Split(",").Select(x => x.Trim()).ToArray();
            var found = false;
            foreach (var p in parts)
            {
                var files = Directory.EnumerateFiles(a.workingFolder.FullName, p);
                if (files.Any())
                {
                    after = fileSpec.Replace(after, files.First());
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                // Throwing here means the IntegrationLaunchInfo constructor fails and no process
                // is started.
                throw new ApplicationException("Required files not present in working folder (" + string.Join(", ", parts) + ")");
            }
        }

        var saveFileSpec = saveFileSpecRegex();
        var saveFileSpecMatch = saveFileSpec.Match(after);
        if (saveFileSpecMatch.Success)
        {
            // Group 1 is the requested extension; anything other than "pdf" throws
            // NotSupportedException before any dialog is shown.
            var fileExt = saveFileSpecMatch.Groups[1].Value;
            var path = "";
            if (fileExt == "pdf")
            {
                var savePdfDialog = new SaveFileDialog();
                savePdfDialog.InitialDirectory = a.workingFolder.FullName;
                savePdfDialog.RestoreDirectory = true ;
                savePdfDialog.Filter = "PDF Files | *.pdf";
                // The ticks value makes each suggestion unique, for example
                // analysis-report-638400000000000000.pdf.
                savePdfDialog.FileName = String.Format("analysis-report-{0}.pdf", DateTime.Now.Ticks);
                // ShowDialog returns a nullable bool, and GetValueOrDefault treats null the same
                // as a cancel, which aborts construction with an exception.
                if (!savePdfDialog.ShowDialog().GetValueOrDefault()) 
                    throw new ApplicationException("User cancel");
                path = savePdfDialog.FileName;
            }
            else
            {
                throw new NotSupportedException("Only PDF supported");
            }
            after = saveFileSpec.Replace(after, path);
        }

        return after;
    }

    /// <summary>
    /// Backslashes directly before a double quote are doubled and the quote itself is escaped, so
    /// a\"b becomes a\\\"b and say "hi" becomes say \"hi\"; backslashes elsewhere are left
    /// unchanged.
    /// </summary>
    private static string? escapeArg(string? value) =>
        value == null ? null : Regex.Replace(value, @"(\\*)""", @"$1$1\""");

    /// <summary>
    /// Group 1 captures the comma-separated pattern list between "{file(" and ")}".
    /// </summary>
    [GeneratedRegex(@"\{file\((.+)\)\}")]
    private static partial Regex fileSpecRegex();
    [GeneratedRegex(@"\{save\((.+)\)\}")]
    private static partial Regex saveFileSpecRegex();
}

}
