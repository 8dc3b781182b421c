namespace CALTADEX.GxP.Client.UIContext;

/// <summary>
/// State for a failed CALTADEX licence check, with an optional error text.
/// </summary>
public class BadTLLicense
{
    public string? error { get; set; }
}
