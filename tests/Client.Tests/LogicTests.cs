using CALTADEX.CFR;
using CALTADEX.GxP;
using CALTADEX.GxP.Client;
using CALTADEX.GxP.Lib;
using CALTADEX.ImageLib;
using Verification = CALTADEX.ImageLib.Mimera.MimeraHash.Verification;
using Xunit;

public class FiltersTests
{
    [Fact]
    public void FiltersSurviveTheXmlRoundTrip()
    {
        var all = Filters.filters();
        Assert.Contains(Filters.defaultFilter, all);
        var mine = all.Single(f => f.displayName == "Checked Out (by me)");
        var back = Filters.filter(Filters.xml(mine));
        Assert.Equal(mine.displayName, back.displayName);
        Assert.Equal(GxPProject.checkedOutStates, back.query.projectStates);
        Assert.Equal(GxPProjectQuery.signedInUser, back.query.operationUser);
        Assert.Equal([GxPProjectState.Complete], Filters.filter(Filters.xml(all.Single(f => f.displayName == "Signed Off"))).query.projectStates);
    }

    [Fact]
    public void ContextualTitleFollowsTheQuery()
    {
        var day = new DateTime(2024, 3, 31);
        Assert.StartsWith("CombinedReport ", Filters.contextualTitle(day, null));
        Assert.Equal($"Recent Activity ({day.AddDays(-30).ToShortDateString()} - {day.ToShortDateString()})", Filters.contextualTitle(day, Filters.defaultFilter));
        var after = new Filter { displayName = "F", query = new GxPProjectQuery { modifiedAfter = day } };
        Assert.Equal($"F (after {day.ToShortDateString()})", Filters.contextualTitle(DateTime.Now, after));
        Assert.Equal("All (All Results)", Filters.contextualTitle(day, Filters.filters().Last()));
    }
}

public class HistoryTests
{
    static GxPOperation op(GxPProjectEvent ev, string payload, int t) =>
        new(ev, "ann", new DateTime(2024, 1, 1).AddHours(t), payload, "p", "", "m", "os", "", "");

    [Fact]
    public void RevisionsNumberPayloadsByFirstAppearance()
    {
        GxPOperation[] log = [op(GxPProjectEvent.Create, "A", 0), op(GxPProjectEvent.Checkout, "A", 1), op(GxPProjectEvent.Checkin, "B", 2), op(GxPProjectEvent.CheckoutReadonly, "A", 3)];
        Assert.Equal([1, 1, 2, 1], log.Select(o => RevisionNumberCalculator.revisionNo(log, o)));
        Assert.Equal(0, RevisionNumberCalculator.revisionNo(log, op(GxPProjectEvent.Checkin, "Z", 4)));
        Assert.Equal("?", new RevisionNumberCalculator().Convert([log, new object()], null, null, null));

        var groups = ((IEnumerable<RevisionGroup<int, GxPOperation, GxPOperation[]>>)GroupHistoryByRevisionNumber.instance.Convert(log, null, null, null)).ToArray();
        Assert.Equal([1, 2], groups.Select(g => g.revision));
        Assert.Same(log[0], groups[0].first);
        Assert.Equal([log[1], log[3]], groups[0].rest);
        Assert.Same(log[2], groups[1].first);
    }
}

public sealed class IntegrationLaunchTests : IDisposable
{
    readonly DirectoryInfo wf = Directory.CreateTempSubdirectory("vc-int-");

    public void Dispose() => wf.Delete(true);

    IntegrationArgs args => new()
    {
        workingFolder = wf, project = new GxPProject { name = "say \"hi\"" }, user = "ann", analysisUser = "bob", approveUser = "N/A",
        commitRevision = 3, readOnly = true, approved = true, approvalDate = new DateTime(5), analysisDate = null,
    };

    [Fact]
    public void ArgumentsAreSubstituted()
    {
        File.WriteAllText(Path.Combine(wf.FullName, "scan.gel"), "");
        var i = new Integration("SpotMap", "SpotMap", "Analyze", ["--f={workingFolder}", "--n={projectName}", "--r={revision}", "--ro={readOnly}", "--a={approved}@{approvalDate}/{analysisDate}", "--u={user},{analysisUser}", "--in={file(*.tif, *.gel)}"]);
        var cmd = new IntegrationLaunchInfo(i, args).cmdline;
        Assert.Equal($"\"--f={wf.FullName}\" \"--n=say \\\"hi\\\"\" \"--r=3\" \"--ro=1\" \"--a=1@5/0\" \"--u=ann,bob\" \"--in={Path.Combine(wf.FullName, "scan.gel")}\"", cmd);
    }

