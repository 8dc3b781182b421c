using System;
using System.Linq;
using CALTADEX.GxP.Lib;
using static App.Helpers.Combinators;
using static CALTADEX.GxP.Client.DefVC;

namespace CALTADEX.GxP;

/// <summary>
/// Which checkout of a project is the signed-in user's.
/// </summary>
public static class GxPCheckouts
{
    /// <summary>
    /// The checks run in order: machine and path, then OS user, then application user. The first
    /// mismatch throws.
    /// </summary>
    private static void testCheckoutLocality(GxPOperation op, GxPUser u)
    {
        if (op.localpath == null || op.machine != Environment.MachineName)
            throw new ApplicationException("Cannot place checkout on this machine");
        if (op.osuser != Environment.UserName)
            throw new ApplicationException($"OS User mismatch - expected: {op.osuser}, but current user is: {Environment.UserName}");
        if (op.user != u.name)
            throw new NotSupportedException($"User violation - checkout belongs to {op.user}");
    }

    public record GxPCheckout(GxPOperation checkout, GxPOperation associatedCheckin);

    /// <summary>
    /// These events leave checkout state unchanged, so currentCheckout looks past them. Adding an
    /// event here hides it from checkout detection.
    /// </summary>
    public static readonly GxPProjectEvent[] fluffEvents = {
            GxPProjectEvent.RequestSignoff, // operations that don't change checkouts
            GxPProjectEvent.PerformIntegration
            };

    /// <summary>
    /// Finds the checkout that is current for this user. Events in fluffEvents are skipped, so the
    /// last event that can change checkout state decides. The result is null unless that event is
    /// Checkout or CheckoutReadonly. An empty log throws.
    /// </summary>
    public static GxPCheckout currentCheckout(GxPProjectLog p, GxPUser u) => let
        (p.log.LastOrDefault(x => !fluffEvents.Contains(x.operation)),
        e =>
        {
            if (e == null)
                // this means the log was empty, which should be logically impossible
                throw new ApplicationException("No history for project");

            // what follows is the code required to deal with "ghost" paths
            if (e.operation == GxPProjectEvent.Checkout || e.operation == GxPProjectEvent.CheckoutReadonly)
            {
                // deprecated: judge by checkin OS Username, Hostname and LOCALPATH which was set at the time. Validated client side.

                if (e.localpath == "N/A")
                    e = e with { localpath = user(u.name).DEPRECATED_user_localPayload(e.payloadID).FullName };
                else
                {
                    // new method: storing and controlling details at each checkin granularity:
                    testCheckoutLocality(e, u);

                    // re-validate
                    if (e.localpath == null || e.machine != Environment.MachineName)
                        throw new ApplicationException("Cannot place checkout on this machine");
                }

                // For a checkout entry, the associated checkin is the first log entry with the
                // same payloadID. Example: log Create(A), Checkin(B), Checkout(B) pairs the
                // checkout with Checkin(B).
                var ckin = e.operation == GxPProjectEvent.Create || e.operation == GxPProjectEvent.Checkin ?
                    e :
                    p.log.First(x => x.payloadID == e.payloadID);

                return new GxPCheckout(e, ckin);
            }

            return null;
        });
}
