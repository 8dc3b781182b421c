/*
 * Serves XML-over-HTTP requests. respond reads the request body, picks a handler by the root
 * element's "type" attribute from the dictionary built in the constructor, opens the shared
 * database connection and awaits the handler, which writes an XML or binary reply. Handlers read
 * and write through DBAPIRead and DBAPIWrite on the single connection held in c, put writes inside
 * CFRDB.transaction, and record audit log events for logins and password changes. res_transition
 * drives the project workflow: it checks the event against the project's state, checks passwords
 * or a two-person emergency sign-off, notes, permissions and ownership, re-verifies payload
 * hashes, and only then writes the new state. Failures surface as exceptions, which respond logs
 * and rethrows.
 */
using System.Xml.Linq;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System;
using CALTADEX.GxP.SQL;
using System.Threading.Tasks;
using System.Data.Common;
using CALTADEX.CFR;

namespace CALTADEX.GxP.Server
{
    public class ServerAPI
    {

        /// <summary>
        /// Maps the request's "type" attribute to its handler, using the default case-sensitive
        /// string comparison, so clients must send these keys exactly as written.
        /// </summary>
        private readonly Dictionary<string, Func<HttpListenerContext, XElement, Task>> _responses;
        /// <summary>
        /// res_transition calls verifyPasswordAccess for these events only when the acting user is
        /// of type CFR; AD users skip the check.
        /// </summary>
        private static readonly CFRProjectEvent[] eventsRequiringPasswordVerification =
        {
            CFRProjectEvent.CheckInToLive, CFRProjectEvent.CheckInToQC, CFRProjectEvent.CheckInToTest,
            CFRProjectEvent.Approve, CFRProjectEvent.PromoteToLive, CFRProjectEvent.QCInQC,
            CFRProjectEvent.Reject, CFRProjectEvent.PromoteToTest, CFRProjectEvent.QCFail,
            CFRProjectEvent.DelegateApproveReject,
        };
        /// <summary>
        /// For these events, notes that are empty after trimming are rejected, but only when the
        /// setup value mandatory-approve-comment parses as true.
        /// </summary>
        private static readonly CFRProjectEvent[] eventsRequiringNotes =
        {
            CFRProjectEvent.Approve, CFRProjectEvent.Reject
        };

        /// <summary>
        /// Every handler shares this one object: respond opens its connection for each request, and
        /// its secureFolder holds the payload files that are hashed and streamed.
        /// </summary>
        private DBAPI c { get; set; }

        public ServerAPI(DBAPI db)
        {
            c = db;
            // The handlers are method groups bound to this instance, so they all use the same c.
            _responses = new Dictionary<string, Func<HttpListenerContext, XElement, Task>>()
            {
                { "version", res_version },
                { "users", res_users},
                { "validatePassword", res_validatePassword},
                { "validateEmercencyAccess", res_validateEmergencyAccess},
                { "setPassword", res_setPassword},
                { "projectLog", res_projectLog},
                { "payload", res_payload},
                { "payloadContent", res_payloadContent},
                { "project", res_project},
                { "projectExists", res_projectExists},
                { "createProject", res_createProject},
                { "createEmptyProject", res_createEmptyProject},
                { "transition", res_transition}
            };
        }

        /// <summary>
        /// A null user gives validated=false with "invalid user". A CFR user's password is checked
        /// against the database. An AD user is reported as validated without any password check
        /// here. Any other user type fails. Both login endpoints and verifyPasswordAccess rely on
        /// this method.
        /// </summary>
        public static CFRPasswordValidationResult validateUser(DBAPI cfr, CFRUser usr, string password)
        {
            if (usr == null) return new CFRPasswordValidationResult() { validated = false, reason = "invalid user" };
            switch (usr.userType)
            {
                case CFRUserType.CFR:
                    return DBAPIRead.validatePassword(cfr.connection, usr.name, password);
                case CFRUserType.AD:
                    return new CFRPasswordValidationResult() { validated = true, reason = "AD User verification is client-side" };
                default:
                    return new CFRPasswordValidationResult() { validated = false, reason = "Unknown user type" };
            }

        }

