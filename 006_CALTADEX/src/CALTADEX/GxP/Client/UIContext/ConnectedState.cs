/*
 * Abstract base for UI states that hold a ClientAPI and report a username.
 */
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.Client.Comms;

namespace CALTADEX.GxP.Client.UIContext;

public abstract class ConnectedState
{
    public ClientAPI? cfr { get; set; }
    public abstract string? username { get; }
}
