/*
 * ConnectedState reporting a GxPUser's name as its username; user must be set first.
 */
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client.UIContext;

public class LoggingIn : ConnectedState
{
    public GxPUser user { get; set; }

    public override string? username => user.name;
}
