using System;
using CALTADEX.GxP.Client;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using CALTADEX.GxP.Lib;
using static CALTADEX.f.ui;
using System.Collections.Generic;
using CALTADEX.GxP.Client.Comms;
using static CALTADEX.GxP.Client.DefVC;
using CALTADEX.f;
using static CALTADEX.GxP.GxPCheckouts;

namespace CALTADEX.GxP;

internal static class GxPEventOperations
{
    public static readonly GxPProjectState[] ReadonlyCheckoutStates = { GxPProjectState.CheckedOutReadonly, GxPProjectState.QCCheckedOutReadonly, GxPProjectState.SignoffCheckedOutReadonly, GxPProjectState.CompleteCheckedOut };
    public static readonly GxPProjectState[] CheckoutStates = { GxPProjectState.CheckedOut, GxPProjectState.QCCheckedOut, GxPProjectState.EmptyCheckedOut };

    /// <summary>
    /// Returns null when the log has no Create or Checkin entry.
    /// </summary>
    public static GxPOperation mostRecentCheckin(IEnumerable<GxPOperation> log) =>
        log.LastOrDefault(x => x.operation == GxPProjectEvent.Checkin || x.operation == GxPProjectEvent.Create);

    public static string mostRecentRevisionID(IEnumerable<GxPOperation> log) =>
        mostRecentCheckin(log)?.payloadID;

    /// obtain and unpack the specific job folder for editing on a remote client.
    /// the project folder is placed in the clients work
    ///  folder, and named with the date and user
    public static async Task<DirectoryInfo> getLocalCopy(ClientAPI c, GxPProjectLog projectLog, string user, string payloadID, bool readOnly)
    {
        // get a copy of the payload onto the machine
        var t = DateTime.Now;
        var userDefs = DefVC.user(user);
        // files on disk are in the format jobname-user-date.
        //   this is so users can work with multiple versions of the same job.
        var folderName = FS.sanitiseFilename($"{projectLog.project.name}-{user}-{t.Ticks}");
        // Ticks keep each checkout folder distinct, so the same job can be checked out more than
        // once by the same user.
        var dir = new DirectoryInfo(Path.Combine(userDefs.workingFolder.FullName, folderName));

        if (dir.Exists)
            throw new NotSupportedException("Directory Exists? Impossible.");
        dir.Create();

        var zipFile = await c.payloadContent(payloadID);
        // write the content to a temporary file........
        var tempFile = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(tempFile, zipFile);
            // ...and unpack it back into its own folder.
            ZipFile.ExtractToDirectory(tempFile, dir.FullName);
        }
        finally { File.Delete(tempFile); }

        // write the log summary in the folder
        writeProjectSummary(projectLog, dir.FullName);

        // Only files directly in the folder are marked read-only. Files in subfolders stay
        // writable.
        if (readOnly)
            foreach (var f in Directory.EnumerateFiles(dir.FullName))
            {
                var attrs = File.GetAttributes(f);
                attrs |= FileAttributes.ReadOnly;
                File.SetAttributes(f, attrs);
            }

