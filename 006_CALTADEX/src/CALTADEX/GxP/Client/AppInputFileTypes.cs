namespace CALTADEX.GxP.Client;

public static class AppInputFileTypes
{
    /// <summary>
    /// File-dialog filter for the project inputs the image library and the integrations read.
    /// </summary>
    public static string filterString() =>
        "Images and data|*.tif;*.tiff;*.gel;*.img;*.ds;*.set;*.png;*.jpg;*.jpeg|All Files|*.*";
}
