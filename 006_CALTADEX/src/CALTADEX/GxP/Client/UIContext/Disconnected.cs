/*
 * UI state carrying a nullable url and an optional error message.
 */
namespace CALTADEX.GxP.Client.UIContext;

public class Disconnected
{
    public string? url { get; set; }

    public string? error { get; set; }
}
