/*
 * Wraps an external licensing command-line tool. Each public call builds an argument list, runs
 * the tool on a thread-pool task with stdout captured, and returns the exit code and text as a
 * CLIResult. The executable is looked for next to this assembly, then in a fixed folder, and
 * otherwise is started by its bare name.
 */
using System.Diagnostics;
using System.Reflection;

namespace CALTADEX.HOGLIC;

public record CLIResult(int Code, string Output)
{
	public bool IsError => Output.Contains("\"error\":");
}

public static class CLI
{
	private static string exePath(string thing)
	{
		string text = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), thing);
		if (File.Exists(text))
		{
			return text;
		}

		text = Path.Combine("C:\\dev\\hoglic_arena\\bin", thing);
		return File.Exists(text) ? text : thing;
	}

	public static void Manage()
	{
		Process.Start(exePath("hoglic_ui\\hoglic_ui.exe"));
	}

	private static CLIResult executable(string[] args)
	{
		try
		{
			var startInfo = new ProcessStartInfo(exePath("hogcli.exe"))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				CreateNoWindow = true
			};
			foreach (string x in args)
			{
				startInfo.ArgumentList.Add(x.Trim());
			}

			var process = Process.Start(startInfo);

			// Reading stdout to the end before WaitForExit keeps the child from blocking on a full
			// pipe. A launch failure becomes code 999, with the exception text as Output.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return new CLIResult(process.ExitCode, output);
		} catch ( Exception ex ) {
			return new CLIResult(999, ex.ToString());
		}

	}

	private static Task<CLIResult> executeAsync(string[] args)
	{
		return Task.Run(() => executable(args));
	}

	public static async Task<CLIResult> check(string feature, string a)
	{
		return await executeAsync(["preflight", feature]);
	}

	public static async Task<CLIResult> activate(string code, string offlineFile)
	{
		// offlineFile must not be null; an empty string selects the form without -s.
		if (offlineFile.Length > 0)
		{
			return await executeAsync(["activate", "-c", code, "-s", offlineFile]);
		}
		else
		{
			return await executeAsync(["activate", "-c", code]);
		}
	}

	public static async Task<CLIResult> process(string responseFile)
	{
		return await executeAsync(["process", "-f", responseFile]);
	}
}
