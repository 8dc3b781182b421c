using CALTADEX.GxP.Lib;
using Xunit;

public class GxPLibTests
{
    [Fact]
    public void TransitionsFollowTheTableAndNameTheirPermission()
    {
        Assert.Equal(GxPProjectState.CheckedOut, GxPProjectTransition.applyEvent(GxPProjectState.Active, GxPProjectEvent.Checkout));
        Assert.Equal(GxPProjectState.AwaitingQC, GxPProjectTransition.applyEvent(GxPProjectState.EmptyCheckedOut, GxPProjectEvent.Checkin));
        Assert.Throws<ApplicationException>(() => GxPProjectTransition.applyEvent(GxPProjectState.Complete, GxPProjectEvent.Checkin));
        Assert.Contains(GxPProjectEvent.QCPass, GxPProjectTransition.possibleEventsForProjectState(GxPProjectState.QCCheckedOutReadonly));
        Assert.Equal(GxPPermissions.QC, GxPOperation.requiredPermission(GxPProjectEvent.QCPass));
        Assert.Equal(GxPPermissions.None, GxPOperation.requiredPermission(GxPProjectEvent.PerformIntegration));
    }

    [Fact]
    public void PasswordHashMatchesOnlyItsPassword()
    {
        var h = CFRCrypto.hash("Secret-1");
        Assert.True(CFRCrypto.hashesMatch("Secret-1", h));
        Assert.False(CFRCrypto.hashesMatch("secret-1", h));
    }

    [Fact]
    public void UserAndAccessEventSurviveXml()
    {
        Assert.Equal(3, CFRXML.user(CFRXML.user(GxPUser.none with { name = "ann", loginFails = 3 })).loginFails);
        var ev = new GxPLogEvent { logaction = "LogIn", logcontent = "", machine = "m", winuser = "w", vcuser = "ann" };
        Assert.Equal("ann", CFRXML.logEvent(CFRXML.logEvent(ev)).vcuser);
    }

    [Fact]
    public void ExpandKeepsTheExcludedStates()
    {
        var q = new GxPProjectQuery { operationUser = GxPProjectQuery.signedInUser, excludeProjectStates = [GxPProjectState.Complete] };
        Assert.Equal(new[] { GxPProjectState.Complete }, q.expand("ann").excludeProjectStates);
    }

    [Fact]
    public void ProjectLogSurvivesXml()
    {
        var p = new GxPProject { id = "p1", name = "Gel 7", notes = "n", state = GxPProjectState.AwaitingQC, createdTimestamp = new DateTime(2026, 1, 2, 3, 4, 5) };
        var op = new GxPOperation(GxPProjectEvent.Create, "ann", new DateTime(2026, 1, 2, 3, 4, 5), "pay1", "p1", "first", "m1", "os", "c:/x", "ext");
        var back = CFRXML.projectLog(CFRXML.projectLog(new GxPProjectLog(p, new[] { op })));
        Assert.Equal("Gel 7", back.project.name);
        Assert.Equal(GxPProjectState.AwaitingQC, back.project.state);
        Assert.Equal(op, back.log[0]);
    }
}
