using CALTADEX.GxP.Server;

namespace CALTADEX.GxP.Client;

/// <summary>
/// The server the client hosts itself when it is pointed at a local secure folder.
/// </summary>
public static class LocalServer
{
    public static GxPHTTPServer? localServer;
}
