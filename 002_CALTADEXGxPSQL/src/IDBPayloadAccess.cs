/*
 * Streams payload content in and out by payload ID, and reports its hash and length.
 */
using System.IO;

namespace CALTADEX.GxP.SQL
{
    public interface IDBPayloadAccess
    {
        Stream writePayload(string payloadID);
        Stream readPayload(string payloadID);
        string hash(string payloadID);
        long payloadLength(string payloadID);
        string secureFolder { get; }
    }
}
