/*
 * Builds a fixed, in-memory table of launchable actions. Each entry pairs a product collection and
 * a helper application with a user-facing function name and the argument list to start it with.
 * Per-product factory methods each return a hand-written array, and the four Phoretix products
 * share one template that differs only by collection name. A merge step concatenates the selected
 * arrays, in a fixed order, into a single static array that the static initializer builds once.
 * Arguments are stored as literal strings: brace-delimited tokens such as {workingFolder}, {user}
 * or {file(*.tlcal)} are kept verbatim, and nothing here expands them.
 */
namespace CALTADEX.CFR;


/// <summary>
/// Immutable record. Its generated equality compares Collection, App, Function and the CommandLine
/// array by reference, not by contents, so two entries with identical argument text are unequal
/// unless they share one array.
/// </summary>
public record Integration(string Collection, string App, string Function, string[] CommandLine)
{
}

/// <summary>
/// Exposes only the merged array and offers no search by Collection, App or Function.
/// </summary>
public static class IntegrationCollection
{
	/// <summary>
	/// Filled once by the static initializer from Merged. readonly fixes only the field's
	/// reference: this array and each entry's CommandLine array are the same instances for every
	/// reader, so writing to them changes what all later readers see. It holds 70 entries: 4 × 10
	/// Phoretix, 8 SpotMap, 9 AzureSpotPro, 5 IQTL11 and 8 CLIQS.
	/// </summary>
	public static readonly Integration[] Integrations = Merged();


	/// <summary>
	/// Concatenates the per-product arrays into one. It keeps both the order of the groups listed
	/// below and the order of entries within each group, so the first ten elements are the
	/// PhoretixArray set and the last eight are CLIQS.
	/// </summary>
	private static Integration[] Merged()
	{
		// The order of this list is the group order of the final array, and a product's entries
		// reach Integrations only if its factory is called here.
		Integration[][] candidates =
		[
			PhoretixArrayIntegrations(),
			Phoretix1DIntegrations(),
			PhoretixColonyIntegrations(),
			PhoretixToolboxIntegrations(),
			SpotmapIntegrations(),
			AzureSpotIntegrations(),
			IQTL11Integrations(),
			CLIQSIntegrations()
		];

		// The nested from clauses flatten the jagged array, as SelectMany would. ToArray
		// materialises the result, so the field holds a fixed snapshot rather than a query that is
		// re-evaluated on each read.
		return (from x in candidates from y in x select y).ToArray();
	}

