namespace CALTADEX.GxP.Client
{
    /// <summary>
    /// The product and version the client's licence is checked for.
    /// </summary>
    public static class Licensing
    {
        public const string productID = "gxp-client";
        public const string version = "1.0";
    }
}
