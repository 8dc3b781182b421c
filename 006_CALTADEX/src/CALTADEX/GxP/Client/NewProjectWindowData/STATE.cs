/*
 * Immutable window state: the busy text and the chosen input files.
 */
using System.Collections.Immutable;

namespace CALTADEX.GxP.Client.NewProjectWindowData;

public record STATE (string busyText, ImmutableList<InputItem> files)
{
    public bool noFiles => files.Count == 0;
}