    [Fact]
    public void MissingInputsAndUnsupportedSavesStopTheLaunch()
    {
        var e = Assert.Throws<ApplicationException>(() => new IntegrationLaunchInfo(new Integration("C", "A", "F", ["{file(*.tif)}"]), args));
        Assert.Contains("*.tif", e.Message);
        Assert.Throws<NotSupportedException>(() => new IntegrationLaunchInfo(new Integration("C", "A", "F", ["{save(csv)}"]), args));
    }
}

public class DSFileTests
{
    [Fact]
    public void ChannelPathsAreRewrittenAndRenumbered()
    {
        var ds = new DSFile("[DS]\r\nUNSEP_CHANNEL3=C:\\data\\a.tif\r\nNAME=x\r\nUNSEP_CHANNEL7=C:\\data\\b.tif\r\n");
        Assert.Equal(2, ds.numImages);
        Assert.Equal("C:\\data\\b.tif", ds[1]);
        ds[0] = "a.tif";
        Assert.Equal(string.Join(Environment.NewLine, "[DS]", "NAME=x", "UNSEP_CHANNEL1=a.tif", "UNSEP_CHANNEL2=C:\\data\\b.tif"), ds.ToString());
    }
}

public class CheckoutTests
{
    static GxPOperation op(GxPProjectEvent ev, string user, string payload, string localpath = null) =>
        new(ev, user, DateTime.Now, payload, "p", "", Environment.MachineName, Environment.UserName, localpath, "");

    static GxPCheckouts.GxPCheckout current(params GxPOperation[] log) =>
        GxPCheckouts.currentCheckout(new GxPProjectLog(new GxPProject(), log), GxPUser.none with { name = "ann" });

    [Fact]
    public void ARejectOrReopenEndsTheReviewersReadonlyCheckout()
    {
        // ann checks in and requests sign-off, bob views the revision, then rejects or reopens: ann may request again
        GxPOperation[] viewed = [op(GxPProjectEvent.Create, "ann", "A"), op(GxPProjectEvent.Checkout, "ann", "A", "/w"), op(GxPProjectEvent.Checkin, "ann", "B"),
            op(GxPProjectEvent.RequestSignoff, "ann", "B"), op(GxPProjectEvent.CheckoutReadonly, "bob", "B", "/v")];
        Assert.Null(current([.. viewed, op(GxPProjectEvent.Reject, "bob", "B")]));
        Assert.Null(current([.. viewed, op(GxPProjectEvent.Reopen, "bob", "B")]));

        // a check out followed by an integration is still found
        var co = current([.. viewed[..3], op(GxPProjectEvent.Checkout, "ann", "B", "/w2"), op(GxPProjectEvent.PerformIntegration, "ann", "B")]);
        Assert.Equal("/w2", co.checkout.localpath);
        Assert.Same(viewed[2], co.associatedCheckin);
    }
}

public class NewProjectFileTests
{
    [Fact]
    public async Task AFileThatIsNoImageOpensToNull()
    {
        // New Project verifies each file: a TIFF as its hash says, a .csv is no image (null: NotApplicable)
        var dir = Directory.CreateTempSubdirectory("vc-np-").FullName;
        var tif = Path.Combine(dir, "gel.tif");
        var page = new Page { width = 2, height = 1, bitsPerSample = 8, samplesPerPixel = 1, pixels = [1, 2], calibration = new ZeroCal(255),
            metadata = new() { ["65280"] = new byte[32] } };
        await CALTADEX.ImageLib.TIFF.IO.write(new Image("TIFF", tif, [page], Verification.Verified), tif);
        File.WriteAllText(Path.Combine(dir, "lanes.csv"), "lane,volume\n1,2500\n");
        Assert.Equal(Verification.Verified, (await GeneralIO.open(tif))!.cyverification);
        Assert.Null(await GeneralIO.open(Path.Combine(dir, "lanes.csv")));
        Directory.Delete(dir, true);
    }
}
