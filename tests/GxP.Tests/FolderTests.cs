using System.Diagnostics;
using CALTADEX.GxP;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.SQL;
using Xunit;
using static CALTADEX.GxP.SQL.CFRDB;

/// <summary>The secure folder: service-win's refusal of a folder it cannot open, and the DBInit upgrade path.</summary>
public class FolderTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("gxp-old-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ServiceWinExitsNonZeroOnAnUninitialisedFolder()
    {
        var p = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "service-win.dll"), "-sf=" + folder])
            { RedirectStandardOutput = true })!;
        Assert.Contains("Database File Not Found", p.StandardOutput.ReadToEnd());
        p.WaitForExit();
        Assert.NotEqual(0, p.ExitCode);
    }

    /// <summary>A first-schema database holding one project per operation history (old optype names).</summary>
    void oldDatabase(params string[][] histories)
    {
        var file = Path.Combine(folder, CFRConnect.sqlFilename);
        touch(file);
        var c = conn(CFRConnect.connectionString(file));
        openRunClose(c, () => transaction(c, q =>
        {
            DBInit.dbinit_v1(q);
            for (var i = 0; i < histories.Length; i++)
            {
                q.enqueue("INSERT INTO vc_project VALUES('X', @id, 1, @name, '')", p("@id", "p" + i), p("@name", "old " + i));
                for (var j = 0; j < histories[i].Length; j++)
                    q.enqueue("INSERT INTO vc_operation VALUES(@op, @id, 'pay', '', @t, 'ann')", p("@op", histories[i][j]), p("@id", "p" + i), p("@t", (long)j));
            }
        }));
    }

    [Fact]
    public void OldDatabaseIsUpgradedToTheCurrentSchema()
    {
        oldDatabase(["Add", "Checkout", "UndoCheckout", "Checkin"], ["Add", "Checkin", "Approve"], ["Add", "Approve", "CheckoutReadonly", "UndoCheckoutReadonly"]);
        Assert.Equal(CFRConnectStatus.FailInvalidDbVersion, CFRConnect.connect(folder).status);

        CFRConnect.update(folder);

        var r = CFRConnect.connect(folder);
        Assert.Equal((CFRConnectStatus.OK, SCHEMA_VERSION.N), (r.status, r.version));
        openRunClose(r.cfr.connection, c =>
        {
            Assert.Equal(new[] { GxPProjectState.Active, GxPProjectState.Complete, GxPProjectState.Complete },
                new[] { "p0", "p1", "p2" }.Select(id => DBAPIRead.project(c, id).state).ToArray());
            var op = DBAPIRead.projectLog(c, "p0").First();
            Assert.Equal((GxPProjectEvent.Create, "{}"), (op.operation, op.extendedNotes));
            Assert.Equal(-1, DBAPIRead.setup(c).passwordLockCount);
        });
        Assert.Single(Directory.GetFiles(folder, "vc.db.update-backup-*"));
    }

    [Fact]
    public void UpgradeRefusesAFolderWithActiveCheckouts()
    {
        oldDatabase(["Add", "Checkout"]);
        Assert.Throws<NotSupportedException>(() => CFRConnect.update(folder));
        Assert.Equal(CFRConnectStatus.FailInvalidDbVersion, CFRConnect.connect(folder).status);
    }
}
