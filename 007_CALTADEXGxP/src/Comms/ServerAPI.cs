/*
 * Dispatches XML requests, read from an HttpListener request body, to handler methods chosen by
 * the root element's type attribute, and replies with XML, CSV or binary payload data. respond is
 * the entry point. It opens the shared database connection, runs one handler and then force-closes
 * the connection file, so the handlers assume an open connection and are meant to run only through
 * it. Handlers read users, projects, payloads and logs through DBAPIRead. Every change they make
 * goes through DBAPIWrite inside CFRDB.transaction, mostly paired with a log event. res_transition
 * checks project state, permissions, ownership and payload hashes before it writes a state change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Server;
using CALTADEX.CFR;

namespace CALTADEX.GxP.Comms
{
    public class ServerAPI
    {
        /// <summary>
        /// Maps each request type to its handler. Keys use the default case-sensitive string
        /// comparer, so a client must send the type spelled exactly as registered, for example
        /// "validateEmercencyAccess".
        /// </summary>
        private readonly Dictionary<string, Func<HttpListenerContext, XElement, Task>> _responses;

        /// <summary>
        /// Events whose notes must not be empty when the mandatory-approve-comment setting is True;
        /// res_transition applies this after choosing the transition.
        /// </summary>
        private static readonly GxPProjectEvent[] eventsRequiringNotes = { GxPProjectEvent.Signoff, GxPProjectEvent.Reject };

        private DBAPI db { get; set; }

        public ServerAPI(DBAPI db)
        {
            this.db = db;
            // Adding a request type only needs an entry here. respond looks the type up and
            // answers an ERROR element for any type that is absent.
            _responses = new Dictionary<string, Func<HttpListenerContext, XElement, Task>>() {
                { "version", res_version },
                { "users", res_users },
                { "validatePassword", res_validatePassword },
                { "validateEmercencyAccess", res_validateEmergencyAccess },
                { "setPassword", res_setPassword },
                { "projectLog", res_projectLog },
                { "payload", res_payload },
                { "payloadContent", res_payloadContent },
                { "project", res_project },
                { "projectExists", res_projectExists },
                { "createProject", res_createProject },
                { "createEmptyProject", res_createEmptyProject },
                { "transition", res_transition },
                { "recordIntegration", res_recordIntegration },
                { "accessLog", res_accessLog },
                { "logWindowsAuthFailure", res_recordWindowsAuthFail }
            };
        }

        /// <summary>
        /// Turns account state and user type into one result. A null user gives "invalid user". A
        /// deactivated account fails before any password check. Only Internal users have the
        /// password compared on the server, with the Expiry, AccountLock and AccountActive checks
        /// added. Both Windows types come back validated because their verification is done by the
        /// client. Any other type fails. The user type is set on every result except the null-user
        /// one.
        /// </summary>
        public static CFRPasswordValidationResult validateUser(DBAPI cfr, GxPUser usr, string password)
        {
            if (usr == null)
                return new CFRPasswordValidationResult() { validated = false, reason = "invalid user" };

            if (usr.active)
            {
                CFRPasswordValidationResult check;

                switch (usr.userType)
                {
                    case GxPUserType.Internal:
                        check = DBAPIRead.validatePassword(cfr.connection, usr.name, password,
                            DBAPIRead.AdditionalPasswordChecks.Expiry |
                            DBAPIRead.AdditionalPasswordChecks.AccountLock |
                            DBAPIRead.AdditionalPasswordChecks.AccountActive);
                        break;
                    case GxPUserType.Windows:
                        check = new CFRPasswordValidationResult()
                        {
                            validated = true,
                            reason = "AD User verification is client-side"
                        };
                        break;
                    case GxPUserType.WindowsLocal:
                        check = new CFRPasswordValidationResult()
                        {
                            validated = true,
                            reason = "Local Windows verification is client-side"
                        };
                        break;
                    default:
                        check = new CFRPasswordValidationResult()
                        {
                            validated = false,
                            reason = "Unknown user type"
                        };
                        break;
                }

                check.userType = usr.userType;
                return check;
            }
            else return new CFRPasswordValidationResult()
            {
                validated = false,
                reason = "User deactivated",
                userType = usr.userType
            };
        }

        /// <summary>
        /// The whole body is read before dispatch. XElement.Parse throws on a malformed body before
        /// the try block, so that failure skips the "Request failed" log and the connection is
        /// never opened. A missing or unregistered type gets an ERROR reply without touching the
        /// database.
        /// </summary>
        public async Task respond(HttpListenerContext ctx)
        {
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
            {

                string incoming = await reader.ReadToEndAsync();
                XElement xml = XElement.Parse(incoming);
                string type = xml.Attribute("type")?.Value;

                if (type == null || !_responses.TryGetValue(type, out var fn))
                {

                    await HttpXml.writeXML(ctx.Response, new XElement("ERROR", "Bad request type: " + type));
                    return;
                }

                Log.write($"Request type: {type}");

                // Bodies of the three password-carrying request types stay out of the verbose log.
                // A new handler that receives passwords would need adding to this test to keep
                // them out.
                if (type != "validatePassword" && type != "setPassword" && type != "validateEmercencyAccess")
                    Log.writeVerbose($"Request content: {incoming}");

                try
                {
                    // The connection is opened here, not in the handlers. A handler exception is
                    // logged and rethrown to the caller. The finally block force-closes the
                    // database file whether the handler succeeded or failed.
                    db.connection.Open();
                    await fn(ctx, xml);
                }
                catch (Exception ex)
                {
                    Log.write($"Request failed: {ex.Message}");
                    throw;
                }
                finally
                {
                    CFRDB.SystemDataSqliteForceCloseFile(db.connection);
                }
            }
        }

        /// <summary>
        /// Replies with a fixed appver of "1.0" and the value of SCHEMA_VERSION.N. It reads nothing
        /// from the database, though respond still opens the connection around it.
        /// </summary>
        Task res_version(HttpListenerContext ctx, XElement xml) => HttpXml.writeXML(ctx.Response, new XElement("CFRServer",
                            new XAttribute("appver", "1.0"),
                            new XAttribute("schema", SCHEMA_VERSION.N)));

        /// <summary>
        /// Lists every user returned by DBAPIRead.users, converting each to XML with CFRXML.user.
        /// </summary>
        async Task res_users(HttpListenerContext ctx, XElement xml)=> await HttpXml.writeXML(ctx.Response, new XElement("users",
                            DBAPIRead.users(db.connection)
                            .Select(CFRXML.user)));

        /// <summary>
        /// Only records a WindowsLoginFail event with the client's error text as content; no
        /// response body is written here. Task.Delay(1) is the only await in the method.
        /// </summary>
        private async Task res_recordWindowsAuthFail(HttpListenerContext ctx, XElement xml)
        {
            // These elements are required. Element returns null when a name is absent, and reading
            // Value then throws NullReferenceException, which respond logs and rethrows. The same
            // holds wherever a handler reads Element(...).Value without ?..
            string machine = xml.Element("machine").Value;
            string winuser = xml.Element("winuser").Value;
            string cfruser = xml.Element("user").Value;
            string reason = xml.Element("error").Value;

            CFRDB.transaction(db.connection, (q) =>
            {
                DBAPIWrite.recordLogEvent(q, new GxPLogEvent()
                {
                    machine = machine,
                    logaction = "WindowsLoginFail",
                    logcontent = reason,
                    timestamp = DateTime.Now,
                    winuser = winuser,
                    vcuser = cfruser
                });
            });

            await Task.Delay(1);
        }

        private async Task res_validatePassword(HttpListenerContext ctx, XElement xml)
        {
            string machine = xml.Element("machine").Value;
            string winuser = xml.Element("winuser").Value;
            string cfruser = xml.Element("user").Value;
            GxPUser user = DBAPIRead.user(db.connection, cfruser);

            // An unknown user name throws here, before any log write, so it leaves no LogIn or
            // LogInFail entry.
            if (user == null)
                throw new ApplicationException("invalid user");

            string password = xml.Element("password").Value;
            CFRPasswordValidationResult result = validateUser(db, user, password);

            CFRDB.transaction(db.connection, (q) =>
            {
                // Internal users are logged as LogIn or LogInFail. Any other type is logged as
                // WindowsLoginReqeusted whatever the result, since validateUser accepts those
                // types without checking a password. logcontent is empty on success and holds the
                // failure reason otherwise.
                DBAPIWrite.recordLogEvent(q, new GxPLogEvent()
                {
                    machine = machine,
                    logaction =
                        user.userType == GxPUserType.Internal ?
                            result.validated ? "LogIn" : "LogInFail" :
                            "WindowsLoginReqeusted",
                    logcontent = result.validated ? "" : result.reason,
                    timestamp = DateTime.Now,
                    winuser = winuser,
                    vcuser = cfruser
                });
            });

            await ctx.Response.writeXML(CFRXML.passwordValidationResult(result));
        }


        /// <summary>
        /// Validates the two users named in user1 and user2 with their own passwords, for the user
        /// named in "user". Unknown names are not rejected up front: the null user reaches
        /// validateUser and yields "invalid user".
        /// </summary>
        private async Task res_validateEmergencyAccess(HttpListenerContext ctx, XElement xml)
        {
            string machine = xml.Element("machine").Value;
            string winuser = xml.Element("winuser").Value;
            string cfruser = xml.Element("user").Value;
            string impersonator1 = xml.Element("user1").Value;
            string impersonator2 = xml.Element("user2").Value;

            GxPUser u = DBAPIRead.user(db.connection, impersonator1);
            GxPUser u2 = DBAPIRead.user(db.connection, impersonator2);

            CFRPasswordValidationResult result = validateUser(db, u, xml.Element("password1").Value);
            // One person cannot fill both stand-in slots.
            CFRPasswordValidationResult result2 = impersonator2 == impersonator1
                ? new CFRPasswordValidationResult() { validated = false, reason = "same user as user1" }
                : validateUser(db, u2, xml.Element("password2").Value);

            // The action is EmergencyLogIn only when both results are validated. The content
            // reports both users, for example "u1: SUCCESS, u2: User deactivated".
            CFRDB.transaction(db.connection, (q) =>
            {
                DBAPIWrite.recordLogEvent(q, new GxPLogEvent()
                {
                    machine = machine,
                    logaction = (result.validated && result2.validated) ? "EmergencyLogIn" : "EmergencyLogInFail",
                    logcontent = $"{impersonator1}: {(result.validated ? "SUCCESS" : result.reason)}, {impersonator2}: {(result2.validated ? "SUCCESS" : result2.reason)}",
                    timestamp = DateTime.Now,
                    winuser = winuser,
                    vcuser = cfruser
                });
            });

            // The reply holds the user1 result first and the user2 result second.
            await ctx.Response.writeXML(new XElement("results",
                        CFRXML.passwordValidationResult(result),
                        CFRXML.passwordValidationResult(result2)));
        }

        /// <summary>
        /// Fills machine and winuser from the request and sets user, action and content to "n/a".
        /// fn then overwrites whichever fields it needs before the event is returned, so the
        /// defaults show only for fields fn leaves alone.
        /// </summary>
        private static GxPLogEvent requestLog(XElement request, Action<GxPLogEvent> fn)
        {
            var logEvent = new GxPLogEvent()
            {
                machine = request.Element("machine").Value,
                winuser = request.Element("winuser").Value,
                vcuser = "n/a",
                logaction = "n/a",
                logcontent = "n/a",
                timestamp = DateTime.Now
            };

            fn(logEvent);
            return logEvent;
        }

        private async Task res_setPassword(HttpListenerContext ctx, XElement xml)
        {
            string username = xml.Element("user").Value;
            string old_password = xml.Element("oldPassword").Value;
            string password = xml.Element("newPassword").Value;
            // One timestamp is captured so that the failure log, the stored password and the
            // success log all carry the same time.
            DateTime timestamp = DateTime.Now;

            GxPUser user = DBAPIRead.user(db.connection, username);

            // Every check inside this try ends in the catch. The catch records SetPasswordFail
            // with the exception message and rethrows, so a refused change is logged even though
            // respond then reports the exception.
            try
            {
                if (user.userType != GxPUserType.Internal)
                    throw new NotSupportedException("GxP Users Only");

                // The old password is checked with AdditionalPasswordChecks.None, not with the
                // Expiry, AccountLock and AccountActive flags that validateUser passes.
                CFRPasswordValidationResult existingCheck = DBAPIRead.validatePassword(db.connection, user.name, old_password,
                    DBAPIRead.AdditionalPasswordChecks.None
                );

                if (!existingCheck.validated)
                    throw new NotSupportedException("Failed to verify existing password: " + existingCheck.reason);

                // isPasswordUsable returns null when the new password is acceptable, and otherwise
                // a message that becomes the exception text.
                string newCheck = DBAPIRead.isPasswordUsable(db.connection, user, password);

                if (newCheck != null)
                    throw new NotSupportedException(newCheck);
            }
            catch (Exception e)
            {
                CFRDB.transaction(db.connection, (q) =>
                    DBAPIWrite.recordLogEvent(q, requestLog(xml, (log) =>
                    {
                        log.logaction = "SetPasswordFail";
                        log.logcontent = e.Message;
                        log.timestamp = timestamp;
                        log.vcuser = username;
                    }))
                );

                throw;
            }

            // The current hashed password is read before the transaction. It is passed to
            // setPassword with the new plain password. The update and the SetPassword log entry
            // are written in the same transaction call.
            CFRHashedPassword op = DBAPIRead.getPassword(db.connection, user.name);

            CFRDB.transaction(db.connection, (q) =>
            {
                DBAPIWrite.setPassword(q, user.name, op, password, timestamp);

                DBAPIWrite.recordLogEvent(q, requestLog(xml, (log) =>
                {
                    log.logaction = "SetPassword";
                    log.logcontent = "";
                    log.timestamp = timestamp;
                    log.vcuser = username;
                }));
            });

            await ctx.Response.writeXML(new XElement("setpassword", "done"));
        }

        private async Task res_projectLog(HttpListenerContext ctx, XElement xml)
        {
            // The filter is parsed from the projectQuery element, and the current time is passed
            // along to DBAPIRead.projectLog.
            GxPProjectQuery query = CFRXML.projectQuery(xml.Element("projectQuery"));
            IEnumerable<GxPProjectLog> logs = DBAPIRead.projectLog(db.connection, query, DateTime.Now);
            await ctx.Response.writeXML(new XElement("projects", logs.Select(CFRXML.projectLog)));
        }

        /// <summary>
        /// Returns the payload's database record as XML, looked up by the payloadID element; the
        /// payload content is served by res_payloadContent.
        /// </summary>
        private async Task res_payload(HttpListenerContext ctx, XElement xml) => await ctx.Response.writeXML(CFRXML.payload(DBAPIRead.payload(db.connection, xml.Element("payloadID").Value)));

        /// <summary>
        /// Compares the hash stored in the payload row with the hash db.secureFolder computes for
        /// that ID. Null or empty IDs are skipped. If no row is found the stored side is null, so
        /// the check passes only if the computed hash is null too.
        /// </summary>
        private void throwOnBadPayloadHash(string payloadID)
        {
            if (payloadID?.Length > 0 && DBAPIRead.payload(db.connection, payloadID)?.hash != db.secureFolder.hash(payloadID))
                throw new ApplicationException($"Tampering Detected. Payload has been modified.\r\nPayload ID: {payloadID}.");
        }

        private async Task res_payloadContent(HttpListenerContext ctx, XElement xml)
        {
            // The element is payloadid in lower case. XML names are case-sensitive, so it is not
            // the payloadID element that res_payload reads.
            var payloadID = xml.Element("payloadid").Value;

            // The hash is checked before any headers or bytes are written, so a modified payload
            // fails the request rather than being streamed.
            throwOnBadPayloadHash(payloadID);

            long length = db.secureFolder.payloadLength(payloadID);
            var data = db.secureFolder.readPayload(payloadID);

            // The length is taken before the stream is opened and passed to
            // pipeFileToOutputStream. The download is named after the payload ID with a .zip
            // extension, and the stream is disposed after piping.
            using (data)
            {
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.AddHeader("Content-Disposition", $"attachment; filename={payloadID}.zip");
                await StreamExtensions.pipeFileToOutputStream(data, length, ctx.Response);
                ctx.Response.StatusCode = 200;
                ctx.Response.StatusDescription = "OK";
            }
        }

        /// <summary>
        /// Looks the project up by the projectID element and returns it as XML.
        /// </summary>
        private async Task res_project(HttpListenerContext ctx, XElement xml) =>
            await ctx.Response.writeXML(CFRXML.project(DBAPIRead.project(db.connection, xml.Element("projectID").Value)));

        /// <summary>
        /// Replies with an exists element holding the result of DBAPIRead.projectExists for the
        /// given name. Both create handlers use the same call to refuse duplicate names.
        /// </summary>
        private async Task res_projectExists(HttpListenerContext ctx, XElement xml) =>
            await ctx.Response.writeXML(new XElement("exists", DBAPIRead.projectExists(db.connection, xml.Element("projectName").Value)));

        /// <summary>
        /// These handlers signal a refused operation with NotSupportedException. Without content,
        /// the message is the generic permission text.
        /// </summary>
        static Exception accessDeniedException(string content = null) => new NotSupportedException(content ?? "access denied (permissions)");

        /// <summary>
        /// GxPPermissions.None skips the check entirely. For any other value the user must pass
        /// hasPermission, or the request is refused.
        /// </summary>
        static void testPermission(GxPUser u, GxPPermissions req)
        {
            if (req != GxPPermissions.None && !u.hasPermission(req))
                throw accessDeniedException();
        }

        /// <summary>
        /// String == compares ordinally and case-sensitively, so names differing only in letter
        /// case count as different owners.
        /// </summary>
        static void testOwnership(string actualOwner, string putativeOwner)
        {
            if (actualOwner != putativeOwner)
                throw new NotSupportedException("Ownership violation: this action can only be performed by " + actualOwner);
        }

        async Task res_createProject(HttpListenerContext ctx, XElement xml)
        {
            var user = DBAPIRead.user(db.connection, xml.Element("user").Value);
            // The permission is checked right after the user lookup, before the remaining fields
            // are read.
            testPermission(user, GxPPermissions.AddProject);

            var payload = xml.Element("payload").Value;
            var name = xml.Element("name").Value;
            var notes = xml.Element("notes")?.Value ?? "";
            var osuser = xml.Element("osuser").Value;
            var machine = xml.Element("machine").Value;
            var extendedNotes = xml.Element("extendednotes")?.Value ?? "";

            // Duplicate names are refused by name alone, before anything is written.
            if (DBAPIRead.projectExists(db.connection, name))
                throw new NotSupportedException($"Project named '{name}' already exists");

            // A missing require-qc setting defaults to "False". bool.Parse accepts True or False
            // in any letter case and throws on anything else. With QC required the project starts
            // in AwaitingQC, otherwise in Active.
            var requireQC = bool.Parse(DBAPIRead.setupValue(db.connection, "require-qc") ?? "False");
            var state = requireQC ? GxPProjectState.AwaitingQC : GxPProjectState.Active;
            var proj = new GxPProject()
            {
                createdTimestamp = DateTime.Now,
                id = Guid.NewGuid().ToString(),
                name = name,
                notes = notes,
                state = state
            };

            // The project with its payload and the CreateProject log entry are written in one
            // transaction call. The reply echoes the project built here, including its new GUID
            // id.
            CFRDB.transaction(db.connection, (q) =>
            {
                DBAPIWrite.addProject(q, payload, user.name, osuser, proj, extendedNotes);

                DBAPIWrite.recordLogEvent(q, new GxPLogEvent()
                {
                    machine = machine,
                    logaction = "CreateProject",
                    logcontent = proj.id + " - " + proj.name,
                    timestamp = DateTime.Now,
                    winuser = osuser,
                    vcuser = user.name
                });
            });

            await ctx.Response.writeXML(CFRXML.project(proj));
        }
        /// <summary>
        /// Same checks as res_createProject, but the project starts in the Empty state with
        /// "[empty]" as extended notes and no require-qc lookup. That setting is applied later,
        /// when res_transition handles a Checkin from EmptyCheckedOut.
        /// </summary>
        async Task res_createEmptyProject(HttpListenerContext ctx, XElement xml)
        {
            GxPUser user = DBAPIRead.user(db.connection, xml.Element("user").Value);

            testPermission(user, GxPPermissions.AddProject);
            var name = xml.Element("name").Value;
            var payload = xml.Element("payload").Value;
            var osuser = xml.Element("osuser").Value;
            var notes = xml.Element("notes")?.Value ?? "";
            var machine = xml.Element("machine").Value;

            if (DBAPIRead.projectExists(db.connection, name))
                throw new NotSupportedException($"Project named '{name}' already exists");

            GxPProject proj = new GxPProject()
            {
                createdTimestamp = DateTime.Now,
                id = Guid.NewGuid().ToString(),
                name = name,
                notes = notes,
                state = GxPProjectState.Empty
            };

            CFRDB.transaction(db.connection, (q) =>
            {
                DBAPIWrite.addProject(q, payload, user.name, osuser, proj, "[empty]");

                DBAPIWrite.recordLogEvent(q, new GxPLogEvent()
                {
                    machine = machine,
                    logaction = "CreateEmptyProject",
                    logcontent = proj.id + " - " + proj.name,
                    timestamp = DateTime.Now,
                    winuser = osuser,
                    vcuser = user.name
                });
            });

            await ctx.Response.writeXML(CFRXML.project(proj));
        }


        private async Task res_transition(HttpListenerContext ctx, XElement xml)
        {
            // Enum.Parse is case-sensitive and throws ArgumentException for a value that matches
            // no GxPProjectEvent member.
            var ev = (GxPProjectEvent)Enum.Parse(typeof(GxPProjectEvent), xml.Element("event").Value);
            var user = DBAPIRead.user(db.connection, xml.Element("user").Value);

            var notes = (xml.Element("notes")?.Value ?? "").Trim();
            // Unlike require-qc, this setting has no default. A missing value makes bool.Parse
            // throw, so the setup row must exist and hold True or False.
            var mandatoryNotes = bool.Parse(DBAPIRead.setupValue(db.connection, "mandatory-approve-comment"));
            var projectID = xml.Element("projectid").Value;
            var payloadID = xml.Element("payloadid").Value;
            var project = DBAPIRead.project(db.connection, projectID);
            var ops = DBAPIRead.projectLog(db.connection, projectID);
            var machine = xml.Element("machine").Value;
            var localPath = xml.Element("localpath")?.Value;
            var osuser = xml.Element("osuser").Value;

            // check event is valid for project stage
            if (!GxPProjectTransition.possibleEventsForProjectState(project.state).Contains(ev))
                throw new NotSupportedException("Invalid state for event");

            // Takes the first listed transition for this state and event.
            var trans = GxPProjectTransition.projectStateTransitions.First(x => x.before == project.state && x.@event == ev);

            // A Checkin from EmptyCheckedOut is chosen again by its target state. Example:
            // require-qc True selects the transition ending in AwaitingQC; False or missing
            // selects the one ending in Active.
            if (ev == GxPProjectEvent.Checkin && project.state == GxPProjectState.EmptyCheckedOut)
            {
                var requireQC = bool.Parse(DBAPIRead.setupValue(db.connection, "require-qc") ?? "False");
                var targetState = requireQC ? GxPProjectState.AwaitingQC : GxPProjectState.Active;
                trans = GxPProjectTransition.projectStateTransitions.First(x => x.before == GxPProjectState.EmptyCheckedOut && x.after == targetState && x.@event == GxPProjectEvent.Checkin);
            }

            // Notes were trimmed above, so notes made only of spaces count as missing for Signoff
            // and Reject when the setting is True.
            if (mandatoryNotes && eventsRequiringNotes.Contains(trans.@event) && notes.Length < 1)
                throw new NotSupportedException("mandatory notes not provided");

            // check user has required permissions
            testPermission(user, GxPOperation.requiredPermission(trans.@event));

            // Sign-off needs a Checkin or Create entry for this payload, and that entry must not
            // be older than the latest one. Example: P1 checked in at 10:00 and P2 at 11:00, so
            // signing off P1 is refused as superseded. Last here means last in the order
            // DBAPIRead.projectLog returns entries.
            if (trans.@event == GxPProjectEvent.Signoff)
            {
                var op = ops.FirstOrDefault(x => x.payloadID == payloadID && (x.operation == GxPProjectEvent.Checkin || x.operation == GxPProjectEvent.Create));
                var latestCheckin = ops.LastOrDefault(x => x.operation == GxPProjectEvent.Checkin || x.operation == GxPProjectEvent.Create);

                if (op == null)
                    throw new NotSupportedException("Invalid signoff: no matching checkin found");
                else if (op.timestamp < latestCheckin.timestamp)
                    throw new NotSupportedException("Cannot sign off superseded checkins");
                else if (op.user == user.name)
                    testPermission(user, GxPPermissions.SelfApprove);
            }

            // Only the user who made the latest Checkout may check in or cancel that checkout.
            if (trans.@event == GxPProjectEvent.CancelCheckout || trans.@event == GxPProjectEvent.Checkin)
            {
                var lastCheckout = ops.LastOrDefault(e => e.operation == GxPProjectEvent.Checkout);
                var projectOwner = lastCheckout.user; // not db user object, just name

                testOwnership(projectOwner, user.name);
            }

            // Only the user who made the latest RequestSignoff may cancel it.
            if (trans.@event == GxPProjectEvent.CancelSignoffRequest)
            {
                var lastSignoffReq = ops.LastOrDefault(e => e.operation == GxPProjectEvent.RequestSignoff);

                testOwnership(lastSignoffReq.user, user.name);
            }

            // sign-off decline and accept have no event of their own in GxPProjectTransition (Unknown is never a transition's event)
            if (trans.@event == GxPProjectEvent.Unknown)
            {
                var lastSignoffReq = ops.LastOrDefault(e => e.operation == GxPProjectEvent.RequestSignoff);

                testOwnership(lastSignoffReq.user, user.name);
            }

            // Only the user who made the latest read-only checkout may cancel it.
            if (trans.@event == GxPProjectEvent.CancelCheckoutReadonly)
            {
                var lastReadonlyCheckout = ops.LastOrDefault(e => e.operation == GxPProjectEvent.CheckoutReadonly);

                testOwnership(lastReadonlyCheckout.user, user.name);
            }

            // Every distinct payload in the project's log is checked, not just the one named in
            // the request. One modified payload blocks any transition on the project.
            foreach (var p in ops.Select(x => x.payloadID).Distinct())
                throwOnBadPayloadHash(p);

            // Nothing is written until all checks have passed. The operation and the new state are
            // then stored in one transaction call.
            CFRDB.transaction(db.connection, q =>
                DBAPIWrite.transition(
                    q, projectID, payloadID, user.name,
                    DateTime.Now, notes, machine,
                    localPath, osuser, trans.@event, trans.after
                )
            );

            // Replies with the name of the state after the transition.
            await ctx.Response.writeXML(new XElement("result", trans.after.ToString()));
        }

        private async Task res_recordIntegration(HttpListenerContext ctx, XElement xml)
        {
            var name = xml.Element("name").Value;
            var exe = xml.Element("exe").Value;
            var args = xml.Element("args").Value;
            var user = xml.Element("user").Value;
            var projectid = xml.Element("projectid").Value;
            var payloadid = xml.Element("payloadid").Value;
            var osuser = xml.Element("osuser").Value;
            var machine = xml.Element("machine").Value;
            var localpath = xml.Element("localpath").Value;

            // Stores a PerformIntegration operation whose content is the command line, with exe
            // and args joined by one space, for example "tool.exe -v". No separate log event is
            // recorded.
            CFRDB.transaction(db.connection, (q) =>
                DBAPIWrite.addOperation(q, new GxPOperation(GxPProjectEvent.PerformIntegration, user, DateTime.Now, payloadid, projectid, name, machine,
                    osuser, localpath, exe + " " + args)));

            await HttpXml.writeXML(ctx.Response, new XElement("result", "ok"));
        }

        private async Task res_accessLog(HttpListenerContext ctx, XElement xml)
        {
            var period = xml.Element("period").Value;
            // The range ends ten minutes after now. "6" looks back 183 days and "12" looks back
            // 365 days; any other period, including a missing one, looks back 30 days.
            DateTime toInclusive = DateTime.Now.AddMinutes(10);
            DateTime fromInclusive = DateTime.Now.Subtract(
                period == "6" ? TimeSpan.FromDays(183) :
                period == "12" ? TimeSpan.FromDays(365) :
                TimeSpan.FromDays(30)
            );

            var events = DBAPIRead.accessEvents(db.connection, fromInclusive, toInclusive);
            var csv = AccessLogEventCSV(events);

            // ContentLength64 is set from the UTF-8 byte count, which is larger than the string
            // length whenever the text has non-ASCII characters.
            var data = Encoding.UTF8.GetBytes(csv);
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.ContentType = "text/csv";
            await ctx.Response.OutputStream.WriteAsync(data);
        }

        public static string AccessLogEventCSV(
            IEnumerable<GxPLogEvent> log)
        {
            // Every field is quoted, with inner quotes doubled: a"b becomes "a""b". A null field
            // becomes "" because the null result of ?. concatenates as empty. Each line ends with
            // a bare \n.
            string csvLine(string[] cols) =>
                string.Join(",", cols.Select(s => "\"" + s?.Replace("\"", "\"\"") + "\"")) + "\n";
            var dat = new StringBuilder();
            dat.Append(csvLine(new[] { "SYSTEM USER", "USER", "MACHINE", "TIMESTAMP", "ACTION", "CONTENT" }));

            // The header row is written first, then one row per event in the order given.
            // Timestamps use the "g" format, short date and short time in the current culture.
            foreach (var item in log)
                dat.Append(
                    csvLine(new[]
                    {
                        item.winuser, item.vcuser,
                        item.machine, item.timestamp.ToString("g"),
                        item.logaction, item.logcontent
                    })
                );

            return dat.ToString();
        }

    }
}
