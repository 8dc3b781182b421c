namespace CALTADEX.LicenseKit
{
    /// <summary>
    /// Exit codes of the licensing tool that LicenseResult.Code carries.
    /// </summary>
    public static class LicenseResultCode
    {
        public const int OK = 0;
    }
}
