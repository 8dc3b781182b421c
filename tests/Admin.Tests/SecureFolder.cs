using Xunit;
using CALTADEX.GxP;
using CALTADEX.GxP.SQL;

/// <summary>A new secure folder (vc.db, payload/), made the way the admin's Create Database does.</summary>
sealed class SecureFolder : IDisposable {
    public readonly string folder = Path.Combine(Path.GetTempPath(), "admin-tests-" + Guid.NewGuid());
    public readonly DBAPI cfr;

    public SecureFolder() {
        Directory.CreateDirectory(folder);
        CFRConnect.init(folder);
        var r = CFRConnect.connect(folder, null);
        Assert.Equal(CFRConnectStatus.OK, r.status);
        cfr = r.cfr;
    }

    public void write(Action<DBCommandQueue> f) => CFRDB.openRunClose(cfr.connection, () => CFRDB.transaction(cfr.connection, f));

    public T read<T>(Func<T> f) => CFRDB.openRunClose(cfr.connection, f);

    public void Dispose() {
        cfr.connection.Dispose();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}
