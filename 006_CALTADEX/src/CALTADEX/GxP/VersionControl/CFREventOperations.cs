/*
 * Turns version-control events on a project (checkout, cancel, check-in, signature stamps, notes)
 * into async handlers that pair local working-folder handling with server transitions through
 * ClientAPI. make builds a map from each supported event to a closure that captures the client,
 * the signed-in user, the two alternate users and the owner window. Checkouts unpack a stored
 * payload into a fresh folder and record where it lives. Later actions locate that folder through
 * currentCheckout, which reads only the last log entry. Password-stamped events loop on a dialog
 * until the server transition succeeds or the user cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using CALTADEX.GxP.VersionControl.Comms;
using CALTADEX.f;
using CALTADEX.Kit;
using CALTADEX.Kit.Consts;


namespace CALTADEX.GxP.VersionControl {
    internal static class CFREventOperations {
        /// <summary>
        /// Carries what the password dialog returned; cancelled results keep only the notes, so
        /// both passwords stay null.
        /// </summary>
        struct PasswordResult {
            public bool cancelled { get; set; }
            public string notes { get; set; }
            public bool emergency { get; set; }
            public string password1 { get; set; }
            public string password2 { get; set; }
        }

        /// <summary>
        /// Scans the whole log and keeps the last checkin or initialCheckin, so for [initialCheckin
        /// A, checkout A, checkin B, eSign B] it returns B; with no such entry the result is null.
        /// </summary>
        public static string mostRecentRevisionID(IEnumerable<CFROperation> log) =>
            log.LastOrDefault(x => x.operation == CFRProjectEvent.checkin
                || x.operation == CFRProjectEvent.initialCheckin)?.payloadID;

        // get a set of files that represents a project's working files from a stored payload
        public static async Task<DirectoryInfo> getLocalCopy(ClientAPI c, string user, string projectID, string payloadID, bool readOnly)
        {
            // The tick count of this moment makes the folder name unique, e.g. project "P1" at
            // ticks 638000000000000000 gives "P1638000000000000000".
            var t = DateTime.Now;

            var d = DefVC.user(user);

            var dir = new DirectoryInfo(Path.Combine(d.workingFolder.FullName, projectID + t.Ticks.ToString()));
            if (dir.Exists) {
                throw new NotSupportedException("Directory Exists? Impossible.");
            }
            dir.Create();

            // The payload is fetched only after the empty folder exists.
            var data = await c.payloadContent(payloadID);

            // The bytes go through a temp file because ExtractToDirectory reads a zip from a path,
            // and the finally block removes the temp file even if extraction throws.
            string tempFile = Path.GetTempFileName();
            try
            {
                await File.WriteAllBytesAsync(tempFile, data);

                System.IO.Compression.ZipFile.ExtractToDirectory(tempFile, dir.FullName);
            }
            finally
            {
                File.Delete(tempFile);
            }

            if (readOnly)
            {
                // EnumerateFiles with no options lists only files directly in the folder, so files
                // in subfolders keep their attributes.
                foreach (var file in Directory.EnumerateFiles(dir.FullName))
                {
                    var attr = File.GetAttributes(file);
                    attr |= FileAttributes.ReadOnly;
                    File.SetAttributes(file, attr);
                }
            }

            return dir;
        }

        public static void deleteDir(string folder)
        {
            // Hack to get R.O. files deleted
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                // Clears the read-only flag that getLocalCopy sets, since a recursive delete stops
                // on read-only files; like getLocalCopy, this touches only top-level files.
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(folder, true);

        }

        public static async Task<DirectoryInfo> checkout_generic(ClientAPI c, CFRUser u, CFRProjectLog p, CFRProjectEvent checkoutEvent, bool readOnly, string payloadID)
        {
            // A null payload means mostRecentRevisionID found no checkin, so there is nothing to
            // unpack.
            if (payloadID == null) throw new NotSupportedException("Nothing to check out");
            // The files are unpacked before the transition, so the server records the path of a
            // folder that already exists.
            var localCopy = await getLocalCopy(c, u.name, p.project.id, payloadID, readOnly);
            await c.transition(u.name, p.project.id, payloadID, "", localCopy, checkoutEvent);
            return localCopy;
        }

        private static void testCheckoutLocality(CFROperation op, CFRUser u)
        {
            // Checks run in order: same machine with a recorded path, then same OS login, then
            // same application user; the first failure throws.
            if (op.localpath == null || op.machine != Environment.MachineName)
            {
                throw new ApplicationException("Cannot place checkout on this machine");
            }
            if (op.osuser != Environment.UserName)
            {
                throw new ApplicationException($"OS User mismatch - expected: {op.osuser}, but current user is: {Environment.UserName}");
            }
            if (op.user != u.name)
            {
                throw new NotSupportedException("User violation - checkout belongs to " + op.user);
            }
        }
        
        public static CFROperation currentCheckout(CFRProjectLog p, CFRUser u)
        {
            // Only the final log entry counts; any later event after a checkout, such as a note,
            // makes this throw "No active checkout".
            return p.log.LastOrDefault().let(e =>
            {
                if (e == null) throw new ApplicationException("No history for project");
                if (e.operation == CFRProjectEvent.checkout || e.operation == CFRProjectEvent.checkoutReadOnly)
                {
                    // An entry marked "unavailable" gets a copy with a path built from the user's
                    // definitions and skips the locality checks.
                    if (e.localpath == "unavailable")
                    {
                        return e with {
                            localpath = DefVC.user(u.name).DEPRECATED_user_localPayload(e.payloadID).FullName
                        };
                    }
                    testCheckoutLocality(e, u);
                    if (e.localpath == null || e.machine != Environment.MachineName)
                    {
                        throw new ApplicationException("Cannot place checkout on this machine");
                    }
                    return e;
                }
                else
                {
                    throw new ApplicationException("No active checkout");
                }
            });
        }

        public static IDictionary<CFRProjectEvent, Func<CFRProjectLog, Task>> make(
                Window parentWindow,
                ClientAPI c, CFRUser u, CFRUser alt1, CFRUser alt2)
        {

            // Each handler below closes over c, u, alt1, alt2 and parentWindow, so the returned
            // map is tied to one session's users and window.
            var userDef = DefVC.user(u.name);

            async Task cancel(CFRProjectLog p, CFRProjectEvent cancelEvent) {
                var checkoutOp = currentCheckout(p, u);
                var dir = checkoutOp.localpath;
                // The server transition comes first; if it throws, the working folder is left in
                // place.
                await c.transition(u.name, p.project.id, checkoutOp.payloadID, "", null, cancelEvent);
                if (Directory.Exists(dir))
                {
                    deleteDir(dir);
                }
            }

            async Task checkinAuth(CFRProjectLog p, CFRProjectEvent checkinEvent, CFRProjectEvent cancelEvent) {

                // A checkout with no recorded path cannot be checked in, so it is cancelled with
                // the given cancel event before the error is raised.
                var c_op = currentCheckout(p, u);
                var dir = c_op.localpath;
                if (dir == null)
                {
                    await cancel(p, cancelEvent);
                    throw new NotSupportedException("Checkout Corrupted - cancelling checkout (working directory not present)");
                }

                await ui.showWindow<NotesWindow, Task>(new NotesWindow { Owner = parentWindow }, async (w, result) =>
                {
                    // Only an explicit OK (true) proceeds; a closed or cancelled dialog gives
                    // false or null and nothing happens.
                    if (result ?? false)
                    {
                        // The folder is uploaded as a new payload, and the check-in transition
                        // points at that new payload's id, not the checked-out one.
                        var newPayload = await c.pushNewPayload(u.name, dir);
                        await c.transition(u.name, p.project.id, newPayload.id, w.Notes, null, checkinEvent);
                        deleteDir(dir);
                    }
                });
            }

            async Task passwordedTransition(CFRProject p, PasswordResult password, string notes, string payloadID, CFRProjectEvent transitionTo) {

                // In emergency mode both alternates' passwords are checked concurrently and the
                // transition is sent with both credentials, not the signed-in user's.
                if (password.emergency) {
                    var results = await Task.WhenAll(new [] {
                        new { user = alt1, password = password.password1 },
                        new { user = alt2, password = password.password2 }
                    }.Select(async x => {
                        if (x.user.userType == CFRUserType.windows) {
                            var auth = await AD.validateWindowsPassword(x.user.name, x.password, x.user.domain);
                            // A zero token from the Windows check counts as a failed login.
                            return auth.token == IntPtr.Zero
                                ? new CFRPasswordValidationResult { reason = "Invalid Password", validated = false }
                                : new CFRPasswordValidationResult { reason = "", validated = true };
                        }
                        // Users whose type is not windows are reported as validated here without a
                        // local password check.
                        return new CFRPasswordValidationResult {
                            reason = "",
                            validated = true
                        };
                    }).ToArray());
                    if (results.Any(x => !x.validated))
                        throw new ApplicationException("Incorrect Password");

                    await c.transition(u.name, alt1.name, password.password1, alt2.name, password.password2, p, payloadID, notes, transitionTo);

                } else {
                    if (u.userType == CFRUserType.windows) {
                        var auth = await AD.validateWindowsPassword(u.name, password.password1, u.domain);
                        if (auth.token == IntPtr.Zero) throw new ApplicationException("Incorrect Password");
                    }

                    await c.passwordedTransition(u.name, password.password1, p.id, payloadID, notes, transitionTo);

                }

            }

            async Task passwordCheckoutStamp(CFRProjectLog p, CFRProjectEvent qcEvent) {

                // Stamps always target the latest checked-in payload, even while a checkout is
                // active.
                var mostRecentPayload = mostRecentRevisionID(p.log);

                CFROperation currentPayload = null;
                string thisPayload = "";
                try {
                    currentPayload = currentCheckout(p, u);
                    thisPayload = currentPayload.payloadID;
                }
                catch (Exception) {
                    thisPayload  = mostRecentPayload;
                }

                if (mostRecentPayload == null) {
                    throw new NotSupportedException("No data to sign");
                }
                // Example: checked out payload A while B was checked in later, so stamping is
                // refused.
                if (thisPayload != null && mostRecentPayload != thisPayload) {
                    throw new NotSupportedException("Cannot stamp historical entries");
                }

                var notes = ""; var result = (string) null;
                while (true)
                {
                    // The previous attempt's error message and notes are shown again, so a retry
                    // after "Incorrect Password" keeps what the user typed.
                    var passwordCheck = ConfirmPassword(result, parentWindow, notes, u, alt1, alt2);
                    result = null;
                    notes = passwordCheck.notes;
                    if (passwordCheck.cancelled) return;

                    if (currentPayload != null) {
                        var localpath = currentPayload.localpath;
                        if (localpath != null && Directory.Exists(localpath)) {
                            // The local checkout folder is deleted before the stamp is attempted,
                            // whether or not the stamp succeeds; a retry finds it already gone.
                            deleteDir(localpath);
                        }
                    }

                    try {
                        await passwordedTransition(p.project, passwordCheck, passwordCheck.notes, mostRecentPayload, qcEvent);
                        break;
                    }
                    catch (Exception e) {
                        // Any failure, local or from the server, is turned into the error text for
                        // the next dialog pass instead of ending the loop.
                        result = e.Message;
                    }
                }
            }

            async Task noteProject(CFRProjectLog p, CFRProjectEvent ev) {
                var mostRecentPayload = mostRecentRevisionID(p.log);
                // Notes and comments attach to the latest checked-in payload, so a project with no
                // checkin cannot take one.
                if (mostRecentPayload == null) throw new NotSupportedException("no qualifying checkins");

                await ui.showWindow<NotesWindow, Task>(new NotesWindow { Owner = parentWindow }, async (w, result) => {
                    if (result ?? false) {
                        await c.transition(u.name, p.project.id, mostRecentPayload, w.Notes, null, ev);
                    }
                });
            }

            // Events that have no entry here have no handler in this map.
            return new Dictionary<CFRProjectEvent, Func<CFRProjectLog, Task>> {
                [CFRProjectEvent.checkout] = p => checkout_generic(c, u, p, CFRProjectEvent.checkout, false, mostRecentRevisionID(p.log)),
                [CFRProjectEvent.checkoutReadOnly] = p => checkout_generic(c, u, p, CFRProjectEvent.checkoutReadOnly, true, mostRecentRevisionID(p.log)),
                [CFRProjectEvent.cancelCheckout] = p => cancel(p, CFRProjectEvent.cancelCheckout),
                [CFRProjectEvent.cancelCheckoutReadonly] = p => cancel(p, CFRProjectEvent.cancelCheckoutReadonly),
                [CFRProjectEvent.checkin] = p => checkinAuth(p, CFRProjectEvent.checkin, CFRProjectEvent.cancelCheckout),
                [CFRProjectEvent.qualityControl] = p => passwordCheckoutStamp(p, CFRProjectEvent.qualityControl),
                [CFRProjectEvent.eSign] = p => passwordCheckoutStamp(p, CFRProjectEvent.eSign),
                [CFRProjectEvent.reject] = p => passwordCheckoutStamp(p, CFRProjectEvent.reject),
                [CFRProjectEvent.approval] = p => passwordCheckoutStamp(p, CFRProjectEvent.approval),
                [CFRProjectEvent.note] = p => noteProject(p, CFRProjectEvent.note),
                [CFRProjectEvent.comment] = p => noteProject(p, CFRProjectEvent.comment),
            };
        }

        private static PasswordResult ConfirmPassword(string? error, Window parent, string notes, CFRUser user, CFRUser? alt1, CFRUser? alt2)
        {
            // Emergency mode applies only when both alternates are given; the dialog then names
            // alt1 in place of the signed-in user and also shows alt2.
            var special = alt1 != null && alt2 != null;
            var usr = special ? alt1! : user;
            var dialog = new PasswordConfirm(error, true, notes, usr.name, alt2?.name)
            {
                Owner = parent
            };
            var confirm = dialog.ShowDialog();
            if (confirm ?? false)
                return new PasswordResult
                {
                    notes = dialog.Notes,
                    cancelled = false,
                    emergency = special,
                    password1 = dialog.Password1,
                    password2 = dialog.Password2
                };
            else
                return new PasswordResult
                {
                    cancelled = true,
                    notes = notes
                };
        }
    }


}
