/*
 * UI state carrying a single nullable url string.
 */
namespace CALTADEX.GxP.Client.UIContext;

public class Connecting
{
    public string? url { get; set; }
}
