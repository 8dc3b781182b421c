/*
 * Action record that carries the single InputItem to be removed.
 */
namespace CALTADEX.GxP.Client.NewProjectWindowData.ACTION;

public record RemoveFile (InputItem file);