	/// <summary>
	/// SpotMap actions. Here the main app is named SpotMap rather than Home, and there is no Create
	/// Multiplex or Edit Image entry. Main-app arguments use the single-token --name=value form.
	/// CalGen arguments are separate flag and value tokens preceded by a file token, so a new
	/// argument should follow the style of the entry it joins.
	/// </summary>
	private static Integration[] SpotmapIntegrations()
	{
		// Each declared length must equal its initializer count or the compiler rejects the array,
		// so adding or removing an entry or argument means updating the number, here and in every
		// string[N] below. Analyze and View differ only in --cfr-read-only. Analysis Report is
		// View plus a leading report argument carrying a {save(pdf)} token, giving 11 arguments.
		// Calibrate has 19 arguments: one file token followed by nine flag/value pairs.
		return new Integration[8]
		{
			new Integration("SpotMap", "SpotMap", "Analyze", new string[10]
			{
				"--cfr-read-only=false",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("SpotMap", "SpotMap", "Analysis Report", new string[11]
			{
				"--cfr-analysis-report={save(pdf)}",
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("SpotMap", "SpotMap", "View", new string[10]
			{
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("SpotMap", "CalGen", "Calibrate", new string[19]
			{
				"{file(*.tlcal, *.gel, *.tif, *.tiff, *.png, *.jpg)}",
				"--cfr-folder",
				"{workingFolder}",
				"--cfr-project-name",
				"{projectName}",
				"--cfr-user",
				"{user}",
				"--cfr-revision",
				"{revision}",
				"--cfr-approveUser",
				"{approveUser}",
				"--cfr-analysisUser",
				"{analysisUser}",
				"--cfr-approved",
				"{approved}",
				"--cfr-analysisDate",
				"{analysisDate}",
				"--cfr-approvalDate",
				"{approvalDate}"
			}),
			new Integration("SpotMap", "CalGen", "Calibration Report", new string[20]
			{
				"{file(*.tlcal)}",
				"--report",
				"--cfr-folder",
				"{workingFolder}",
				"--cfr-project-name",
				"{projectName}",
				"--cfr-user",
				"{user}",
				"--cfr-revision",
				"{revision}",
				"--cfr-approveUser",
				"{approveUser}",
				"--cfr-analysisUser",
				"{analysisUser}",
				"--cfr-approved",
				"{approved}",
				"--cfr-analysisDate",
				"{analysisDate}",
				"--cfr-approvalDate",
				"{approvalDate}"
			}),
			new Integration("SpotMap", "CalApply", "Apply Calibration", new string[2] { "--cfr-folder", "{workingFolder}" }),
			new Integration("SpotMap", "CalGen", "Export Calibration", new string[2] { "{file(*.tlcal)}", "--export" }),
			new Integration("SpotMap", "ImageInspector", "Inspect", new string[1] { "{workingFolder}" })
		};
	}

	/// <summary>
	/// Each of these four wrappers calls PhoretixIntegrations with its own collection name. The
	/// four products therefore get identical App, Function and argument lists and differ only in
	/// Collection, and a change to the shared template affects all four at once.
	/// </summary>
	private static Integration[] PhoretixArrayIntegrations() => PhoretixIntegrations("PhoretixArray");

	/// <summary>
	/// Every call builds new arrays, so these entries share no instances with the other Phoretix
	/// groups.
	/// </summary>
	private static Integration[] Phoretix1DIntegrations() => PhoretixIntegrations("Phoretix1D");

	private static Integration[] PhoretixColonyIntegrations() => PhoretixIntegrations("PhoretixColony");

	private static Integration[] PhoretixToolboxIntegrations() => PhoretixIntegrations("PhoretixToolbox");

	/// <summary>
	/// AzureSpotPro actions. The Home app has the same entries as SpotMap's main app plus Create
	/// Multiplex, giving nine entries. Create Multiplex passes --cfr-create-multiplex=1 with six
	/// arguments and leaves out approveUser, approved, analysisDate and approvalDate.
	/// </summary>
	private static Integration[] AzureSpotIntegrations()
	{
		// Analysis Report here, as for SpotMap and IQTL11, sends a {save(pdf)} token as the report
		// value, whereas the Phoretix and CLIQS entries send the literal 1.
		return new Integration[9]
		{
			new Integration("AzureSpotPro", "Home", "Analyze", new string[10]
			{
				"--cfr-read-only=false",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("AzureSpotPro", "Home", "Analysis Report", new string[11]
			{
				"--cfr-analysis-report={save(pdf)}",
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("AzureSpotPro", "Home", "Create Multiplex", new string[6]
			{
				"--cfr-create-multiplex=1",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("AzureSpotPro", "Home", "View", new string[10]
			{
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("AzureSpotPro", "CalGen", "Calibrate", new string[19]
			{
				"{file(*.tlcal, *.gel, *.tif, *.tiff, *.png, *.jpg)}",
				"--cfr-folder",
				"{workingFolder}",
				"--cfr-project-name",
				"{projectName}",
				"--cfr-user",
				"{user}",
				"--cfr-revision",
				"{revision}",
				"--cfr-approveUser",
				"{approveUser}",
				"--cfr-analysisUser",
				"{analysisUser}",
				"--cfr-approved",
				"{approved}",
				"--cfr-analysisDate",
				"{analysisDate}",
				"--cfr-approvalDate",
				"{approvalDate}"
			}),
			new Integration("AzureSpotPro", "CalGen", "Calibration Report", new string[20]
			{
				"{file(*.tlcal)}",
				"--report",
				"--cfr-folder",
				"{workingFolder}",
				"--cfr-project-name",
				"{projectName}",
				"--cfr-user",
				"{user}",
				"--cfr-revision",
				"{revision}",
				"--cfr-approveUser",
				"{approveUser}",
				"--cfr-analysisUser",
				"{analysisUser}",
				"--cfr-approved",
				"{approved}",
				"--cfr-analysisDate",
				"{analysisDate}",
				"--cfr-approvalDate",
				"{approvalDate}"
			}),
			new Integration("AzureSpotPro", "CalApply", "Apply Calibration", new string[2] { "--cfr-folder", "{workingFolder}" }),
			new Integration("AzureSpotPro", "CalGen", "Export Calibration", new string[2] { "{file(.+\\.tlcal)}", "--export" }),
			new Integration("AzureSpotPro", "ImageInspector", "Inspect", new string[1] { "{workingFolder}" })
		};
	}

	private static Integration[] IQTL10Integrations()
	{
		return new Integration[5]
		{
			new Integration("IQTL10", "Home", "Analyze", new string[10]
			{
				"--cfr-read-only=false",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("IQTL10", "Home", "Analysis Report", new string[11]
			{
				"--cfr-analysis-report={save(pdf)}",
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("IQTL10", "Home", "Create Multiplex", new string[6]
			{
				"--cfr-create-multiplex=1",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("IQTL10", "Home", "View", new string[10]
			{
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("IQTL10", "ImageInspector", "Inspect", new string[1] { "{workingFolder}" })
		};
	}

	/// <summary>
	/// IQTL11 actions. Only the Home app and ImageInspector appear, with no CalGen or CalApply
	/// entries, so this collection has no calibration functions.
	/// </summary>
	private static Integration[] IQTL11Integrations()
	{
		// Five entries: Analyze, Analysis Report, Create Multiplex, View and Inspect. Inspect
		// passes the working-folder token as its only, positional argument.
		return new Integration[5]
		{
			new Integration("IQTL11", "Home", "Analyze", new string[10]
			{
				"--cfr-read-only=false",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("IQTL11", "Home", "Analysis Report", new string[11]
			{
				"--cfr-analysis-report={save(pdf)}",
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("IQTL11", "Home", "Create Multiplex", new string[6]
			{
				"--cfr-create-multiplex=1",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("IQTL11", "Home", "View", new string[10]
			{
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("IQTL11", "ImageInspector", "Inspect", new string[1] { "{workingFolder}" })
		};
	}

	/// <summary>
	/// CLIQS actions. The main app is named 1D, and the set has the same eight functions as
	/// SpotMap, except that Analysis Report passes --cfr-analysis-report=1 instead of a save token.
	/// </summary>
	private static Integration[] CLIQSIntegrations()
	{
		// Calibration Report, with 20 arguments, is Calibrate with the file filter narrowed to
		// *.tlcal and --report inserted after it. Export Calibration needs only the file token and
		// --export.
		return new Integration[8]
		{
			new Integration("CLIQS", "1D", "Analyze", new string[10]
			{
				"--cfr-read-only=false",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("CLIQS", "1D", "Analysis Report", new string[11]
			{
				"--cfr-analysis-report=1",
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("CLIQS", "1D", "View", new string[10]
			{
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration("CLIQS", "CalGen", "Calibrate", new string[19]
			{
				"{file(*.tlcal, *.gel, *.tif, *.tiff, *.png, *.jpg)}",
				"--cfr-folder",
				"{workingFolder}",
				"--cfr-project-name",
				"{projectName}",
				"--cfr-user",
				"{user}",
				"--cfr-revision",
				"{revision}",
				"--cfr-approveUser",
				"{approveUser}",
				"--cfr-analysisUser",
				"{analysisUser}",
				"--cfr-approved",
				"{approved}",
				"--cfr-analysisDate",
				"{analysisDate}",
				"--cfr-approvalDate",
				"{approvalDate}"
			}),
			new Integration("CLIQS", "CalGen", "Calibration Report", new string[20]
			{
				"{file(*.tlcal)}",
				"--report",
				"--cfr-folder",
				"{workingFolder}",
				"--cfr-project-name",
				"{projectName}",
				"--cfr-user",
				"{user}",
				"--cfr-revision",
				"{revision}",
				"--cfr-approveUser",
				"{approveUser}",
				"--cfr-analysisUser",
				"{analysisUser}",
				"--cfr-approved",
				"{approved}",
				"--cfr-analysisDate",
				"{analysisDate}",
				"--cfr-approvalDate",
				"{approvalDate}"
			}),
			new Integration("CLIQS", "CalApply", "Apply Calibration", new string[2] { "--cfr-folder", "{workingFolder}" }),
			new Integration("CLIQS", "CalGen", "Export Calibration", new string[2] { "{file(*.tlcal)}", "--export" }),
			new Integration("CLIQS", "ImageInspector", "Inspect", new string[1] { "{workingFolder}" })
		};
	}

	/// <summary>
	/// Shared template for the four Phoretix collections: ten entries, and the only ones in the
	/// table with an Edit Image function. The collection argument goes unchanged into every entry's
	/// Collection field, and its value is not checked.
	/// </summary>
	private static Integration[] PhoretixIntegrations(string collection)
	{
		// Edit Image opens the main app writable with --cfr-edit-image=1 and passes only the
		// folder and user, with no approval or revision tokens. Apply Calibration passes
		// --cfr-folder and its value as two tokens, in the CalGen style rather than the
		// --name=value form.
		return new Integration[10]
		{
			new Integration(collection, "Home", "Analyze", new string[10]
			{
				"--cfr-read-only=false",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration(collection, "Home", "Edit Image", new string[4] { "--cfr-read-only=false", "--cfr-edit-image=1", "--cfr-folder={workingFolder}", "--cfr-user={user}" }),
			new Integration(collection, "Home", "Analysis Report", new string[11]
			{
				"--cfr-analysis-report=1",
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration(collection, "Home", "Create Multiplex", new string[6]
			{
				"--cfr-create-multiplex=1",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration(collection, "Home", "View", new string[10]
			{
				"--cfr-read-only=true",
				"--cfr-folder={workingFolder}",
				"--cfr-user={user}",
				"--cfr-approveUser={approveUser}",
				"--cfr-analysisUser={analysisUser}",
				"--cfr-approved={approved}",
				"--cfr-analysisDate={analysisDate}",
				"--cfr-approvalDate={approvalDate}",
				"--cfr-revision={revision}",
				"--cfr-project-name={projectName}"
			}),
			new Integration(collection, "CalGen", "Calibrate", new string[19]
			{
				"{file(*.tlcal, *.gel, *.tif, *.tiff, *.png, *.jpg)}",
				"--cfr-folder",
				"{workingFolder}",
				"--cfr-project-name",
				"{projectName}",
				"--cfr-user",
				"{user}",
				"--cfr-revision",
				"{revision}",
				"--cfr-approveUser",
				"{approveUser}",
				"--cfr-analysisUser",
				"{analysisUser}",
				"--cfr-approved",
				"{approved}",
				"--cfr-analysisDate",
				"{analysisDate}",
				"--cfr-approvalDate",
				"{approvalDate}"
			}),
			new Integration(collection, "CalGen", "Calibration Report", new string[20]
			{
				"{file(*.tlcal)}",
				"--report",
				"--cfr-folder",
				"{workingFolder}",
				"--cfr-project-name",
				"{projectName}",
				"--cfr-user",
				"{user}",
				"--cfr-revision",
				"{revision}",
				"--cfr-approveUser",
				"{approveUser}",
				"--cfr-analysisUser",
				"{analysisUser}",
				"--cfr-approved",
				"{approved}",
				"--cfr-analysisDate",
				"{analysisDate}",
				"--cfr-approvalDate",
				"{approvalDate}"
			}),
			new Integration(collection, "CalApply", "Apply Calibration", new string[2] { "--cfr-folder", "{workingFolder}" }),
			new Integration(collection, "CalGen", "Export Calibration", new string[2] { "{file(*.tlcal)}", "--export" }),
			new Integration(collection, "ImageInspector", "Inspect", new string[1] { "{workingFolder}" })
		};
	}
}
