/*
 * Empty state class with no members; only its type carries meaning.
 */
namespace CALTADEX.GxP.Client.UIContext;

public class PresentCYEULA
{
}
