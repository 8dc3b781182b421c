/*
 * Holds the working folder, project, read-only and approval flags, approval and analysis dates,
 * commit revision and three user names as init-only properties, set once when the object is built.
 */
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP;

/// <summary>
/// The values IntegrationLaunchInfo puts into an integration's command-line tokens.
/// </summary>
public class IntegrationArgs
{
    public DirectoryInfo workingFolder { get; init; }
    public GxPProject project { get; init; }
    public bool readOnly { get; init; }
    public bool approved { get; init; }
    public DateTime? approvalDate { get; init; }
    public DateTime? analysisDate { get; init; }
    public int commitRevision { get; init; }
    public string user { get; init; }
    public string analysisUser { get; init; }
    public string approveUser { get; init; }
}
