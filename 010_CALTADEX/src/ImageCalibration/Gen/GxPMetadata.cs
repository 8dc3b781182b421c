/*
 * Reads report metadata from "--name value" command-line pairs. It returns null when
 * "--cfr-folder" is absent, or when any parse or constructor in the initializer throws.
 */
using System;
using System.IO;

namespace CALTADEX.ImageCalibration.Gen {
	/// <summary>
	/// What context is provided by the GMP framework to the reporting tool.
	/// </summary>
    public class GxPMetadata {

		public DirectoryInfo WorkingFolder { get; set; }
		public string ProjectName { get; set; }
		public string User { get; set; }
		public int Revision { get; set; }
		public bool Approved { get; set; }
		public string? ApproveUser { get; set; }
		public string? AnalysisUser { get; set; }
		public DateTime? AnalysisDate { get; set; }
		public DateTime? ApprovalDate { get; set; }

		public static GxPMetadata FromArgs(string[] args) {
			// cfr-v1.1 approach:
			// See: ce/docs/output/FileStandards.md#CFR_Merge_Input_Params

			string? CmdArg(string cmd) {
				// Returns the token after the flag, or null if the flag is missing or is the last
				// argument.
				int c = Array.IndexOf(args, "--" + cmd);
				if (c > -1 && args.Length > c + 1)
					return args[c + 1];
				return null;
			}

			DateTime? CmdDate(string cmd) {
				// The value is read as a tick count for `DateTime`. A missing, unparsable or
				// below-1 value gives null; for example, "0" gives null.
				if (long.TryParse(CmdArg(cmd), out var e))
				{
					if (e >= 1)
						return new DateTime(e);
					else return null;
				}
				return null;
			}


			if (Array.IndexOf(args, "--cfr-folder") < 0)
				return null;

			// A missing "cfr-approved", "cfr-revision" or folder value makes a parse or the
			// `DirectoryInfo` constructor throw, which ends in null. `User` and `AnalysisUser`
			// both come from "cfr-analysisUser".
			try {
				return new GxPMetadata() {
					AnalysisDate = CmdDate("cfr-analysisDate"),
					AnalysisUser = CmdArg("cfr-analysisUser"),
					ApprovalDate = CmdDate("cfr-approvalDate"),
					Approved = 0 != int.Parse(CmdArg("cfr-approved")!),
					ApproveUser = CmdArg("cfr-approveUser"),
					ProjectName = CmdArg("cfr-project-name")!,
					Revision = int.Parse(CmdArg("cfr-revision")!),
					User = CmdArg("cfr-analysisUser")!,
					WorkingFolder = new DirectoryInfo(CmdArg("cfr-folder")!)
				};
			}
			catch { } // fail silently
			return null;
		}

	}
}
