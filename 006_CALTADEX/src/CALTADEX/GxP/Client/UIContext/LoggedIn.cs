/*
 * ConnectedState for a GxPUser whose name is the username, plus two optional alternate users.
 */
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client.UIContext;

public class LoggedIn : ConnectedState
{
    public GxPUser user { get; set; }

    public override string? username => user.name;
    public GxPUser? emergencyAlternateUser1 { get; set; }
    public GxPUser? emergencyAlternateUser2 { get; set; }
}
