/*
 * Action records fed to the reducer, which matches each one by its type.
 */
using System.Collections.Generic;

namespace CALTADEX.GxP.Client.NewProjectWindowData.ACTION;

public record SetBusyText(string text);
public record AddFiles(IEnumerable<InputItem> files);
