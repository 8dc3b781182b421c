/*
 * Immutable record pairing a node-lock flag with a server IP string.
 */
namespace CALTADEX.GxP.Client
{
    public record FlexNetLicenseConfig(bool NodeLock, string ServerIP);
}
