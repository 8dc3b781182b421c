/*
 * Wraps the client's HTTP calls into typed operations on users, passwords, projects, payloads and
 * integration launches. Most methods build an XML request element whose type attribute names the
 * operation, add the machine name, Windows user, domain and local clock ticks, and hand it with a
 * response parser to the Client's request method. Uploads go instead through the Client's post
 * method as multipart content. Password checks combine the server's answer with a Windows check
 * through AD. Creating a project first uploads a payload, then names that payload's id in the
 * create request, so the two calls run in that order.
 */
using System.IO;
using System.Net.Http;
using System.Xml.Linq;
using Ps = System.Collections.Generic.KeyValuePair<string, string>;
using static System.Environment;
using static System.DateTime;
using static System.Linq.Enumerable;
using CALTADEX.GxP.Lib;
using System.Threading.Tasks;
using System.Text;
using static CALTADEX.GxP.Lib.CFRXML;
using static CALTADEX.GxP.IntegrationExecutable;
using static System.IO.Path;

#nullable enable

namespace CALTADEX.GxP.Client.Comms
{
    /// <summary>
    /// Every request goes through the Client passed in here; the class keeps no other state.
    /// </summary>
    public class ClientAPI(Client client)
    {
        Client c { get; set; } = client;

        public string baseURI => c.baseURI;

        /// <summary>
        /// Parses the response body as XML and maps it with f; the other overload hands over the
        /// raw response instead, for replies that are not XML, such as payload bytes.
        /// </summary>
        Task<T> XMLRequest<T>(XElement reqContent, Func<XElement, T> f) =>
            c.request(reqContent, res => res.bodyXML(f));

        Task<T> XMLRequest<T>(XElement reqContent, Func<HttpResponseMessage, Task<T>> f) => c.request(reqContent, f);


        /// <summary>
        /// A property, not a field, so it is rebuilt on each access and usertime carries the ticks
        /// of the moment each request is built, not of class load.
        /// </summary>
        static XElement[] standardArgs => [
            new("machine", MachineName), new("winuser", UserName),
            new("windomain", UserDomainName), new("usertime", Now.Ticks)];

        /// <summary>
        /// Each pair becomes a child element named by its key, after the standard arguments; e.g.
        /// buildRequest("project", new Ps("projectID", "42")) yields a request of type project with
        /// machine, winuser, windomain, usertime and projectID 42.
        /// </summary>
        static XElement buildRequest(string req, params Ps[] args) =>
            new("request", [new XAttribute("type", req),
                            standardArgs,
                            from a in args select new XElement(a.Key, a.Value)]);


        static XElement buildRequest(string req) => new("request", [new XAttribute("type", req), standardArgs]);

        /// <summary>
        /// Takes prebuilt elements instead of pairs and drops nulls, so a caller can leave out an
        /// optional element by passing null.
        /// </summary>
        static XElement buildRequest(string req, params object?[] content) =>
            new("request", [new XAttribute("type", req),
                            standardArgs,
                            from a in content where a != null select a]);


        /// <summary>
        /// Returns true whenever checkForError returns without throwing, so a failure can only
        /// reach the caller as an exception from checkForError.
        /// </summary>
        bool verifyResultXML(XElement a)
        {
            a.checkForError();
            return true;
        }


        /// <summary>
        /// Select is deferred, so each child element is turned into a GxPUser only when the result
        /// is enumerated.
        /// </summary>
        public Task<IEnumerable<GxPUser>> users() => XMLRequest(buildRequest("users"), xml => xml.Elements().Select(user));

        /// <summary>
        /// The server decides first: a built-in account, or any reply the server did not validate,
        /// is returned unchanged. Only a server-accepted non-built-in user is then checked against
        /// Windows through AD, and that outcome decides the result.
        /// </summary>
        public async Task<CFRPasswordValidationResult> validatePassword(GxPUser user, string password)
        {
            var serverResult = await XMLRequest(buildRequest("validatePassword",
                    new Ps("user", user.name), new("password", password)), passwordValidationResult);

            if (GxPUser.isBuiltin(serverResult.userType) || !serverResult.validated)
                return serverResult;

            var attempted = await AD.validateWindowsUser(user, password);
            if (attempted.validated)
                return new CFRPasswordValidationResult
                {
                    validated = true,
                    reason = "OK"
                };
            // The failure log is not awaited, so the caller gets the rejection without waiting for
            // it, and an error from that call is not observed here.
            _ = XMLRequest(buildRequest("logWindowsAuthFailure",
                               new Ps("user", user.name), new("error", attempted.reason)),
                           _ => "ok");
            return new()
            {
                validated = false,
                reason = attempted.reason
            };
        }