        return dir;
    }

    private static void writeProjectSummary(GxPProjectLog projectLog, string wdir)
    {
        // Serialize<object> writes the runtime type's properties. Enums are written as names
        // rather than numbers.
        var projSum = JsonSerializer.Serialize<object>(projectLog, new JsonSerializerOptions() { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } });
        File.WriteAllText(Path.Combine(wdir, "_gxp_summary.json"), projSum);
    }

    private static void cleanupSupportFiles(string dir)
    {
        // Removes the _gxp_ files, such as the summary, so they are not included in the pushed
        // payload.
        foreach (var f in Directory.EnumerateFiles(dir).Where(f => Path.GetFileName(f).StartsWith("_gxp_")))
            File.Delete(f);
    }



    // these operations define discrete requested actions on the project log.
    // They are each encapsulated in Dictionary<GxPProjectEvent, Func<GxPProjectLog, Task>>, mapped from their associated GxPProjectEvent
    // these are called directly from the screen-pieces.
    public static IDictionary<GxPProjectEvent, Func<GxPProjectLog, Task>> make(Window parentWindow, ClientAPI c, GxPUser u, GxPUser alt1, GxPUser alt2)
    {

        // some operations can be applied to primary and alternate users.
        // the alternate users must be considered if alt1 is not null
        //   e.g. in operations requiring preconfigured checkin control for the project

        user(u.name);

        async Task checkout(GxPProjectLog p)
        {
            await checkout_generic(c, u, p, GxPProjectEvent.Checkout, false, mostRecentRevisionID(p.log));
        }

        async Task checkoutReadonly(GxPProjectLog p)
        {
            await checkout_generic(c, u, p, GxPProjectEvent.CheckoutReadonly, true, mostRecentRevisionID(p.log));
        }

        // The local folder is deleted before the server is told about the cancel. If the folder is
        // already gone, only the server call runs.
        async Task cancel_generic(GxPProjectLog p, GxPProjectEvent cancelEvent, string notes)
        {
            var co = currentCheckout(p, u);
            if (co == null) throw new ApplicationException("Project is not checked out");
            var lp = co.checkout.localpath;
            if (Directory.Exists(lp))
                deleteDir(lp);

            await c.transition(u.name, p.project.id, co.checkout.payloadID, notes, null, cancelEvent);
        }

        async Task cancelCheckout(GxPProjectLog p)
        {
            await cancel_generic(p, GxPProjectEvent.CancelCheckout, "");
        }

        async Task cancelCheckoutReadonly(GxPProjectLog p)
        {
            await cancel_generic(p, GxPProjectEvent.CancelCheckoutReadonly, "");
        }

        async Task checkin_generic(GxPProjectLog p, GxPProjectEvent checkinEvent, GxPProjectEvent cancelEvent)
        {
            var ck = currentCheckout(p, u);
            if (ck == null) throw new ApplicationException("Project is not checked out");
            var dir = ck.checkout.localpath;
            // The checkout is cancelled on the server before throwing, so the project is not left
            // checked out against a folder that no longer exists.
            if (dir is null || !Directory.Exists(dir))
            {
                await cancel_generic(p, cancelEvent, "Check-in aborted: working folder missing");
                throw new NotSupportedException("Checkout Invalidated - cancelling checkout (working directory not present)");
            }

            await showWindow(new NotesWindow() { Owner = parentWindow }, async (w, result) =>
            {
                if (result ?? false)
                {
                    // The order matters. Support files are removed before the push, the folder is
                    // deleted only after the push succeeds, and the log entry comes last, pointing
                    // at the new payload id.
                    cleanupSupportFiles(dir);
                    var newPayload = await c.pushNewPayload(u.name, dir); // push the new data as a payload
                    deleteDir(dir);
                    await c.transition(u.name, p.project.id, newPayload.id, w.Notes, null, checkinEvent); // make a log entry
                }
            });
        }

        async Task checkin(GxPProjectLog p)
        {
            await checkin_generic(p, GxPProjectEvent.Checkin, GxPProjectEvent.CancelCheckout);
        }

        async Task stamp_generic(GxPProjectLog p, GxPProjectEvent qcEvent)
        {
            var mostRecentPayload = mostRecentRevisionID(p.log);
            var activeCheckout = currentCheckout(p, u);

            if (mostRecentPayload == null)
                throw new NotSupportedException("No data to sign");

            // A stamp is allowed only when the user has no checkout, or when their checkout is of
            // the latest revision.
            if (activeCheckout != null && mostRecentPayload != activeCheckout.checkout.payloadID)
                throw new NotSupportedException("Cannot stamp historical entries");

            // in this scenario, we are generating stamps and notes to a pre-existing checkin
            // this means payload is unchanged, but a new log entry is made for the specified action.
            var notes = "";

            var pw = await ConfirmPassword(c, parentWindow, notes, u, alt1, alt2); // this call will await passwords
            if (pw.cancelled)
                return;

            // The stamp refers to the latest checkin's payload, so no new data is pushed.
            await c.transition(u.name, p.project.id, mostRecentPayload, pw.notes, null, qcEvent);

            // verify checkouts located in the user's work folder are deleted once complete
            var dir = activeCheckout?.checkout.localpath;
            if (dir != null && activeCheckout.checkout.operation == GxPProjectEvent.CheckoutReadonly)
                deleteDir(dir);
        }

        async Task qcPass(GxPProjectLog p)
        {
            await stamp_generic(p, GxPProjectEvent.QCPass);
        }

        async Task signoff(GxPProjectLog p)
        {
            await stamp_generic(p, GxPProjectEvent.Signoff);
        }

        async Task qcFail(GxPProjectLog p)
        {
            await stamp_generic(p, GxPProjectEvent.QCFail);
        }

        async Task requestSignoff(GxPProjectLog p)
        {
            await stamp_generic(p, GxPProjectEvent.RequestSignoff);
        }

        async Task notes_generic(GxPProjectLog p, GxPProjectEvent ev)
        {
            var mostRecentPayload = mostRecentRevisionID(p.log);
            if (mostRecentPayload == null)
                throw new NotSupportedException("no qualifying checkins");

            // CancelSignoffRequest and Reject need notes but no password. Closing the dialog without confirming
            // sends nothing.
            await showWindow(new NotesWindow() { Owner = parentWindow }, async (w, result) => {
                if (result ?? false)
                {
                    await c.transition(u.name, p.project.id, mostRecentPayload, w.Notes, null, ev);
                }
            });
        }

        async Task cancelSignoffRequest(GxPProjectLog p)
        {
            await notes_generic(p, GxPProjectEvent.CancelSignoffRequest);
        }

        async Task reject(GxPProjectLog p)
        {
            await notes_generic(p, GxPProjectEvent.Reject);
        }

        async Task reopen(GxPProjectLog p)
        {
            var notes = "";
            var pw = await ConfirmPassword(c, parentWindow, notes, u, alt1, alt2); // this call will await passwords
            if (pw.cancelled)
                return;

            // This runs after the password is confirmed. A log without checkins passes null to the
            // server.
            var mostRecentPayload = mostRecentRevisionID(p.log);

            await c.transition(u.name, p.project.id, mostRecentPayload, pw.notes, null, GxPProjectEvent.Reopen);
        }

        // Each key is the event the screen requests. The handler sends the same event, or the
        // matching cancel event, to the server.
        return new Dictionary<GxPProjectEvent, Func<GxPProjectLog, Task>>
        {
            {GxPProjectEvent.CancelCheckout, cancelCheckout },
            {GxPProjectEvent.CancelCheckoutReadonly, cancelCheckoutReadonly},
            {GxPProjectEvent.Checkin, checkin},
            {GxPProjectEvent.Checkout, checkout},
            {GxPProjectEvent.CheckoutReadonly, checkoutReadonly },
            {GxPProjectEvent.Signoff, signoff },
            {GxPProjectEvent.QCPass, qcPass},
            {GxPProjectEvent.RequestSignoff, requestSignoff },
            {GxPProjectEvent.Reopen, reopen},
            {GxPProjectEvent.QCFail, qcFail },
            {GxPProjectEvent.CancelSignoffRequest, cancelSignoffRequest },
            {GxPProjectEvent.Reject, reject },
        };

    }

    // to prevent deletion errors when the user already has windows open in these folders
    public static void deleteDir(string folder)
    {
        // Directory.Delete fails on read-only files, so attributes are reset first. Only top-level
        // files are reset, which matches getLocalCopy marking only top-level files read-only.
        foreach (var f in Directory.EnumerateFiles(folder))
            File.SetAttributes(f, FileAttributes.Normal);

        Directory.Delete(folder, true);
    }


    private struct PasswordResult
    {
        public bool cancelled { get; set; }
        public string notes { get; set; }
        public bool emergency { get; set; }
        public string password1 { get; set; }
        public string password2 { get; set; }
    }


    /// <summary>
    /// Shows the password dialog again after each failed check until the passwords validate or the
    /// dialog is cancelled. A cancel returns cancelled = true with the last notes entered.
    /// </summary>
    private static async Task<PasswordResult>  ConfirmPassword(ClientAPI api, Window parent, string notes, GxPUser user, GxPUser alt1, GxPUser alt2)
    {
        // emergency is true only when both alternate users are given. u1 then shows alt1's name in
        // place of the main user's.
        var alternate = alt1 != null && alt2 != null;
        var u1 = alternate ? alt1 : user;
        string passwordAlert = null;

        while (true)
        {
            var wnd = new PasswordConfirm(passwordAlert, showNotes: true, notes, u1.name, alt2?.name) { Owner = parent };
            var result = wnd.ShowDialog();
            if (!(result ?? false)) break;

            notes = wnd.Notes;

            // if there is no alt1, then the second password is not used, and the first password corresponds to the main user password.
            var passwordChecks = alt1 is null ? new[] {
                    new UsrPwd(user, wnd.Password1)
                } : new[] {
                    new UsrPwd(alt1, wnd.Password1),
                    new UsrPwd(alt2, wnd.Password2)
            };

            if (await VerifyPasswords(api, passwordChecks))
            {
                return new PasswordResult()
                {
                    notes = wnd.Notes,
                    cancelled = false,
                    emergency = alternate,
                    password1 = wnd.Password1,
                    password2 = wnd.Password2
                };
            }
            else
                passwordAlert = "Invalid Credentials";

        }

        return new PasswordResult()
        {
            cancelled = true,
            notes = notes
        };
    }


    record UsrPwd(GxPUser u, string p);

    /// <summary>
    /// Stops at the first password the server rejects. An empty array returns true.
    /// </summary>
    private static async Task<bool> VerifyPasswords(ClientAPI api, UsrPwd[] passwordChecks)
    {
        foreach (var c in passwordChecks)
            if (!(await api.validatePassword(c.u, c.p)).validated)
                return false;
        return true;
    }

    /// <summary>
    /// A null payloadID means the log has no Create or Checkin entry.
    /// </summary>
    public static async Task<DirectoryInfo> checkout_generic(ClientAPI c, GxPUser u, GxPProjectLog p, GxPProjectEvent checkoutEvent, bool readOnly, string payloadID)
    {
        if( payloadID == null )
            throw new NotSupportedException("Nothing to check out");
        var localCopy = await getLocalCopy(c, p, u.name, payloadID, readOnly);

        // tell the server.  This is when persistant state and log are updated
        await c.transition(u.name, p.project.id, payloadID, "", localCopy.FullName, checkoutEvent);

        return localCopy;
    }

    public static bool isCheckedOut(GxPProjectLog p)
    {
        // EmptyCheckedOut counts as checked out along with the states in both arrays.
        return p.project.state == GxPProjectState.EmptyCheckedOut || CheckoutStates.Contains(p.project.state) || ReadonlyCheckoutStates.Contains(p.project.state);
    }

}
