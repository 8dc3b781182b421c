namespace CALTADEX.GxP
{

public static class OEM
{
    public static string? SuiteName => _imp.assinfo.product;

    public static readonly string OEMID_CY = "CY";
    public static readonly string OEMID_AZ = "AZ";
    public static readonly string OEMID_TL = "CALTADEX";

    /// <summary>
    /// The OEM identity is fixed when the program is built, not read at run time. Only one of the
    /// isAzure and isMimera checks can be true.
    /// </summary>
    public static readonly string oemid = OEMID_CY;

    public static bool isAzure() => oemid == OEMID_AZ;
    public static bool isMimera() => oemid == OEMID_CY;

    /// <summary>
    /// The default name of the Windows service that runs the GxP server (service-win).
    /// </summary>
    public static string ServiceName => (SuiteName ?? OEMID_TL).Replace(" ", "") + "GxPServer";
}
}