        public async Task<IEnumerable<CFRPasswordValidationResult>> validateEmergencyAccess(
            string targetUser, GxPUser user, string password, GxPUser user2, string password2)
        {
            // Task.WhenAll keeps input order, so the first result belongs to user and the second
            // to user2.
            var validatedOSUsers = await Task.WhenAll(
                new[] { new { user, password }, new { user = user2, password = password2 } }
                .Select(async x =>
                {
                    if (GxPUser.isWindows(x.user.userType))
                        return (await AD.validateWindowsUser(x.user, x.password)).validated
                            ? new CFRPasswordValidationResult
                            {
                                reason = "",
                                validated = true,
                            }
                            : new CFRPasswordValidationResult
                            {
                                reason = "Invalid Credentials",
                                validated = false,
                            };
                    return new CFRPasswordValidationResult
                    {
                        reason = "",
                        validated = true,
                    };
                })
                .ToArray());
            if (validatedOSUsers.Any(x => !x.validated))
                return validatedOSUsers;
            return await XMLRequest(buildRequest("validateEmercencyAccess",
                new Ps("user", targetUser),
                new Ps("user1", user.name), new Ps("password1", password),
                new Ps("user2", user2.name), new Ps("password2", password2)),
                xml => xml.Elements().Select(passwordValidationResult));
        }

        /// <summary>
        /// Resolves only to true; a rejected change arrives as whatever exception verifyResultXML
        /// lets through.
        /// </summary>
        public Task<bool> setPassword(string user, string oldPassword, string newPassword)
            => XMLRequest(buildRequest("setPassword", new Ps("user", user),
                            new Ps("oldPassword", oldPassword), new Ps("newPassword", newPassword)), verifyResultXML);



        public Task<GxPProject> project(string projectID) =>
            XMLRequest(buildRequest("project", new Ps("projectID", projectID)), CFRXML.project);

        public Task<GxPPayload> payload(string payloadID) =>
            XMLRequest(buildRequest("payload", new Ps("payloadID", payloadID)), CFRXML.payload);

        /// <summary>
        /// The reply text must read true or false, in any letter case; bool.Parse throws on
        /// anything else.
        /// </summary>
        public Task<bool> projectExists(string projectName) =>
            XMLRequest(buildRequest("projectExists", new Ps("projectName", projectName)),
                       xml => bool.Parse(xml.Value));

        public Task<IEnumerable<GxPProjectLog>> projectLog(GxPProjectQuery q) =>
            XMLRequest(buildRequest("projectLog", projectQuery(q)),
                       xml => xml.Elements().Select(CFRXML.projectLog));

        /// <summary>
        /// Queries the log with the widest bounds, MinValue to MaxValue and an unlimited period, so
        /// only the project id narrows it; the first entry is kept, or null when the reply has
        /// none.
        /// </summary>
        public Task<GxPProjectLog?> operations(string projectID) =>
            XMLRequest(
            buildRequest("projectLog", projectQuery(new GxPProjectQuery()
            {
                modifiedAfter = MinValue,
                modifiedBefore = MaxValue,
                modificationPeriod = TimeSpan.MaxValue,
                projectId = projectID,
            })),
            xml => xml.Elements().Select(CFRXML.projectLog).FirstOrDefault());



        /// <summary>
        /// An XML reply means an error body instead of file bytes: checkForError gets the first
        /// chance to raise it, and if it does not, the whole XML is thrown in an
        /// ApplicationException. Any other media type is read as the raw content.
        /// </summary>
        public Task<byte[]> payloadContent(string payloadID) =>
            XMLRequest(buildRequest("payloadContent", new Ps("payloadid", payloadID)), async res =>
            {
                if (res.Content.Headers.ContentType!.MediaType == "application/xml")
                {
                    var xml = await res.bodyXML();
                    xml.checkForError();
                    throw new ApplicationException("Unknwon error: " + xml.ToString());
                }
                return await res.Content.ReadAsByteArrayAsync();
            });

        public Task transition(string user, string projectID, string? referencedPayloadID, string? notes,
                               string localpath, GxPProjectEvent ev)
        => transition(user, null, null, projectID, referencedPayloadID, notes, localpath, ev);



        public Task transition(string user, string? alt1, string? alt2, string projectID, string? referencedPayloadID,
                               string? notes, string localpath, GxPProjectEvent ev)
            => XMLRequest(buildRequest("transition", new XElement("event", ev.ToString()),
                                                     new XElement("user", user),
                                                     alt1 == null ? null : new XElement("emergencyStandinUser1", alt1),
                                                     alt1 == null ? null : new XElement("emergencyStandinUser2", alt2),
                                                     new XElement("notes", notes ?? ""),
                                                     new XElement("projectid", projectID),
                                                     new XElement("payloadid", referencedPayloadID),
                                                     new XElement("osuser", UserName),
                                                     localpath == null ? null : new XElement("localpath", localpath),
                                                     new XElement("machine", MachineName)),
                                                     verifyResultXML);