        /// <summary>
        /// If the body is not well-formed XML, XElement.Parse throws before any connection is
        /// opened. A missing or unknown type gets an error element as an ordinary reply, with no
        /// exception, and it also skips the finally block below.
        /// </summary>
        public async Task respond(HttpListenerContext ctx)
        {
            using (var reader = new System.IO.StreamReader(ctx.Request.InputStream))
            {
                var xmlStr = await reader.ReadToEndAsync();
                var xml = XElement.Parse(xmlStr);
                var reqType = xml.Attribute("type")?.Value;
                if (reqType == null || !_responses.ContainsKey(reqType))
                {
                    await HttpXml.writeXML(ctx.Response, new XElement("error", "Bad request type: " + reqType));
                    return;
                }
                Log.write($"Request type: {reqType}");
                // Passwords come as plain element values, so validatePassword bodies are never
                // logged verbosely; all other bodies are logged with secret-looking elements
                // masked.
                if (reqType != "validatePassword")
                {
                    Log.writeVerbose($"Request content: {redactSecrets(xml)}");
                }
                try
                {
                    // The connection is opened for each request, and the finally block closes the
                    // underlying file again once the handler has finished or failed.
                    c.connection.Open();
                    await _responses[reqType](ctx, xml);
                }
                catch (Exception ex)
                {
                    Log.write($"Request failed: {ex.Message}");
                    // The exception is rethrown so the caller sees the failure; nothing is written
                    // to the response here.
                    throw;
                }
                finally
                {
                    //Safety net: handles the case where we failed when
                    //checkpointing the journal and sqlite left a journal open
                    CFRDB.SystemDataSqliteForceCloseFile(c.connection);
                }
            }
        }

