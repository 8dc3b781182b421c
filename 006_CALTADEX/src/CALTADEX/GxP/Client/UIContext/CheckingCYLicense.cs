/*
 * Empty marker state with no data; only its type carries meaning.
 */
namespace CALTADEX.GxP.Client.UIContext;

public class CheckingCYLicense
{
}
