/*
 * ConnectedState whose username simply returns the nullable user string, with an optional error.
 */
namespace CALTADEX.GxP.Client.UIContext;

public class LoggedOut : ConnectedState
{
    public string? user { get; set; }

    public string? error { get; set; }

    public override string? username => user;
}
