/*
 * UI context state with nullable error text and separate error detail.
 */
namespace CALTADEX.GxP.Client.UIContext;

public class BadCYLicense
{
    public string? error { get; set; }

    public string? errorDetail { get; set; }
}
