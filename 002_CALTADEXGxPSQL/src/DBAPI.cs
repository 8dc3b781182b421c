/*
 * Holds the payload store and database connection that the other DBAPI parts use.
 */
using System;
using System.IO.Compression;
using System.Data;

using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.SQL {
public partial class DBAPI : IDisposable
{
    public DBAPI(IDBPayloadAccess payloads, IDbConnection conn) {
        secureFolder = payloads;
        connection = conn;
    }

    /// <summary>
    /// Explicit implementation, so it runs through IDisposable, such as a using block.
    /// </summary>
    void IDisposable.Dispose()
    {
        GC.SuppressFinalize(this);
        connection?.Dispose();
        connection = null;
    }

    public IDbConnection connection { get; set; }
    public IDBPayloadAccess secureFolder { get; private set; }
}

}