        /// <summary>
        /// Unlike the other requests this one carries no standard arguments, and its reply is
        /// returned as raw text, not parsed XML.
        /// </summary>
        internal Task<string> accessLog(string period) =>
            c.request(new XElement("request", new XAttribute("type", "accessLog"),
                new XElement("period", period)), resp => resp.Content.ReadAsStringAsync());


        /// <summary>
        /// Renames the folder first by appending the tick count, e.g. work becomes work followed by
        /// the digits of Now.Ticks. If the rename throws, nothing is uploaded and the user is asked
        /// to close open applications.
        /// </summary>
        public async Task<GxPPayload> pushNewPayload(string user, string folder)
        {
            var movedFolder = folder + Now.Ticks;
            try { Directory.Move(folder, movedFolder); }
            catch (Exception ex) { throw new ApplicationException("Working folder in use, please close all applications before checkin.\r\n\r\n" + ex.Message); }
            Dictionary<string, string> filePaths = [];
            try
            {
                // EnumerateFiles lists only the top level, so subfolders are not uploaded and bare
                // file names are unique keys.
                foreach (var f in Directory.EnumerateFiles(movedFolder))
                    filePaths.Add(GetFileName(f), f);
                return await pushNewPayload(user, filePaths.Keys, f => File.ReadAllBytes(filePaths[f]));
            }
            // The folder is renamed back whether or not the upload succeeds.
            finally { Directory.Move(movedFolder, folder); }
        }

        /// <summary>
        /// The user goes in the URI and the files in one multipart body; the reply is parsed as the
        /// new payload.
        /// </summary>
        public Task<GxPPayload> pushNewPayload(string user, IEnumerable<string> files, Func<string, byte[]> contents) =>
            c.post(c.uri("pushNewPayload", new Ps("user", user)),
                   multipart(files, contents),
                   res => res.bodyXML(CFRXML.payload));


        /// <summary>
        /// Each part carries its name in a filename header, percent-encoded by
        /// Uri.EscapeDataString, e.g. my file.txt becomes my%20file.txt. contents is called once
        /// per file, in enumeration order.
        /// </summary>
        static HttpContent multipart(IEnumerable<string> files, Func<string, Byte[]> contents)
        {
            var r = new MultipartContent();
            foreach (var f in files)
            {
                var content = new ByteArrayContent(contents(f));
                content.Headers.Add("filename", Uri.EscapeDataString(f));
                r.Add(content);
            }
            return r;
        }

        /// <summary>
        /// The upload is awaited before the create request is built, because its payload id is part
        /// of that request; the file names also go into extendednotes, joined by comma and space.
        /// </summary>
        public async Task<GxPProject> addProject(GxPUser user, string name, string? notes, IEnumerable<string> files,
                                                 Func<string, Byte[]> contents) =>
            await XMLRequest(buildRequest("createProject", new XElement("payload", (await pushNewPayload(user.name, files, contents)).id),
                                                  new XElement("user", user.name),
                                                  new XElement("name", name),
                                                  new XElement("osuser", UserName),
                                                  new XElement("machine", MachineName),
                                                  new XElement("notes", notes),
                                                  new XElement("extendednotes", string.Join(", ", files))),
                       CFRXML.project);

        /// <summary>
        /// Even an empty project gets a payload: one placeholder file with fixed text is uploaded
        /// first and its id is sent.
        /// </summary>
        public async Task<GxPProject> addEmptyProject(GxPUser user, string name, string? notes) =>
            await XMLRequest(buildRequest("createEmptyProject",
                                                  new XElement("user", user.name),
                                                  new XElement("name", name),
                                                  new XElement("payload", (await pushNewPayload(user.name, ["empty.placeholder"], _ => Encoding.UTF8.GetBytes("Placeholder for empty project"))).id),
                                                  new XElement("osuser", UserName),
                                                  new XElement("machine", MachineName),
                                                  new XElement("notes", notes)),
                         CFRXML.project);


        public Task recordIntegration(IntegrationLaunchInfo launch, GxPUser user, string projectID, string payloadID, bool isreadonly, 
                                      string localpath) {
            // The recorded name joins collection, app and function with dots and adds this suffix,
            // e.g. Lab.Viewer.Open ReadOnly for a read-only launch.
            var readOnlySuffix = isreadonly ? " ReadOnly" : "";
            return XMLRequest(
                buildRequest("recordIntegration",
                    new XElement("name", $"{launch.integration.Collection}.{launch.integration.App}.{launch.integration.Function}{readOnlySuffix}"),
                    new XElement("exe", ExecutablePath(launch.integration)),
                    new XElement("args", launch.cmdline),
                    new XElement("user", user.name),
                    new XElement("payloadid", payloadID),
                    new XElement("projectid", projectID),
                    new XElement("osuser", UserName),
                    new XElement("machine", MachineName),
                    new XElement("localpath", localpath)),
                verifyResultXML);
        }
    }
}