        /// <summary>
        /// Masks secrets in a deep copy, so the request the handler reads keeps its real values. It
        /// matches every descendant whose local name contains "password" or "pwd", ignoring case:
        /// for example oldPassword, password1 and emergencyStandinPwd2. Descendants excludes the
        /// root element. Setting Value replaces the element's entire content, nested elements
        /// included, with "***". ToList takes a snapshot first because assigning Value removes
        /// nodes that a lazy query would still be walking.
        /// </summary>
        private static string redactSecrets(XElement xml)
        {
            var copy = new XElement(xml);
            var secrets = copy.Descendants().Where((e) =>
                e.Name.LocalName.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ||
                e.Name.LocalName.IndexOf("pwd", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            foreach (var secret in secrets)
                secret.Value = "***";
            return copy.ToString();
        }

        private Task res_version(HttpListenerContext ctx, XElement _)
        {
            // Fixed values reported to clients that ask for "version".
            return HttpXml.writeXML(ctx.Response, new XElement("CFRServer",
                new XAttribute("appver", "1.0"),
                new XAttribute("schema", 4)
            ));
        }

        private async Task res_users(HttpListenerContext ctx, XElement _)
        {
            // Every user row is turned into XML by CFRXML.user inside a single users element.
            await HttpXml.writeXML(ctx.Response, new XElement("users", DBAPIRead.users(c.connection).Select(CFRXML.user)));
        }

        /// <summary>
        /// Any missing element makes .Value throw a NullReferenceException. An unknown user name
        /// throws before anything is logged, so no LogInFail event is written for it. For a known
        /// user, success and failure are both logged in their own transaction before the reply, and
        /// the failure reason is stored only on failure.
        /// </summary>
        private async Task res_validatePassword(HttpListenerContext ctx, XElement xml)
        {
            var machine = xml.Element("machine").Value;
            var winuser = xml.Element("winuser").Value;
            var cfruser = xml.Element("user").Value;
            var usr = DBAPIRead.user(c.connection, cfruser); if (usr == null) throw new ApplicationException("invalid user");
            var password = xml.Element("password").Value;
            var result = validateUser(c, usr, password);
            CFRDB.transaction(c.connection, (q) =>
                DBAPIWrite.recordLogEvent(q, new CFRLogEvent()
                {
                    machine = machine,
                    logaction = result.validated ? "LogIn" : "LogInFail",
                    logcontent = result.validated ? "" : result.reason,
                    timestamp = DateTime.Now,
                    winuser = winuser,
                    vcuser = cfruser
                })
            );
            await (ctx.Response.writeXML(CFRXML.passwordValidationResult(result)));
        }



        /// <summary>
        /// Checks two other users' credentials for an emergency login as "user". If the two names
        /// are identical, the second result is forced to fail and password2 is never read. An
        /// unknown name fails through validateUser's null check. The event is logged as
        /// EmergencyLogIn only when both succeed, with content such as "u1: SUCCESS, u2: invalid
        /// user". The reply lists both results, user1 first.
        /// </summary>
        private async Task res_validateEmergencyAccess(HttpListenerContext ctx, XElement xml)
        {
            var machine = xml.Element("machine").Value;
            var winuser = xml.Element("winuser").Value;
            var cfruser = xml.Element("user").Value;
            var impersonator1 = xml.Element("user1").Value;
            var impersonator2 = xml.Element("user2").Value;
            var u1 = DBAPIRead.user(c.connection, impersonator1);
            var u2 = DBAPIRead.user(c.connection, impersonator2);

            var result = validateUser(c, u1, xml.Element("password1").Value);
            // One person cannot fill both stand-in slots.
            var result2 = impersonator2 == impersonator1
                ? new CFRPasswordValidationResult() { validated = false, reason = "same user as user1" }
                : validateUser(c, u2, xml.Element("password2").Value);
            CFRDB.transaction(c.connection, (q) =>
                DBAPIWrite.recordLogEvent(q, new CFRLogEvent()
                {
                    machine = machine,
                    logaction = ((result.validated && result2.validated) ? "EmergencyLogIn" : "EmergencyLogInFail"),
                    logcontent = $"{impersonator1}: {(result.validated ? "SUCCESS" : result.reason)}, {impersonator2}: {(result2.validated ? "SUCCESS" : result2.reason)}",
                    timestamp = DateTime.Now,
                    winuser = winuser,
                    vcuser = cfruser
                })
            );


            await ctx.Response.writeXML(new XElement("results",
                CFRXML.passwordValidationResult(result),
                CFRXML.passwordValidationResult(result2)));
        }

        /// <summary>
        /// Builds a log event that takes machine and winuser from the request, sets "n/a" defaults
        /// and the current time, then lets fn overwrite any field before the event is returned.
        /// </summary>
        private static CFRLogEvent requestLog(XElement request, Action<CFRLogEvent> fn)
        {
            var log = new CFRLogEvent()
            {
                machine = request.Element("machine").Value,
                winuser = request.Element("winuser").Value,
                vcuser = "n/a",
                logaction = "n/a",
                logcontent = "n/a",
                timestamp = DateTime.Now
            };
            fn(log);
            return log;
        }

        /// <summary>
        /// Refuses AD users. The old password is checked while ignoring expiry, so a user whose
        /// password has expired can still change it. testPassword returns an error string, or null
        /// when the new password is acceptable. Any exception in the try block, including a
        /// NullReferenceException for an unknown user, is logged as SetPasswordFail with its
        /// message and then rethrown.
        /// </summary>
        private async Task res_setPassword(HttpListenerContext ctx, XElement xml)
        {
            var username = xml.Element("user").Value;
            var oldpassword = xml.Element("oldPassword").Value;
            var newpass = xml.Element("newPassword").Value;
            // One timestamp serves the failure log, the success log and the stored password, so
            // all of them record the same moment.
            var stamp = DateTime.Now;
            var user = DBAPIRead.user(c.connection, username);
            //Validate password input
            try
            {
                if (user.userType == CFRUserType.AD) throw new NotSupportedException("Cannot set password for windows user: " + username);
                
                var validation = DBAPIRead.validatePasswordIgnoringExpiry(c.connection, user.name, oldpassword);
                if (!validation.validated) throw new NotSupportedException("Failed to verify existing password: " + validation.reason);

                var passErr = DBAPIRead.testPassword(c.connection, user, newpass);
                if (passErr != null) throw new NotSupportedException(passErr);
            }
            catch(Exception ex)
            {
                CFRDB.transaction(c.connection, (q) => DBAPIWrite.recordLogEvent(q, requestLog(xml, (log) =>
                {
                    log.logaction = "SetPasswordFail";
                    log.logcontent = ex.Message;
                    log.timestamp = stamp;
                    log.vcuser = username;
                })));
                throw;
            }
            // The currently stored password is read before the write transaction and passed to
            // setPassword together with the new one.
            var previousPassword = DBAPIRead.getPassword(c.connection, user.name);
            CFRDB.transaction(c.connection, (q) =>
            {
                // The password update and its SetPassword log event are written inside the same
                // CFRDB.transaction call.
                DBAPIWrite.setPassword(q, user.name, previousPassword, newpass, stamp);
                DBAPIWrite.recordLogEvent(q, requestLog(xml, (log) =>
                {
                    log.logaction = "SetPassword";
                    log.logcontent = "";
                    log.timestamp = stamp;
                    log.vcuser = username;
                }));
            });

            await ctx.Response.writeXML(new XElement("setpassword", "done"));
        }

        private async Task res_projectLog(HttpListenerContext ctx, XElement xml)
        {
            // The query comes from the projectQuery child element, and the current time is passed
            // to projectLog along with it.
            var query = CFRXML.projectQuery(xml.Element("projectQuery"));
            var result = DBAPIRead.projectLog(c.connection, query, DateTime.Now);
            await ctx.Response.writeXML(new XElement("projects",
                result.Select(CFRXML.projectLog)
            ));
        }

        private async Task res_payload(HttpListenerContext ctx, XElement xml)
        {
            // Returns the payload's stored metadata only; its file content is served by
            // payloadContent.
            var query = xml.Element("payloadID").Value;
            await ctx.Response.writeXML(CFRXML.payload(DBAPIRead.payload(c.connection, query)));
        }

        private void throwOnBadPayloadHash(string payloadID)
        {
            // A null or empty id is skipped, because null?.Length > 0 evaluates to false.
            if (payloadID?.Length > 0)
            {
                var payload = DBAPIRead.payload(c.connection, payloadID);
                var calculatedHash = c.secureFolder.hash(payloadID);
                // Compares the hash stored in the database with one recomputed from the file in
                // the secure folder; any mismatch aborts the request.
                if (payload.hash != calculatedHash)
                    throw new ApplicationException($"Tampering Detected. Payload has been modified.\r\nPayload ID: {payloadID}.");
            }
        }

        private async Task res_payloadContent(HttpListenerContext ctx, XElement xml)
        {
            var payloadid = xml.Element("payloadid").Value;
            // The hash check runs before any headers or bytes are written, so a modified payload
            // is never streamed.
            throwOnBadPayloadHash(payloadid);
            var contentLength = c.secureFolder.payloadLength(payloadid);
            using (var stream = c.secureFolder.readPayload(payloadid))
            {
                ctx.Response.ContentType = "application/octet-stream";
                // The download file name is the payload id followed by ".zip".
                ctx.Response.AddHeader("Content-Disposition", "attachment; filename=" + payloadid + ".zip");
                await stream.pipeFileToOutputStream(contentLength, ctx.Response);
                ctx.Response.StatusCode = 200;
                ctx.Response.StatusDescription = "OK";
            }
        }

        private async Task res_project(HttpListenerContext ctx, XElement xml)
        {
            await ctx.Response.writeXML(CFRXML.project(DBAPIRead.project(c.connection, xml.Element("projectID").Value)));
        }

        private async Task res_projectExists(HttpListenerContext ctx, XElement xml)
        {
            await ctx.Response.writeXML(new XElement("exists", DBAPIRead.projectExists(c.connection, xml.Element("projectName").Value)));
        }

        private static Exception accessDeniedException(string content = null)
        {
            // Returns the exception rather than throwing it, so the caller decides where to throw.
            return new NotSupportedException(content ?? "access denied (permissions)");
        }
        private static void testPermission(CFRUser u, CFRPermissions req)
        {
            // A requirement of None passes without touching u, even when u is null. For any other
            // requirement, a null user throws a NullReferenceException.
            if (req == CFRPermissions.None || u.hasPermission(req)) return;
            throw accessDeniedException();
        }

        private static void testOwnership(string actualOwner, string putativeOwner)
        {
            // Uses ordinal string equality, so names that differ only in case count as different
            // owners.
            if (actualOwner != putativeOwner)
                throw new NotSupportedException("Ownership violation: this action can only be performed by " + actualOwner);
        }

        private async Task res_createProject(HttpListenerContext ctx, XElement xml)
        {
            // An unknown user name yields null, which makes testPermission throw unless the
            // requirement is None.
            var user = DBAPIRead.user(c.connection, xml.Element("user").Value);
            testPermission(user, CFRPermissions.Submit);
            var payload = xml.Element("payload").Value;
            var name = xml.Element("name").Value;
            var notes = xml.Element("notes")?.Value ?? "";
            var osuser = xml.Element("osuser").Value;
            // Names must be unique; this check runs before the id is generated and the write
            // transaction starts.
            if (DBAPIRead.projectExists(c.connection, name)) throw new NotSupportedException($"Project named '{name}' already exists");
            // A missing require-qc setting counts as "False". "True" (in any case) starts the
            // project as Submitted, any other valid value as Approved, and a string that is not a
            // boolean makes Boolean.Parse throw.
            var qcState = System.Boolean.Parse(DBAPIRead.setupValue(c.connection, "require-qc") ?? "False") ? CFRProjectState.Submitted : CFRProjectState.Approved;
            var proj = new CFRProject()
            {
                createdTimestamp = DateTime.Now,
                id = Guid.NewGuid().ToString(),
                name = name,
                notes = notes,
                state = qcState
            };
            CFRDB.transaction(c.connection, (q) => DBAPIWrite.addProject(q, payload, user.name, osuser, proj));
            await ctx.Response.writeXML(CFRXML.project(proj));
        }
        /// <summary>
        /// Runs the same permission and unique-name checks as res_createProject, but always creates
        /// the project in ScratchInWork, whatever require-qc says.
        /// </summary>
        private async Task res_createEmptyProject(HttpListenerContext ctx, XElement xml)
        {
            var user = DBAPIRead.user(c.connection, xml.Element("user").Value);
            testPermission(user, CFRPermissions.Submit);
            var name = xml.Element("name").Value;
            var payload = xml.Element("payload").Value;
            var osuser = xml.Element("osuser").Value;
            var notes = xml.Element("notes")?.Value ?? "";
            if (DBAPIRead.projectExists(c.connection, name)) throw new NotSupportedException($"Project named '{name}' already exists");
            var proj = new CFRProject()
            {
                createdTimestamp = DateTime.Now,
                id = Guid.NewGuid().ToString(),
                name = name,
                notes = notes,
                state = CFRProjectState.ScratchInWork
            };
            CFRDB.transaction(c.connection, (q) => DBAPIWrite.addProject(q, payload, user.name, osuser, proj));
            await ctx.Response.writeXML(CFRXML.project(proj));
        }

        private void verifyPasswordAccess(XElement xml, CFRUser user)
        {
            var password = xml.Element("password")?.Value;
            if (password == null)
            {
                var emergencyStandinUser1 = xml.Element("emergencyStandinUser1").Value;
                var emergencyStandinUser2 = xml.Element("emergencyStandinUser2").Value;

                var u1 = DBAPIRead.user(c.connection, emergencyStandinUser1);
                var u2 = DBAPIRead.user(c.connection, emergencyStandinUser2);

                var emergencyPwd1 = xml.Element("emergencyStandinPwd1").Value;
                var emergencyPwd2 = xml.Element("emergencyStandinPwd2").Value;

                if (emergencyStandinUser1 == emergencyStandinUser2)
                    throw new NotSupportedException("Emergency validation failed: the two stand-in users must differ");

                var u1Validation = validateUser(c, u1, emergencyPwd1);
                var u2Validation = validateUser(c, u2, emergencyPwd2);
                if (!(u1Validation.validated && u2Validation.validated))
                    throw new NotSupportedException($"Emergency validation failed:\r\n{emergencyStandinUser1}: {u1Validation.reason ?? "OK"}\r\n{emergencyStandinUser2}: {u2Validation.reason ?? "OK"}");
            }
            else
            {
                //Start by doing password validation
                var validationResult = validateUser(c, user, password);
                if (!validationResult.validated) //Password is wrong
                    throw new NotSupportedException($"Validation Failed. {validationResult.reason}");
            }
        }

        /// <summary>
        /// The steps run in this order: parse the event, load the project and its log, confirm the
        /// event is allowed from the current state, pick the transition, check password and notes,
        /// check permission, run event-specific ownership and sign-off checks, verify every payload
        /// hash, and finally write the transition. Any failing step throws before anything is
        /// written.
        /// </summary>
        private async Task res_transition(HttpListenerContext ctx, XElement xml)
        {
            //Figure out who the user is
            var ev = (CFRProjectEvent)Enum.Parse(typeof(CFRProjectEvent), xml.Element("event").Value);
            var user = DBAPIRead.user(c.connection, xml.Element("user").Value);
            var notes = (xml.Element("notes")?.Value ?? "").Trim();
            // This value has no default, so if the setup value mandatory-approve-comment is
            // missing, Boolean.Parse throws ArgumentNullException.
            var mandatory_approve_comment = System.Boolean.Parse(DBAPIRead.setupValue(c.connection, "mandatory-approve-comment"));
            var projectID = xml.Element("projectid").Value;
            var payloadID = xml.Element("payloadid").Value;
            var project = DBAPIRead.project(c.connection, projectID);
            var projLog = DBAPIRead.projectLog(c.connection, projectID);
            var machine = xml.Element("machine").Value;
            var localPath = xml.Element("localpath")?.Value;
            var osuser = xml.Element("osuser").Value;
            if (!CFRProjectTransition.possibleEventsForProjectState(project.state).Contains(ev))
                throw new NotSupportedException("Invalid state for event");

            //Search for the transition type
            var trans = CFRProjectTransition.projectStateTransitions.First((x) => x.before == project.state && x.@event == ev);
            // For example, a project in QcRejectedInQc with require-qc set to "True" must move to
            // Submitted, and with "False" or no setting it moves to Approved.
            if (ev == CFRProjectEvent.PromoteToLive && project.state == CFRProjectState.QcRejectedInQc)
            {
                //In this case, the state now depends on whether QC was enabled at the time of promotion, and ignores the call-time
                //value of require-qc
                var qcState = System.Boolean.Parse(DBAPIRead.setupValue(c.connection, "require-qc") ?? "False") ? CFRProjectState.Submitted : CFRProjectState.Approved;
                trans = CFRProjectTransition.projectStateTransitions.First((x) => x.before == CFRProjectState.QcRejectedInQc && x.after == qcState && x.@event == CFRProjectEvent.PromoteToLive);
            }

            if (user.userType == CFRUserType.CFR && eventsRequiringPasswordVerification.Contains(trans.@event)) verifyPasswordAccess(xml, user);
            // The notes were trimmed when read, so whitespace-only notes count as missing.
            if (mandatory_approve_comment && eventsRequiringNotes.Contains(trans.@event) && notes.Length < 1)
                throw new NotSupportedException("mandatory notes not provided");

            //Check that we have sufficient permissions
            var perm = CFROperation.requiredPermission(trans.@event);
            testPermission(user, perm);

            // ap is the first live check-in or promotion for this payload, and lastCheckin is the
            // latest one for any payload, so both depend on the order projectLog returns. For
            // example, if payload A was checked in at t1 and payload B at t2, rejecting A fails
            // because t1 < t2. A user rejecting their own submission also needs DelegateApprove.
            if (trans.@event == CFRProjectEvent.Reject)
            {
                //Get the previous (submit/update) operation that we're replying to
                var ap = projLog.FirstOrDefault((x) => x.payloadID == payloadID && (x.operation == CFRProjectEvent.PromoteToLive || x.operation == CFRProjectEvent.CheckInToLive));
                var lastCheckin = projLog.LastOrDefault((x) => x.operation == CFRProjectEvent.PromoteToLive || x.operation == CFRProjectEvent.CheckInToLive);
                //Previous operation must exist in the submit state
                if (ap == null) throw new NotSupportedException("Invalid signoff: no matching checkin found");
                //Must not attempt to sign off a superseded submission
                if (ap.timestamp < lastCheckin.timestamp) throw new NotSupportedException("Cannot sign off superseded checkins");
                //If this user made the submission, then they must have PermissionDelegateApprove to sign it off
                if (ap.user == user.name) testPermission(user, CFRPermissions.DelegateApprove);
            }

            // Only the user who made the latest QCInQC entry may promote. If there is no such
            // entry, cQC is null and reading cQC.user throws.
            if (trans.@event == CFRProjectEvent.PromoteToTest || trans.@event == CFRProjectEvent.PromoteToLive)
            {
                //Get the previous QC check-in, which contained the payload we are taking live
                var cQC = projLog.LastOrDefault((e) => e.operation == CFRProjectEvent.QCInQC);
                testOwnership(cQC.user, user.name);
            }
            // Only the user behind the latest Approve entry may fail QC.
            if (trans.@event == CFRProjectEvent.QCFail)
            {
                var app = projLog.LastOrDefault((e) => e.operation == CFRProjectEvent.Approve);
                testOwnership(app.user, user.name);
            }
            if (trans.@event == CFRProjectEvent.CheckInToQC || trans.@event == CFRProjectEvent.CheckInToTest)
            {
                //Only the approver who approved the existing submission may check-in new artefacts
                var app = projLog.LastOrDefault((e) => e.operation == CFRProjectEvent.Approve);
                testOwnership(app.user, user.name);
            }
            if (trans.@event == CFRProjectEvent.DelegateApproveReject)
            {
                // Only the user behind the latest DelegateApprove entry may perform
                // DelegateApproveReject.
                var app = projLog.LastOrDefault((e) => e.operation == CFRProjectEvent.DelegateApprove);
                testOwnership(app.user, user.name);
            }

            // Every distinct payload ever logged for the project is re-hashed, not just the
            // current one, so a modified historical payload blocks the transition; empty ids are
            // skipped.
            var allPids = projLog.Select(x => x.payloadID).Distinct();
            foreach (var pid in allPids)
                throwOnBadPayloadHash(pid);
            // The target state is trans.after, and the reply returns its enum name.
            CFRDB.transaction(c.connection, (q) => DBAPIWrite.transition(q, projectID, payloadID, user.name, DateTime.Now, notes, machine, localPath, osuser, trans.@event, trans.after));
            await ctx.Response.writeXML(new XElement("result", trans.after.ToString()));
        }

    }
}
