/*
 * Defines the query, access-log, permission and project-state types of the GxP library, along with
 * a fixed table of allowed state transitions, simple password character checks, and CFRXML, which
 * converts these records to and from XML elements. State changes go through
 * GxPProjectTransition.applyEvent, which looks up the current state and event in the static table
 * and either returns the target state or throws. CFRXML pairs a writer that returns an XElement
 * with a reader of the same name for each type. Timestamps are written as DateTime ticks and free
 * text goes into CDATA. Most readers require every attribute that the matching writer emits.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml.Linq;
namespace CALTADEX.GxP.Lib
{
    /// <summary>
    /// Filter for selecting projects: a new instance starts with the widest date bounds, the
    /// largest period and empty state lists, and text fields stay null until set.
    /// </summary>
    public class GxPProjectQuery
    {
        /// <summary>
        /// magic value replaced with the logged-on user, allowing simple query from GUI or command line
        /// </summary>
        public static readonly string signedInUser = "[me]";

        public GxPProjectQuery ()
        {
            // DateTime.MinValue and MaxValue leave the modification window open at both ends;
            // ticks round-trip exactly through CFRXML, so these defaults survive serialisation.
            modifiedAfter = System.DateTime.MinValue;
            modifiedBefore = System.DateTime.MaxValue;
            modificationPeriod = TimeSpan.MaxValue;

            // Empty arrays rather than null, so CFRXML.projectQuery can join them with string.Join
            // without a null check.
            projectStates = Array.Empty<GxPProjectState>();
            excludeProjectStates = Array.Empty<GxPProjectState>();
        }

        public DateTime modifiedAfter { get; set; }

        public DateTime modifiedBefore { get; set; }

        public TimeSpan modificationPeriod { get; set; }

        public GxPProjectState[] projectStates { get; set; }

        /// <summary>
        /// Write-only convenience setter: assigning one state replaces the whole projectStates list
        /// with a one-element array, discarding any states set before.
        /// </summary>
        public GxPProjectState projectState
        {
            set { projectStates = new GxPProjectState[] { value }; }
        }

        public GxPProjectState[] excludeProjectStates { get; set; }

        /// <summary>
        /// May hold signedInUser, which expand swaps for a real user name; until expand runs, the
        /// literal "[me]" is what gets serialised.
        /// </summary>
        public string operationUser { get; set; }

        public string projectName { get; set; }

        public string projectId { get; set; }

        public string machine { get; set; }

        /// <summary>
        /// expand shorthand values
        /// </summary>
        /// <param name="userName">
        /// signed in user name string to use when expanding shorthand values
        /// </param>
        /// <returns>
        /// returns a new instance of this query with shorthand values expanded
        /// </returns>
        public GxPProjectQuery expand(string userName)
        {
            // The projectStates and excludeProjectStates arrays are shared with the source, not
            // copied.
            var expanded = new GxPProjectQuery()
            {
                modifiedAfter = this.modifiedAfter,
                modifiedBefore = this.modifiedBefore,
                modificationPeriod = this.modificationPeriod,
                projectStates = this.projectStates,
                excludeProjectStates = this.excludeProjectStates,
                operationUser = this.operationUser == signedInUser ? userName : this.operationUser,
                projectId = this.projectId,
                projectName = this.projectName,
                machine = this.machine,
            };
            // Only operationUser can differ from the source, and only when it equals signedInUser
            // exactly; a second expand on the result changes nothing because the placeholder is
            // already gone.
            return expanded;
        }
    }

    /// <summary>
    /// One access-log record; CFRXML.logEvent writes it as an accessEvent element with the content
    /// in CDATA and the timestamp as ticks.
    /// </summary>
    public class GxPLogEvent
    {
        public string logaction { get; set; }

        public string logcontent { get; set; }

        public string machine { get; set; }

        public string winuser { get; set; }

        public string vcuser { get; set; }

        public DateTime timestamp { get; set; }
    }

    /// <summary>
    /// The states a GxPProject can take on
    /// </summary>
    public enum GxPProjectState
    {
        /// <summary>
        /// Zero is the enum default and the state CFRXML falls back to when a project or transition
        /// element has no state attribute; no table row starts from it, so applyEvent throws for
        /// it.
        /// </summary>
        Unassigned = 0,
        AwaitingQC = 1,
        AwaitingSignoff = 2,
        SignoffCheckedOutReadonly = 3,
        QCCheckedOut = 4,
        QCCheckedOutReadonly = 5,
        Active = 6,
        CheckedOut = 7,
        CheckedOutReadonly = 8,
        Complete = 9,
        CompleteCheckedOut = 10,
        Empty = 11,
        EmptyCheckedOut = 12
    }

    /// <summary>
    /// One edge of the project state machine: a project in state before that receives the event
    /// moves to state after.
    /// </summary>
    public struct GxPProjectTransition
    {
        public GxPProjectState before { get; set; }
        public GxPProjectState after { get; set; }
        public GxPProjectEvent @event { get; set; }

        public static GxPProjectTransition make(GxPProjectState before, GxPProjectState after, GxPProjectEvent ev) =>
            new GxPProjectTransition() { before = before, after = after, @event = ev };

        /// <summary>
        /// statefully maintained transition list for GxPProjectState
        /// </summary>
        public static readonly GxPProjectTransition[] projectStateTransitions = new GxPProjectTransition[] {
            // Note these are "functinonal" transitions over the user List<Event x State> and the GxP project state space.
            //   more complex user interface procedures may allow for combinations that otherwise violate this list.

            make(GxPProjectState.Empty,                 GxPProjectState.EmptyCheckedOut,           GxPProjectEvent.Checkout),
            make(GxPProjectState.EmptyCheckedOut,       GxPProjectState.Empty,                     GxPProjectEvent.CancelCheckout),
            make(GxPProjectState.EmptyCheckedOut,       GxPProjectState.AwaitingQC,                GxPProjectEvent.Checkin),
            make(GxPProjectState.EmptyCheckedOut,       GxPProjectState.Active,                    GxPProjectEvent.Checkin),
            make(GxPProjectState.AwaitingQC,            GxPProjectState.QCCheckedOut,              GxPProjectEvent.Checkout),
            make(GxPProjectState.AwaitingQC,            GxPProjectState.QCCheckedOutReadonly,      GxPProjectEvent.CheckoutReadonly),
            make(GxPProjectState.QCCheckedOut,          GxPProjectState.AwaitingQC,                GxPProjectEvent.Checkin),
            make(GxPProjectState.QCCheckedOut,          GxPProjectState.AwaitingQC,                GxPProjectEvent.CancelCheckout),
            make(GxPProjectState.QCCheckedOutReadonly,  GxPProjectState.AwaitingQC,                GxPProjectEvent.CancelCheckoutReadonly),
            make(GxPProjectState.QCCheckedOutReadonly,  GxPProjectState.AwaitingQC,                GxPProjectEvent.QCFail),
            make(GxPProjectState.QCCheckedOutReadonly,  GxPProjectState.Active,                    GxPProjectEvent.QCPass),
            make(GxPProjectState.Active,                GxPProjectState.CheckedOut,                GxPProjectEvent.Checkout),
            make(GxPProjectState.Active,                GxPProjectState.CheckedOutReadonly,        GxPProjectEvent.CheckoutReadonly),
            make(GxPProjectState.Active,                GxPProjectState.AwaitingSignoff,           GxPProjectEvent.RequestSignoff),
            make(GxPProjectState.Active,                GxPProjectState.Complete,                  GxPProjectEvent.Signoff),
            make(GxPProjectState.CheckedOut,            GxPProjectState.Active,                    GxPProjectEvent.CancelCheckout),
            make(GxPProjectState.CheckedOut,            GxPProjectState.Active,                    GxPProjectEvent.Checkin),
            make(GxPProjectState.CheckedOutReadonly,    GxPProjectState.Active,                    GxPProjectEvent.CancelCheckoutReadonly),
            make(GxPProjectState.CheckedOutReadonly,    GxPProjectState.AwaitingQC,                GxPProjectEvent.QCFail),
            make(GxPProjectState.CheckedOutReadonly,    GxPProjectState.Complete,                  GxPProjectEvent.Signoff),
            make(GxPProjectState.AwaitingSignoff,       GxPProjectState.SignoffCheckedOutReadonly, GxPProjectEvent.CheckoutReadonly),
            make(GxPProjectState.AwaitingSignoff,       GxPProjectState.Active,                    GxPProjectEvent.CancelSignoffRequest),
            make(GxPProjectState.AwaitingSignoff,       GxPProjectState.Complete,                  GxPProjectEvent.Signoff),
            make(GxPProjectState.AwaitingSignoff,       GxPProjectState.Active,                    GxPProjectEvent.Reject),
            make(GxPProjectState.SignoffCheckedOutReadonly, GxPProjectState.AwaitingSignoff,       GxPProjectEvent.CancelCheckoutReadonly),
            make(GxPProjectState.SignoffCheckedOutReadonly, GxPProjectState.Active,                GxPProjectEvent.Reject),
            make(GxPProjectState.SignoffCheckedOutReadonly, GxPProjectState.Complete,              GxPProjectEvent.Signoff),
            make(GxPProjectState.SignoffCheckedOutReadonly, GxPProjectState.Active,                GxPProjectEvent.Reopen),
            make(GxPProjectState.Complete,              GxPProjectState.CompleteCheckedOut,        GxPProjectEvent.CheckoutReadonly),
            make(GxPProjectState.Complete,              GxPProjectState.Active,                    GxPProjectEvent.Reject),
            make(GxPProjectState.Complete,              GxPProjectState.Active,                    GxPProjectEvent.Reopen),
            make(GxPProjectState.CompleteCheckedOut,    GxPProjectState.Complete,                  GxPProjectEvent.CancelCheckoutReadonly),
            make(GxPProjectState.CompleteCheckedOut,    GxPProjectState.Active,                    GxPProjectEvent.Reject),
            make(GxPProjectState.CompleteCheckedOut,    GxPProjectState.Active,                    GxPProjectEvent.Reopen) };

       /// <summary>
       /// Returns the event of each table row whose before state is s, in table order. An event
       /// appears once for each matching row, so EmptyCheckedOut yields CancelCheckout, Checkin,
       /// Checkin. A state with no outgoing rows, such as Unassigned, yields an empty array.
       /// </summary>
       public static GxPProjectEvent[] possibleEventsForProjectState(GxPProjectState s) {
            return projectStateTransitions.Where(x => x.before == s).Select(x => x.@event).ToArray();
        }

        /// <summary>
        /// Returns the after state of the first table row that matches both st and ev, and throws
        /// ApplicationException when no row matches. When rows share a state and event, table order
        /// decides: EmptyCheckedOut with Checkin gives AwaitingQC, never Active.
        /// </summary>
        public static GxPProjectState applyEvent(GxPProjectState st, GxPProjectEvent ev) {
            if(!projectStateTransitions.Any(x => x.before == st && x.@event == ev)) {
                throw new System.ApplicationException($"No validtransitions for project in state {st} with event {ev}");
            }
            return projectStateTransitions.Where(x => x.before == st && x.@event == ev).First().after;
        }
    }

    public enum GxPUserType
    {
        Internal,
        Windows,
        WindowsLocal
    }

    /// <summary>
    /// Each value is a distinct power of two, so permissions combine with bitwise OR. For example,
    /// Approve | Checkout = 10, which ToString renders as "Approve, Checkout" and CFRXML.user
    /// parses back to 10.
    /// </summary>
    [Flags]
    public enum GxPPermissions
    {
        None = 0,
        AddProject = 1,
        Approve = 2,
        SelfApprove = 4,
        Checkout = 8,
        CheckoutReadOnly = 16,
        EmergencyLogin = 32,
        QC = 64,
        Admin = 128,
        AccessLog = 256
    }

    /// <summary>
    /// Independent predicates on a candidate password. On an empty string, mixedCase and
    /// containsNonAlphaNumerics return false, and lengthAtLeast returns true only when len is 0 or
    /// less.
    /// </summary>
    public static class PasswordChecks{

    /// <summary>
    /// Only these punctuation characters count as non-alphanumeric; a space, underscore, hyphen or
    /// non-ASCII symbol does not.
    /// </summary>
    public static readonly string nonAlphaCharacters = @"!@#$%^&*()[]{}\/?<>,.|~";

    /// <summary>
    /// True only when the string has at least one ASCII A–Z and at least one ASCII a–z; "abc1"
    /// fails, "aB" passes.
    /// </summary>
    public static bool mixedCase(string s)
    {
        return s.Any(uppercase) && s.Any(lowercase);
    }

    public static bool containsNonAlphaNumerics(string s)
    {
        return s.Any(nonalpha);
    }

    public static bool lengthAtLeast(string s,long len)
    {
        return s.Length >= len;
    }

    /// <summary>
    /// Plain ASCII range tests, so an accented letter such as 'É' counts as neither upper nor lower
    /// case.
    /// </summary>
    private static bool uppercase(char c)
    {
        return c>='A' && c<='Z';
    }

    private static bool lowercase(char c)
    {
        return c>='a' && c<='z';
    }

    /// <summary>
    /// Membership test against nonAlphaCharacters via IndexOf, so letters and digits never match.
    /// </summary>
    private static bool nonalpha(char c)
    {
        return nonAlphaCharacters.IndexOf(c) >= 0;
    }

    }

    /// <summary>
    /// Reader and writer overloads share a name: XElement arguments build objects, and object
    /// arguments build elements. Readers call .Value on required attributes, so a missing attribute
    /// raises a NullReferenceException. DateTime values are stored as Ticks and come back with
    /// DateTimeKind.Unspecified.
    /// </summary>
    public static class CFRXML {

        /// <summary>
        /// loginFails is the only optional attribute here and defaults to 0 when absent; bool.Parse
        /// is case-insensitive, so it accepts the lowercase "true"/"false" that XAttribute writes
        /// for a bool.
        /// </summary>
        public static GxPUser user(XElement x) {
            return new GxPUser(active:         bool.Parse(x.Attribute("active").Value),
                               permissions:    (GxPPermissions) Enum.Parse(typeof(GxPPermissions),x.Attribute("permissions").Value),
                               userType:       (GxPUserType)    Enum.Parse(typeof(GxPUserType),   x.Attribute("userType").Value),
                               name:           x.Attribute("name").Value,
                               domain:         x.Attribute("domain").Value,
                               loginFails:     int.Parse(x.Attribute("loginFails")?.Value ?? "0"));
        }

        /// <summary>
        /// Writes permissions and userType as enum names so that the reader's Enum.Parse accepts
        /// them; a Flags combination becomes a comma-separated name list.
        /// </summary>
        public static XElement user(GxPUser u) {
            return new XElement("user",
                new XAttribute("domain",       u.domain),
                new XAttribute("name",         u.name),
                new XAttribute("active",       u.active),
                new XAttribute("permissions",  u.permissions.ToString()),
                new XAttribute("userType",     u.userType.ToString()),
                new XAttribute("loginFails",   u.loginFails));
        }

        // xml -> CFRPasswordValidationResult
        public static CFRPasswordValidationResult passwordValidationResult(XElement xml) {
            // reason, validated and userType are all required, and userType must be a GxPUserType
            // name or number.
            return new CFRPasswordValidationResult() {
                reason = xml.Attribute("reason").Value,
                validated = bool.Parse(xml.Attribute("validated").Value),
                userType = (GxPUserType) Enum.Parse(typeof(GxPUserType),xml.Attribute("userType").Value)
            };
        }

        // CFRPasswordValidationResult -> xml
        public static XElement passwordValidationResult(CFRPasswordValidationResult r) {
            // A null reason is written as an empty string, so it reads back as "" rather than
            // null.
            return new XElement("passwordValidtionResult",
                                new XAttribute("reason", r.reason??""),
                                new XAttribute("validated", r.validated),
                                new XAttribute("userType", r.userType.ToString()));
        }

        /// <summary>
        /// The element's text, i.e. the CDATA written by the overload below, becomes logcontent;
        /// timestamp holds ticks.
        /// </summary>
        public static GxPLogEvent logEvent(XElement xml) {
            return new GxPLogEvent()
            {
                logcontent = xml.Value,
                machine = xml.Attribute("machine").Value,
                logaction = xml.Attribute("action").Value,
                timestamp = new DateTime(long.Parse(xml.Attribute("timestamp").Value)),
                winuser = xml.Attribute("winuser").Value,
                vcuser = xml.Attribute("vcuser").Value
            };
        }

        /// <summary>
        /// The log text goes into CDATA so that markup characters in it are kept as text rather
        /// than parsed.
        /// </summary>
        public static XElement logEvent(GxPLogEvent ev) {
            return new XElement("accessEvent", new XAttribute("action",     ev.logaction),
                                               new XAttribute("machine",    ev.machine),
                                               new XAttribute("timestamp",  ev.timestamp.Ticks),
                                               new XAttribute("vcuser",     ev.vcuser),
                                               new XAttribute("winuser",    ev.winuser),
                                               new XCData(ev.logcontent));
        }

        /// <summary>
        /// Reads the single child project element and every operation child, in document order,
        /// into the log's array.
        /// </summary>
        public static GxPProjectLog projectLog(XElement xml) {
            return new GxPProjectLog(project(xml.Element("project")),
                (from op in xml.Elements("operation")
                select operation(op)).ToArray());
        }

        /// <summary>
        /// Mirrors the reader: the project element comes first, then one operation element per log
        /// entry, in the log's order.
        /// </summary>
        public static XElement projectLog(GxPProjectLog p) {
            return new XElement("log",
                project(p.project),
                from op in p.log select operation(op));
        }

        /// <summary>
        /// state is optional and falls back to Unassigned; notes is the element's text, i.e. the
        /// CDATA written by project(GxPProject).
        /// </summary>
        public static GxPProject project(XElement xml) {
            return new GxPProject()
            {
                createdTimestamp = new DateTime(long.Parse(xml.Attribute("created").Value)),
                id = xml.Attribute("id").Value,
                name = xml.Attribute("name").Value,
                notes = xml.Value,
                state = (GxPProjectState)Enum.Parse(typeof(GxPProjectState), xml.Attribute("state")?.Value ?? GxPProjectState.Unassigned.ToString())
            };
        }

        /// <summary>
        /// state is written by enum name, which the reader parses back with Enum.Parse.
        /// </summary>
        public static XElement project(GxPProject p) {
            return new XElement("project",
                new XAttribute("created", p.createdTimestamp.Ticks),
                new XAttribute("id", p.id),
                new XAttribute("name", p.name),
                new XAttribute("state", p.state),
                new XCData(p.notes));
        }

        /// <summary>
        /// Every attribute is required on read, including machine, localpath and extendedNotes; the
        /// writer always emits them. The type attribute goes through GxPOperation.parseProjectEvent
        /// rather than Enum.Parse.
        /// </summary>
        public static GxPOperation operation(XElement xml) {
            return new GxPOperation(GxPOperation.parseProjectEvent(xml.Attribute("type").Value),
                                    xml.Attribute("user").Value,
                                    new DateTime(long.Parse(xml.Attribute("timestamp").Value)),
                                    xml.Attribute("payloadID").Value,
                                    xml.Attribute("projectID").Value,
                                    xml.Value,
                                    xml.Attribute("machine").Value,
                                    xml.Attribute("osuser").Value,
                                    xml.Attribute("localpath").Value,
                                    xml.Attribute("extendedNotes").Value);
        }

        /// <summary>
        /// A null machine becomes "N/A" and a null localpath or extendedNotes becomes "", so these
        /// read back as those strings rather than null.
        /// </summary>
        public static XElement operation(GxPOperation p) {
            return new XElement("operation",
                new XAttribute("type", p.operation.ToString()),
                new XAttribute("payloadID", p.payloadID),
                new XAttribute("projectID", p.projectID),
                new XAttribute("timestamp", p.timestamp.Ticks),
                new XAttribute("user", p.user),
                new XAttribute("machine", p.machine ?? "N/A"),
                new XAttribute("localpath", p.localpath ?? ""),
                new XAttribute("osuser", p.osuser),
                new XAttribute("extendedNotes", p.extendedNotes ?? ""),
                new XCData(p.notes));
        }

        /// <summary>
        /// modificationPeriod is stored as whole days only: 36 hours becomes 1, and the default
        /// TimeSpan.MaxValue becomes 10675199, which reads back slightly shorter than MaxValue.
        /// Each state list becomes comma-joined enum names, and an empty list gives an empty
        /// attribute.
        /// </summary>
        public static XElement projectQuery (GxPProjectQuery q)
        {
            return new XElement  ("projectQuery",
                    new XAttribute("modifiedAfter", q.modifiedAfter.Ticks),
                    new XAttribute("modifiedBefore", q.modifiedBefore.Ticks),
                    new XAttribute("modificationPeriod", q.modificationPeriod.Days),
                    new XAttribute("projectStates", string.Join(",", q.projectStates.Select(s => s.ToString()))),
                    new XAttribute("excludeProjectStates", string.Join(",", q.excludeProjectStates.Select(s => s.ToString()))),
                    new XAttribute("operationUser", q.operationUser ?? ""),
                    new XAttribute("projectId", q.projectId ?? ""),
                    new XAttribute("projectName", q.projectName ?? ""),
                    new XAttribute("machine", q.machine ?? "")
                );
        }

         public static GxPProjectQuery projectQuery(XElement xml)
        {
            var query = new GxPProjectQuery();
            // Both bounds are required here and must be tick counts, as written by the overload
            // above.
            query.modifiedAfter = new DateTime(long.Parse(xml.Attribute("modifiedAfter").Value));
            query.modifiedBefore = new DateTime(long.Parse(xml.Attribute("modifiedBefore").Value));
            query.modificationPeriod = TimeSpan.FromDays(int.Parse(xml.Attribute("modificationPeriod").Value));
            // A missing attribute gives an empty array. Otherwise, entries that fail Enum.TryParse
            // are dropped without error, so "" splits to [""] and yields an empty array, and
            // "Active,Bogus" yields [Active].
            query.excludeProjectStates = xml.Attribute("excludeProjectStates") == null ? Array.Empty<GxPProjectState>() : xml.Attribute("excludeProjectStates").Value.Split(',').Where(s => Enum.TryParse(typeof(GxPProjectState), s, out _)).Select(s => (GxPProjectState) Enum.Parse(typeof(GxPProjectState), s)).ToArray();
            // Merges an optional single projectState attribute, parsed with Enum.Parse so a bad
            // name throws, followed by the comma list in projectStates, filtered like
            // excludeProjectStates. With projectState="Active" and
            // projectStates="Complete,Active", the result is [Active, Complete, Active], keeping
            // duplicates.
            query.projectStates = System.Array.Empty<GxPProjectState>().Concat(xml.Attribute("projectState") == null ? Array.Empty<GxPProjectState>() : new GxPProjectState[] { (GxPProjectState)Enum.Parse(typeof(GxPProjectState), xml.Attribute("projectState").Value) }).Concat(xml.Attribute("projectStates") == null ? Array.Empty<GxPProjectState>() : xml.Attribute("projectStates").Value.Split(',').Where(s => Enum.TryParse(typeof(GxPProjectState), s, out _)).Select(s => (GxPProjectState) Enum.Parse(typeof(GxPProjectState), s))).ToArray();
            // These four attributes are required even though the writer turns null into "", so a
            // null field reads back as an empty string.
            query.operationUser = xml.Attribute("operationUser").Value;
            query.projectId = xml.Attribute("projectId").Value;
            query.projectName = xml.Attribute("projectName").Value;
            query.machine = xml.Attribute("machine").Value;
            return query;
        }

        /// <summary>
        /// All four attributes are required; timestamp holds ticks as written by
        /// payload(GxPPayload).
        /// </summary>
        public static GxPPayload payload(XElement xml) {
            return new GxPPayload()
            {
                hash = xml.Attribute("hash").Value,
                id = xml.Attribute("id").Value,
                timestamp = new DateTime(long.Parse(xml.Attribute("timestamp").Value)),
                user = xml.Attribute("user").Value
            };
        }

        public static XElement payload(GxPPayload p) {
            return new XElement("payload",
                new XAttribute("hash", p.hash),
                new XAttribute("id", p.id),
                new XAttribute("timestamp", p.timestamp.Ticks),
                new XAttribute("user", p.user));
        }

        /// <summary>
        /// States and event are written by enum name through XAttribute's value conversion.
        /// </summary>
        public static XElement transition(GxPProjectTransition x) {
            return new XElement("transition",
                                new XAttribute("before", x.before), 
                                new XAttribute("after", x.after), 
                                new XAttribute("event", x.@event));
        }

        /// <summary>
        /// Only before is optional and defaults to Unassigned; after and event must be present and
        /// must parse as names or numbers.
        /// </summary>
        public static GxPProjectTransition transition(XElement x) {
            return new GxPProjectTransition() {
                before = (GxPProjectState) Enum.Parse(typeof(GxPProjectState), x.Attribute("before")?.Value ?? GxPProjectState.Unassigned.ToString()),
                after = (GxPProjectState) Enum.Parse(typeof(GxPProjectState), x.Attribute("after").Value),
                @event = (GxPProjectEvent) Enum.Parse(typeof(GxPProjectEvent), x.Attribute("event").Value)
            };
        }
    }
}
