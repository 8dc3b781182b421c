/*
 * Exposes the version-control server's operations as async methods that build an XML request, send
 * it through Client and turn the reply into CFR objects with CFRXML converters. Every request
 * carries the machine name, Windows user, domain and local-time ticks from standardArgs, followed
 * by its own child elements. Data files travel separately: pushNewPayload posts them as multipart
 * content and returns a payload whose id is then sent in createProject and transition requests.
 * Replies whose root is named ERROR surface as ClientAPIXMLException from HttpXml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net.Http;
using static CALTADEX.GxP.VersionControl.CFRXML;


namespace CALTADEX.GxP.VersionControl.Comms
{
    /// <summary>
    /// Wraps the ERROR element returned by the server; Message is that element's text value.
    /// </summary>
    public class ClientAPIXMLException : Exception
    {
        public ClientAPIXMLException(XElement error) { this.error = error; }

        public XElement error { get; private set; }
        public override string Message { get { return error.Value; } }
    }

    public class ClientAPI
    {
        public ClientAPI(Client client) { c = client; }

        Client c { get; set; }

        public String baseURI { get { return c.baseURI; } }

        /// <summary>
        /// Parses the body as XML first, so an ERROR root throws before f runs and an empty body
        /// reaches f as null.
        /// </summary>
        Task<T> XMLRequest<T>(XElement reqContent, Func<XElement, T> f)
        {
            return c.request(reqContent, res => HttpXml.bodyXML<T>(res, f));
        }
        /// <summary>
        /// Hands the raw response to f, for replies that may not be XML, such as the zip download.
        /// </summary>
        Task<T> XMLRequest<T>(XElement reqContent, Func<HttpResponseMessage, Task<T>> f)
        {
            return c.request<T>(reqContent, f);
        }

        static XElement[] standardArgs
        {
            // Rebuilt on every access, so usertime holds the local clock ticks at the moment each
            // request is built.
            get { return new XElement[] 
            {
                new XElement("machine", Environment.MachineName),
                new XElement("winuser", Environment.UserName),
                new XElement("windomain", Environment.UserDomainName),
                new XElement("usertime", DateTime.Now.Ticks)
            };
            }
        }

        /// <summary>
        /// Builds the type attribute, then the standard elements, then one child per pair in the
        /// given order. Calls that pass only KeyValuePair arguments bind here; calls that pass
        /// XElements bind to the Object[] overload.
        /// </summary>
        static XElement buildRequest(String req, params KeyValuePair<String, String>[] args)
        {
            return new XElement("request", new XAttribute("type", req),
                standardArgs,
                args.Select(a => new XElement(a.Key, a.Value)));
        }

        static XElement buildRequest(String req)
        {
            return new XElement("request", new XAttribute("type", req), standardArgs);
        }

        static XElement buildRequest(String req, params Object[] content)
        {
            return new XElement("request", new XAttribute("type", req), standardArgs, content);
        }


        private bool verifyResultXML(XElement a)
        {
            return true;
        }


        public Task<IEnumerable<CFRUser>> users()
        {
            // Each child of the reply's root becomes one CFRUser.
            return XMLRequest(buildRequest("users"), xml => xml.Elements().Select(CFRXML.user));
        }

        public async Task<CFRPasswordValidationResult> validatePassword(CFRUser user, string password)
        {
            // Only Windows users are checked on the client, and a non-zero token counts as
            // success; every other user type gets validated = true with an empty reason.
            if (user.userType == CFRUserType.WINDOWS_USER)
            {
                var validation = await AD.validateWindowsPassword(user.name, password, user.domain);
                if (validation.token != IntPtr.Zero)
                    return new CFRPasswordValidationResult
                    {
                        reason = "",
                        validated = true
                    };
                else
                    return new CFRPasswordValidationResult
                    {
                        reason = "Invalid Password",
                        validated = false
                    };

            }
            else
                return new CFRPasswordValidationResult
                {
                    reason = "",
                    validated = true
                };
        }

        public async Task<IEnumerable<CFRPasswordValidationResult>> validateEmergencyAccess(string targetUser,
            CFRUser user, string password, CFRUser user2, string password2)
        {
            // Checks both signers concurrently and keeps their order; e.g. if user passes and
            // user2 fails, the result is [validated, not validated with "Invalid Password"] and
            // the server is never contacted.
            var passwordValidationResults = await Task.WhenAll(new[] { (user, password), (user2, password2) }.Select(x => validatePassword(x.user, x.password)).ToArray());

            // Prefer early client-side error, if found

            if (passwordValidationResults.Any(x => !x.validated))
                return passwordValidationResults;

            // But otherwise do the server-side asynchronous job

            return await XMLRequest(buildRequest("validateEmercencyAccess",
                new KeyValuePair<String, String>("user", targetUser),
                new KeyValuePair<String, String>("user1", user.name),
                new KeyValuePair<String, String>("password1", password),
                new KeyValuePair<String, String>("user2", user2.name),
                new KeyValuePair<String, String>("password2", password2)),
                xml => (xml.Elements().Select(CFRXML.passwordValidationResult)));
        }

        public Task<bool> setPassword(String user, String oldPassword, String newPassword)
        {
            return XMLRequest(buildRequest("setPassword", new KeyValuePair<String, String>("user", user),
                new KeyValuePair<String, String>("oldPassword", oldPassword),
                new KeyValuePair<String, String>("newPassword", newPassword)), verifyResultXML);
        }

        public Task<CFRProject> project(String projectID)
        {
            return XMLRequest(buildRequest("project", new KeyValuePair<string, string>("projectID", projectID)), CFRXML.project);
        }

        public Task<CFRPayload> payload(String payloadID)
        {
            return XMLRequest(buildRequest("payload", new KeyValuePair<string, string>("payloadID", payloadID)), CFRXML.payload);
        }

        public Task<Boolean> projectExists(String projectName)
        {
            // Boolean.Parse accepts "true" or "false" in any case; any other root text throws
            // FormatException.
            return XMLRequest(buildRequest("projectExists", new KeyValuePair<string, string>("projectName", projectName)),
                xml => Boolean.Parse(xml.Value));
        }

        public Task<IEnumerable<CFRProjectLog>> projectLog(CFRProjectQuery q)
        {
            return XMLRequest(buildRequest("projectLog", CFRXML.projectQuery(q)), xml => xml.Elements().Select(CFRXML.projectLog));
        }


        public Task<CFRProjectLog> operations(String projectID)
        {
            // Returns the first log element of the reply, or null when there is none.
            return XMLRequest(buildRequest("projectLog",
                CFRXML.projectQuery(new CFRProjectQuery
                {
                    // Hack to allow query on logitems only
                    modifiedAfter = DateTime.MinValue,
                    modifiedBefore = DateTime.MaxValue,
                    modificationPeriod = TimeSpan.MaxValue,
                    projectId = projectID
                })),
                xml => xml.Elements().Select(CFRXML.projectLog).FirstOrDefault());
        }

        // Obtaining the data files, this just downloads the zip file

        public Task<Byte[]> payloadContent(String payloadID)
        {
            return XMLRequest(buildRequest("payloadContent", new KeyValuePair<String, String>("payloadid", payloadID)),
                async res =>
                {
                    // Turns out error messages come back with status OK (200), so have to check for actual zip file
                    // by looking at mime type
                    if (res.Content.Headers.ContentType.MediaType == "application/xml")
                    {
                        // On an XML reply, an ERROR root throws ClientAPIXMLException here; any
                        // other XML falls through to the ApplicationException below.
                        var xml = await HttpXml.bodyXML(res);
                        HttpXml.checkForError(xml);
                        throw new ApplicationException("Unknwon error: " + xml.ToString());
                    }
                    else
                        return await res.Content.ReadAsByteArrayAsync();
                });
        }

        // Changing project status without adding data


        private static CFRProject projectWithState(CFRProject p, String s)
        {
            // Copies the identity fields and replaces the state with the server's text parsed as a
            // CFRProjectState name; a name that matches no member throws ArgumentException.
            return new CFRProject()
            {
                createdTimestamp = p.createdTimestamp,
                id = p.id,
                name = p.name,
                notes = p.notes,
                state = (CFRProjectState)Enum.Parse(typeof(CFRProjectState), s)
            };
        }

        public Task transition(String user, String projectID, String referencedPayloadID, String notes, DirectoryInfo localpath, CFRProjectEvent ev)
        {
            // A null localpath adds no element, because LINQ to XML ignores null content.
            return XMLRequest(buildRequest("transition",
                new XElement("event", ev.ToString()),
                new XElement("user", user),
                new XElement("notes", notes ?? ""),
                new XElement("projectid", projectID),
                new XElement("payloadid", referencedPayloadID),
                new XElement("machine", Environment.MachineName),
                new XElement("osuser", Environment.UserName),
                localpath == null ? null : new XElement("localpath", localpath.FullName)
                ),
                verifyResultXML);
        }

        public Task transition(String user, String alt1, string alt1pass, string alt2, string alt2pass, CFRProject project,
    String referencedPayloadID, String notes, CFRProjectEvent ev)
        {
            return XMLRequest(buildRequest("transition",
                new XElement("event", ev.ToString()),
                new XElement("user", user),
                new XElement("emergencyStandinUser1", alt1),
                new XElement("emergencyStandinUser2", alt2),
                new XElement("emergencyStandinPwd1", alt1pass),
                new XElement("emergencyStandinPwd2", alt2pass),
                new XElement("notes", notes ?? ""),
                new XElement("projectid", project.id),
                new XElement("payloadid", referencedPayloadID),
                new XElement("osuser", Environment.UserName),
                new XElement("machine", Environment.MachineName)
                ),
                xml => projectWithState(project, xml.Value));
        }

        public Task passwordedTransition(String user, String password, String projectID, String referencedPayloadID, String notes, CFRProjectEvent ev)
        {
            // Same request type as the other overloads, with the signer's own password added.
            return XMLRequest(buildRequest("transition",
                new XElement("event", ev.ToString()),
                new XElement("user", user),
                new XElement("password", password),
                new XElement("notes", notes ?? ""),
                new XElement("projectid", projectID),
                new XElement("osuser", Environment.UserName),
                new XElement("machine", Environment.MachineName),
                new XElement("payloadid", referencedPayloadID)
                ),
                verifyResultXML);
        }

        // Changing the project data files

        public async Task<CFRPayload> pushNewPayload(string user, string folder)
        {
            // Renaming to the folder name plus a tick count, e.g. "data" to "data" followed by the
            // digits, makes a locked folder fail up front instead of partway through the upload.
            var movedFolder = folder + DateTime.Now.Ticks.ToString();

            try
            {
                Directory.Move(folder, movedFolder);
            }
            catch (Exception e)
            {
                // Any failure of the move is reported as the folder being in use, with the system
                // message appended.
                throw new ApplicationException("Working folder in use, please close all applications before checkin.\r\n\r\n" + e.Message);
            }

            var filePaths = new Dictionary<string, string>();
            CFRPayload movedPayload;
            try
            {
                // Reads top-level files only, keyed by file name; names are unique within one
                // directory, so Add does not collide.
                foreach (var f in Directory.EnumerateFiles(movedFolder))
                    filePaths.Add(Path.GetFileName(f), f);

                // The callback reads each file from the renamed folder as the multipart body is
                // built.
                movedPayload = await pushNewPayload(user, filePaths.Keys, f => File.ReadAllBytes(filePaths[f]));
            }
            finally
            {
                // Runs even if the upload throws, restoring the original name; if this move also
                // fails, its exception replaces the upload's.
                Directory.Move(movedFolder, folder);
            }

            return movedPayload;
        }


        public Task<CFRPayload> pushNewPayload(string user, IEnumerable<String> files, Func<String, Byte[]> contents)
        {
            // Sends the user in the query string and the files as the body, then parses the reply
            // as a CFRPayload.
            return c.post(c.uri("pushNewPayload", new KeyValuePair<String, String>("user", user)), multipart(files, contents), res => HttpXml.bodyXML(res, CFRXML.payload));
        }

        static HttpContent multipart(IEnumerable<String> files, Func<String, Byte[]> contents)
        {
            var form = new MultipartContent();

            // Each file is one part whose bytes are read eagerly through contents, with its
            // escaped name in a "filename" header.
            foreach (var f in files)
            {
                var content = new ByteArrayContent(contents(f));
                content.Headers.Add("filename", Uri.EscapeDataString(f));
                form.Add(content);
            }

            return form;
        }

        // Create project from data

        public async Task<CFRProject> addProject(CFRUser user, String name, String notes, IEnumerable<String> files, Func<String, Byte[]> contents)
        {
            // The upload must finish first, because createProject refers to the payload by its id.
            var payload = await pushNewPayload(user.name, files, contents);

            return await XMLRequest(
                buildRequest("createProject", new XElement("payload", payload.id), new XElement("user", user.name), new XElement("name", name), new XElement("osuser", Environment.UserName), new XElement("notes", notes)), CFRXML.project);
        }

        public async Task<CFRProject> addEmptyProject(CFRUser user, String name, String notes)
        {
            // Uploads a single placeholder file, so even an empty project gets a payload id to
            // send with createEmptyProject.
            var payload = await pushNewPayload(user.name, new[] { "empty.placeholder" }, _ => Encoding.UTF8.GetBytes("Placeholder for empty project"));

            return await XMLRequest(
                buildRequest("createEmptyProject", new XElement("user", user.name), new XElement("name", name), new XElement("payload", payload.id), new XElement("osuser", Environment.UserName), new XElement("notes", notes)), CFRXML.project);
        }
    }
}
