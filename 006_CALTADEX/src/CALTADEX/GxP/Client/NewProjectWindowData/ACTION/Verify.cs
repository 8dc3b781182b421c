/*
 * Action record pairing a file string with a MimeraHash verification value.
 */
using System;

namespace CALTADEX.GxP.Client.NewProjectWindowData.ACTION;

public record Verify (String file, ImageLib.Mimera.MimeraHash.Verification verification);
