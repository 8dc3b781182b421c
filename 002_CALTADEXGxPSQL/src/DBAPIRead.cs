/*
 * Reads projects, operations, access log events, payloads, users, setup values and password hashes
 * through CFRDB command and reader helpers, building objects from column positions, so SELECT
 * order and constructor argument order must stay in step. Timestamps are stored as Int64 ticks and
 * enums as member names. projectLog joins projects with their operations, groups rows per project
 * and filters the groups in memory. validatePassword chains user, setupValue and getPassword and
 * stores a raised failure count through DBAPIWrite, while isPasswordUsable applies the rules that
 * setup reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.SQL {

public static class DBAPIRead
{
    public static GxPProject project(IDbConnection connection, string pid)
    {
        // Enum.Parse turns the stored state name back into the enum and throws if no member has
        // that name.
        var s = $"SELECT id, created, name, createnotes, pstate FROM {DBInit.tableName.project} WHERE id = @id";
        var c = CFRDB.command(connection, s, CFRDB.p("@id", pid));
        return CFRDB.readerFirst(c, r => new GxPProject() {
            id = r.GetString(0),
            createdTimestamp = new DateTime(r.GetInt64(1)),
            name = r.GetString(2),
            notes = r.GetString(3),
            state = Enum.Parse<GxPProjectState>(r.GetString(4))
        });
    }

    public static IEnumerable<GxPLogEvent> accessEvents(IDbConnection connection, DateTime from, DateTime to)
    {
        // Both bounds are exclusive tick comparisons, so an event stamped exactly at from or to is
        // left out; SELECT * is read by position, so the log table's column order must match the
        // mapping.
        var s = $"SELECT * FROM {DBInit.tableName.log} WHERE timestamp > @from AND timestamp < @to";
        var c = CFRDB.command(connection, s,
            CFRDB.p("@from", DbType.Int64, from.Ticks),
            CFRDB.p("@to", DbType.Int64, to.Ticks)
        );
        return CFRDB.readerSelect(c, r => new GxPLogEvent() {
            vcuser = r.GetString(0),
            winuser = r.GetString(1),
            machine = r.GetString(2),
            timestamp = new DateTime(r.GetInt64(3)),
            logaction = r.GetString(4),
            logcontent = r.GetString(5)
        });
    }

    public static GxPPayload payload(IDbConnection connection, string payloadID) {
        // Positional reads from SELECT * need the table to hold hash, id, timestamp and user in
        // that order.
        var s = $"SELECT * FROM {DBInit.tableName.payload} WHERE id = @pid";
        var c = CFRDB.command(connection, s, CFRDB.p("pid", payloadID));
        return CFRDB.readerFirst(c, r => new GxPPayload() {
            hash = r.GetString(0),
            id = r.GetString(1),
            timestamp = new DateTime(r.GetInt64(2)),
            user = r.GetString(3)
        });
    }

    public static Boolean projectExists(IDbConnection connection, String projectName)
    {
        var s = $"SELECT COUNT(*) FROM {DBInit.tableName.project} WHERE name = @name";
        var c = CFRDB.command(connection, s, CFRDB.p("@name", projectName));
        return (Int64) c.ExecuteScalar() > 0L;
    }

    public static IEnumerable<GxPProjectLog> projectLog(IDbConnection connection, GxPProjectQuery q, DateTime referenceTime)
    {
        // Both dictionaries share keys: each project id in the joined rows gets one GxPProject and
        // one operation list.
        var projects = new Dictionary<string, GxPProject>();
        var ops = new Dictionary<string, List<GxPOperation>>();

        var parameters = new List<IDataParameter>();
        // A filter joins the WHERE clause only when its query field is non-empty, and its
        // parameter is added under the same test, so clauses and parameters match; the name filter
        // wraps the value in % wildcards and so matches any name containing it.
        var allClauses = new[] {
            q.projectId?.Length > 0 ? "pr.id = @projectId" : null,
            q.projectName?.Length > 0 ? "pr.name LIKE '%' || @projectName || '%'" : null,
            q.machine?.Length > 0 ? "op.machine = @machine" : null
        }.Where(x => x != null);
        if (q.projectId?.Length > 0) parameters.Add(CFRDB.p("@projectId", q.projectId));
        if (q.projectName?.Length > 0) parameters.Add(CFRDB.p("@projectName", q.projectName));
        if (q.machine?.Length > 0) parameters.Add(CFRDB.p("@machine", q.machine));
        var platformClause = string.Join(" AND ", allClauses);
        // With no filters every project is read, but the INNER JOIN still drops projects that have
        // no operations.
        var whereClause = platformClause.Length > 0 ? "WHERE " + platformClause : "";

        var s = $$"""
            SELECT
              pr.app,
              pr.id,
              pr.name,
              pr.created,
              pr.createnotes,
              op.optype,
              op.notes,
              op.payload,
              op.timestamp,
              op.user,
              pr.pstate,
              op.machine,
              op.localpath,
              op.osuser,
              op.extendednotes
            FROM {{DBInit.tableName.project}} pr
            INNER JOIN {{DBInit.tableName.operation}} op
            ON (pr.id = op.project)
            {{whereClause}}
            ORDER BY op.timestamp;
            """;

        var c = CFRDB.command(connection, s, parameters.ToArray());
        // The lambda fills projects and ops as a side effect; its returned string and the sequence
        // readerSelect gives back are not used. Rows arrive in timestamp order, so each list ends
        // with the project's latest operation.
        CFRDB.readerSelect(c, r => {
            var PROJID = r.GetString(1);
            List<GxPOperation> opList;
            GxPProject project;
            // The first row for an id builds the project from its pr columns; later rows with that
            // id only append an operation.
            if (projects.TryGetValue(PROJID, out var p)) {
                opList = ops[PROJID];
                project = p;
            } else {
                opList = new List<GxPOperation>();
                project = new GxPProject() {
                    id = r.GetString(1),
                    name = r.GetString(2),
                    createdTimestamp = new DateTime(r.GetInt64(3)),
                    notes = r.GetString(4),
                    state = Enum.Parse<GxPProjectState>(r.GetString(10))
                };
                ops.Add(PROJID, opList);
                projects.Add(PROJID, project);
            }
            var eventType = GxPOperation.parseProjectEvent(r.GetString(5));
            opList.Add(new GxPOperation(
                eventType,
                r.GetString(9),
                new DateTime(r.GetInt64(8)),
                r.GetString(7),
                r.GetString(1),
                r.GetString(6),
                r.IsDBNull(11) ? "N/A" : r.GetString(11),
                r.GetString(13),
                r.IsDBNull(11) ? null : r.GetString(12),
                r.GetString(14)                
            ));
            return "not void";
        });

        // Both bounds cover whole days: modifiedAfter moves to 00:00:00 of its day and
        // modifiedBefore to 23:59:59 of its day, so a project last changed at 09:00 on the
        // modifiedBefore day still passes.
        var modAfter = morningOf(q.modifiedAfter);
        var modBefore = midnightOf(q.modifiedBefore);

        // More than 99999 days turns the cutoff off; otherwise it is the start of the day the
        // period reaches back to, so 7 days before a referenceTime of 10:00 gives 00:00:00 seven
        // days earlier.
        var cutoff = q.modificationPeriod.TotalDays > 99999
            ? DateTime.MinValue
            : morningOf(referenceTime - q.modificationPeriod);

        return projects.Keys
            .Select(p => new GxPProjectLog(projects[p], ops[p].ToArray()))
            .Where(log => {
                // A project enters the dictionary only with the row that adds its first operation,
                // so Last always finds an element.
                var lastLog = log.log.Last();
                if (lastLog.timestamp < modAfter) return false;
                if (lastLog.timestamp > modBefore) return false;
                if (lastLog.timestamp < cutoff) return false;

                var incompatibleState = false;
                // The Unassigned value is ignored, so a state list holding only Unassigned means no state
                // restriction.
                var allowedStates = q.projectStates.Where(s => s != GxPProjectState.Unassigned).ToArray();
                if (allowedStates.Length > 0 && !allowedStates.Contains(log.project.state)) {
                    incompatibleState = true;
                }
                // Exclusion wins: a state in both lists still rejects the project.
                if (q.excludeProjectStates.Contains(log.project.state))
                {
                    incompatibleState = true;
                }
                // Any operation by operationUser passes this filter, not only the last one.
                if (q.operationUser is {Length: > 0} && !log.log.Any(x => x.user == q.operationUser))
                {
                    incompatibleState = true;
                }

                return !incompatibleState;
            })
            .ToArray();
    }

    private static DateTime midnightOf(DateTime t)
    {
        // The time becomes 23:59:59 with zero milliseconds, so a timestamp later within that final
        // second counts as after the bound.
        return new DateTime(t.Year, t.Month, t.Day, 23, 59, 59);
    }

    private static DateTime morningOf(DateTime t)
    {
        return new DateTime(t.Year, t.Month, t.Day, 0, 0, 0);
    }

    public static IEnumerable<GxPOperation> projectLog(IDbConnection connection, string projectID) {
        // Same mapping as the joined query, but projectID is used instead of reading the project
        // column, and a NULL machine gives an empty string rather than N/A.
        var s = $"SELECT notes, optype, payload, timestamp, user, machine, localpath, osuser, extendednotes FROM {DBInit.tableName.operation} WHERE project = @prj ORDER BY timestamp";
        var c = CFRDB.command(connection, s, CFRDB.p("@prj", projectID));
        return CFRDB.readerSelect(c, r => new GxPOperation(
            GxPOperation.parseProjectEvent(r.GetString(1)),
            r.GetString(4),
            new DateTime(r.GetInt64(3)),
            r.GetString(2),
            projectID,
            r.GetString(0),
            r.IsDBNull(5) ? "" : r.GetString(5),
            r.GetString(7),
            r.IsDBNull(5) ? "" : r.GetString(6),
            r.GetString(8)
        ));
    }

    public static IEnumerable<GxPOperation> operations(IDbConnection connection, string projectID) {
        // Positional reads from SELECT * assume the column order optype, project, payload, notes,
        // timestamp, user, machine, localpath, osuser, extendednotes; no ORDER BY is given.
        var s = $@"SELECT * FROM {DBInit.tableName.operation} WHERE project = @project";
        var c = CFRDB.command(connection, s, CFRDB.p("project", projectID));
        return CFRDB.readerSelect(c, r => new GxPOperation(
            GxPOperation.parseProjectEvent(r.GetString(0)),
            r.GetString(5),
            new DateTime(r.GetInt64(4)),
            r.GetString(2),
            r.GetString(1),
            r.GetString(3),
            r.IsDBNull(6) ? "" : r.GetString(6),
            r.GetString(8),
            r.IsDBNull(7) ? "" : r.GetString(7),
            r.GetString(9)
        ));
    }

    private static GxPUser read_user(IDataReader r) {
        // Maps the six-column row shared by users and user: any non-zero active value means
        // active, and permissions and user type are stored as enum names.
        return r is null ? null : new GxPUser(
            r.GetInt32(4) != 0, 
            Enum.Parse<GxPPermissions>(r.GetString(2)), 
            Enum.Parse<GxPUserType>(r.GetString(3)),
            r.GetString(1), 
            r.GetString(0),
            r.GetInt32(5)
        );
    }

    public static IEnumerable<GxPUser> users(IDbConnection connection) {
        var s = $"SELECT domain, name, permissions, usertype, active, loginfails FROM {DBInit.tableName.user}";
        var c = CFRDB.command(connection, s);
        return CFRDB.readerSelect(c, read_user);
    }

    public static GxPUser user(IDbConnection connection, string username) {
        var s = $"SELECT domain, name, permissions, usertype, active, loginfails FROM {DBInit.tableName.user} WHERE name = @usr";
        var c = CFRDB.command(connection, s,
            CFRDB.p("@usr", username)
        );
        return CFRDB.readerFirst(c, read_user);
    }

    public static string setupValue(IDbConnection connection, string key) {
        var s = $"SELECT sval FROM {DBInit.tableName.setup} WHERE skey = @k";
        var c = CFRDB.command(connection, s, CFRDB.p("@k", key));
        return CFRDB.readerFirst(c, r => r.GetString(0));
    }

    public static GxPSetupVals setup(IDbConnection connection) {
        var s = $"SELECT skey, sval FROM {DBInit.tableName.setup}";
        var c = CFRDB.command(connection, s);
        var keys = CFRDB.readerSelect(c, r => new[] { r.GetString(0), r.GetString(1) });
        // Each lookup takes the first pair with a matching key and falls back to the default
        // otherwise, so a missing number reads as -1 and a missing flag as False.
        string val(string key, string def) => keys.FirstOrDefault(k => k[0] == key)?[1] ?? def;
        return new GxPSetupVals(
            f.Parse.boolean(val("mandatory-approve-comment", "False")),
            f.Parse.int_64(val("password-expire-days", "-1")),
            f.Parse.int_64(val("password-min-length", "-1")),
            f.Parse.boolean(val("password-require-mixedcase", "False")),
            f.Parse.boolean(val("password-require-nonalpha", "False")),
            f.Parse.boolean(val("password-prevent-repeats", "False")),
            f.Parse.int_32(val("password-lock-count", "-1")),
            f.Parse.int_32(val("db-version", "-1")),
            f.Parse.boolean(val("require-qc", "False"))
        );
    }

    private static CFRHashedPassword readPassword(IDataReader r) {
        // Both columns hold Base64 text decoded back to bytes; text that is not valid Base64 makes
        // FromBase64String throw.
        return new CFRHashedPassword() {
            passwordHash = Convert.FromBase64String(r.GetString(0)),
            salt = Convert.FromBase64String(r.GetString(1))
        };
    }

    public static CFRHashedPassword getPassword(IDbConnection connection, string user) {
        var s = $"SELECT hash, salt FROM {DBInit.tableName.user} WHERE name = @usr";
        var c = CFRDB.command(connection, s,
            CFRDB.p("@usr", user)
        );
        return CFRDB.readerFirst(c, readPassword);
    }

    public static bool userIsActive(IDbConnection connection, string user) {
        var s = $"SELECT active FROM {DBInit.tableName.user} WHERE name = @usr";
        var c = CFRDB.command(connection, s,
            CFRDB.p("@usr", user)
        );
        return CFRDB.readerFirst(false, c, r => r.GetInt32(0) != 0);
    }

    public static int loginFailCount(IDbConnection connection, string user) {
        var s = $"SELECT loginfails FROM {DBInit.tableName.user} WHERE name = @usr";
        var c = CFRDB.command(connection, s,
            CFRDB.p("@usr", user)
        );
        return CFRDB.readerFirst(0, c, r => r.GetInt32(0));
    }

    [Flags]
    public enum AdditionalPasswordChecks
    {
        None          = 0,
        /// <summary>
        /// Flags start at bit 1, so Expiry is 2, AccountLock 4, AccountActive 8, and all three
        /// together make 14.
        /// </summary>
        Expiry        = 1 << 1,
        AccountLock   = 1 << 2,
        AccountActive = 1 << 3,
    }

    public static CFRPasswordValidationResult validatePassword(IDbConnection connection,
        string username, string password, AdditionalPasswordChecks checks = AdditionalPasswordChecks.Expiry | AdditionalPasswordChecks.AccountLock | AdditionalPasswordChecks.AccountActive
    ) {
        // A check runs only if its bit is set; for Expiry | AccountActive (10), 10 & 4 is 0, so
        // the lock check is skipped.
        var checkExpire = (checks & AdditionalPasswordChecks.Expiry) == AdditionalPasswordChecks.Expiry;
        var checkLock = (checks & AdditionalPasswordChecks.AccountLock) == AdditionalPasswordChecks.AccountLock;
        var checkActive = (checks & AdditionalPasswordChecks.AccountActive) == AdditionalPasswordChecks.AccountActive;

        // The user row is read before any check; an unknown username fails as a wrong password does.
        var u = user(connection, username);
        if (u == null) {
            return new CFRPasswordValidationResult() {
                validated = false,
                reason = "Incorrect Credentials"
            };
        }

        if (checkActive) {
            if (!u.active) {
                return new CFRPasswordValidationResult() {
                    validated = false,
                    reason = "inactive user"
                };
            }
        }

        // A lock count below 1, or a disabled lock check, becomes int.MaxValue so no failure count
        // reaches it. With a lock count of 3, an account already holding 3 failures is refused
        // here before its password is compared.
        var lockCount = int.Parse(setupValue(connection, "password-lock-count"));
        if (lockCount < 1 || !checkLock) lockCount = int.MaxValue;
        var fails = u.loginFails;
        if (fails >= lockCount) {
            return new CFRPasswordValidationResult() {
                validated = false,
                reason = "Account locked - too many failed login attempts"
            };
        }

        var pw = getPassword(connection, username);

        // Expiry is tested only after a match, so a wrong password reports Incorrect Credentials
        // even if the password is also expired; a match leaves the stored failure count unchanged.
        if (CFRCrypto.hashesMatch(password, pw)) {
            var expiry = long.Parse(setupValue(connection, "password-expire-days"));
            var s = $"SELECT passwordset FROM {DBInit.tableName.user} WHERE name = @usr";
            var c = CFRDB.command(connection, s,
                CFRDB.p("@usr", username)
            );
            var lastSet = CFRDB.readerFirst(DateTime.MinValue, c, r => new DateTime(r.GetInt64(0)));
            // An expiry of 0 or less disables this; with 90 days and a password set 100 days ago,
            // lastSet plus 90 days is already past, giving Password Expired.
            if (checkExpire && expiry > 0 && lastSet.AddDays(expiry) < DateTime.Now) {
                return new CFRPasswordValidationResult() {
                    validated = false,
                    reason = "Password Expired"
                };
            } else {
                return new CFRPasswordValidationResult() {
                    validated = true,
                    reason = "OK"
                };
            }
        } else {
            // The raised count is written in its own transaction before the result is chosen; with
            // a lock count of 3 and 2 earlier failures, this attempt stores 3 and reports the
            // account locked.
            fails++;
            CFRDB.transaction(connection, q => {
                DBAPIWrite.setPasswordFails(q, username, fails);
            });

            if (fails >= lockCount) {
                return new CFRPasswordValidationResult() {
                    validated = false,
                    reason = "Account locked - too many failed login attempts"
                };
            }
            return new CFRPasswordValidationResult() {
                validated = false,
                reason = "Incorrect Credentials"
            };
        }
    }

    public static string isPasswordUsable(IDbConnection connection,
        string newPassword 
    ) {
        // GxPUser.none is passed as the user, and its name is what the re-use check looks up.
        return isPasswordUsable(connection, GxPUser.none, newPassword);
    }
    
    public static string isPasswordUsable(IDbConnection connection,
        GxPUser user, string newPassword 
    ) {
        // Rules run in order mixed case, non-alphanumeric, minimum length, re-use; only the first
        // failing rule's message is returned, and null means every enabled rule passed.
        var c = setup(connection);
        var mixedCase = c.passwordMixedCase;
        var nonAlpha = c.passwordNonAlpha;
        var minLength = c.passwordMinLength;
        var repeats = c.passwordPreventRepeats;
        if (mixedCase && !PasswordChecks.mixedCase(newPassword)) {
            return "Password must contain a mix of uppercase and lowercase characters.";
        }
        if (nonAlpha && !PasswordChecks.containsNonAlphaNumerics(newPassword)) {
            return $"Password must contain non-alphanumeric characters: {PasswordChecks.nonAlphaCharacters}";
        }
        // A minimum of 0 or less, including the -1 that setup gives for a missing key, disables
        // this rule.
        if (minLength > 0L && !PasswordChecks.lengthAtLeast(newPassword, minLength)) {
            return $"Password must be at least {minLength} characters long";
        }
        if (repeats)
        {
            // The new password is matched against every stored hash and salt pair for this user
            // name; any match rejects it.
            var s = $"SELECT hash, salt FROM {DBInit.tableName.oldpasswords} WHERE user = @usr";
            var ps = CFRDB.command(connection,s, CFRDB.p("@usr", user.name));
            var pws = CFRDB.readerSelect(ps, readPassword);
            if (pws.Any(p => CFRCrypto.hashesMatch(newPassword, p))) {
                return "Passwords cannot be re-used";
            }
        }

        return null;
    }
}

}
