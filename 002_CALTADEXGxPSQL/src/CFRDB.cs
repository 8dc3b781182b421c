/*
 * Wraps System.Data.SQLite behind IDbConnection helpers and builds queued database writes. CFRDB
 * creates connections, parameters and commands, reads results eagerly into lists or single rows,
 * and runs work inside open/close or transaction scopes. DBCommandQueue collects commands bound to
 * one connection. The DBAPIWrite methods only enqueue parameterized SQL, often followed by a log
 * row, and nothing reaches the database until CFRDB.transaction executes the whole queue in one
 * transaction that commits or rolls back as a unit. Table names come from DBInit.tableName and are
 * formatted into the SQL, while values are bound as named parameters; INSERTs use positional
 * VALUES, so their order must follow the table's column order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;

using System.Data.SQLite;

using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.SQL {
    public static class CFRDB {
        /**
         * Create a connection using the passed connection string as recognized by the
         * SQLiteConnection class
         */
        public static IDbConnection conn(string connectionString) {
            // The connection is returned unopened; open and openRunClose open it and close it
            // again around a piece of work.
            return new SQLiteConnection(connectionString);
        }

        public static void touch(string file) {
            SQLiteConnection.CreateFile(file);
        }

        public static IDataParameter p(string name, DbType t, object val) {
            // The name must match the placeholder written in the SQL, for example "@name"; the
            // value is bound as given.
            return new SQLiteParameter(t) {ParameterName = name, Value = val};
        }

        /// <summary>
        /// These overloads pick the DbType from the C# type (string to String, int to Int32, long
        /// to Int64), so DateTime.Ticks values passed as long are bound as Int64.
        /// </summary>
        public static IDataParameter p(string name, string v) { return p(name, DbType.String, v); }

        public static IDataParameter p(string name, int v) { return p(name, DbType.Int32, v); }

        public static IDataParameter p(string name, long v) { return p(name, DbType.Int64, v); }

        /// <summary>
        /// The command is only built, not executed; parameters are added in enumeration order, and
        /// a null sequence leaves it without parameters.
        /// </summary>
        public static IDbCommand command(IDbConnection c, string sql, IEnumerable<IDataParameter> parameters=null) {
            IDbCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            if (parameters != null) {
                foreach (IDataParameter p in parameters) {
                    cmd.Parameters.Add(p);
                }
            }

            return cmd;
        }

        /// <summary>
        /// This params form is the one DBCommandQueue.enqueue uses; the null check covers an
        /// explicitly passed null array.
        /// </summary>
        public static IDbCommand command(IDbConnection c, string sql, params IDataParameter[] args) {
            IDbCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            if (args != null) {
                foreach (IDataParameter p in args) {
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }

        /**
         * Runs an SQLite command and processes the resulting IDataReader with the lambda.
         * Returns results in a list for lazy-evaluation concerns
         */
        public static IEnumerable<T> readerSelect<T>(IDbCommand cmd, Func<IDataReader, T> f) {
            // Every row is read into a list before returning, so the reader is disposed by the
            // time the caller enumerates, and enumerating twice does not rerun the query; zero
            // rows give an empty list.
            List<T> rets = new List<T>();
            using (IDataReader r = cmd.ExecuteReader()) {
                while (r.Read()) {
                    rets.Add(f(r));
                }
            }
            return rets;
        }

        /// <summary>
        /// Only the first row is mapped and any further rows are ignored; with no rows the result
        /// is null, which is why T is limited to reference types.
        /// </summary>
        public static T readerFirst<T>(IDbCommand cmd, Func<IDataReader, T> f) where T : class {
            using (IDataReader r = cmd.ExecuteReader()) {
                return r.Read() ? f(r) : null;
            }
        }

        /// <summary>
        /// Value types cannot be null, so the caller supplies the fallback; for example,
        /// readerFirst(0L, cmd, r =&gt; r.GetInt64(0)) returns 0 when the query yields no row.
        /// </summary>
        public static T readerFirst<T>(T defaultVal, IDbCommand cmd, Func<IDataReader, T> f) where T : struct {
            using (IDataReader r = cmd.ExecuteReader()) {
                return r.Read() ? f(r) : defaultVal;
            }
        }

        /// <summary>
        /// After Close, a full collection followed by waiting for pending finalizers lets
        /// finalizers of unreferenced provider objects run before returning, so the database file
        /// can be released; the caller blocks for that time.
        /// </summary>
        public static void SystemDataSqliteForceCloseFile(IDbConnection c) {
            c.Close();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// f only queues commands and nothing runs while it executes; if it queues none, no
        /// transaction is begun at all.
        /// </summary>
        public static void transaction(IDbConnection c, Action<DBCommandQueue> f) {
            DBCommandQueue q = new DBCommandQueue(c);
            f(q);
            if (q.any) {
                using (IDbTransaction t = c.BeginTransaction()) {
                    try {
                        // Commands run in the order they were enqueued, and the first one that
                        // throws stops the loop.
                        foreach (IDbCommand cmd in q.commands) {
                            cmd.ExecuteNonQuery();
                        }
                        t.Commit();
                    } catch (Exception ex) {
                        // Rolling back undoes every command already run in this batch, and the
                        // bare throw rethrows the original exception with its stack.
                        t.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the queue form, this always begins a transaction, so an empty sequence just
        /// commits nothing.
        /// </summary>
        public static void transaction(IDbConnection c, IEnumerable<IDbCommand> commands) {
            using (IDbTransaction t = c.BeginTransaction()) {
                try {
                    foreach (IDbCommand cmd in commands) {
                        cmd.ExecuteNonQuery();
                    }
                    t.Commit();
                } catch (Exception ex) {
                    t.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// The finally clause force-closes the connection even when f throws, so the exception
        /// propagates only after the close.
        /// </summary>
        public static T open<T>(IDbConnection c, Func<T> f) {
            c.Open();
            try {
                return f();
            } finally {
                SystemDataSqliteForceCloseFile(c);
            }
        }

        /**
         * connect, run the provided lambda, and then close (always a close)
         */
        public static void openRunClose(IDbConnection c, Action f) {
            // These overloads differ only in whether the lambda receives the connection and
            // whether it returns a value; each one opens, runs, then force-closes in finally.
            c.Open();
            try {
                f();
            } finally {
                SystemDataSqliteForceCloseFile(c);
            }
        }

        public static void openRunClose(IDbConnection c, Action<IDbConnection> f) {
            c.Open();
            try {
                f(c);
            } finally {
                SystemDataSqliteForceCloseFile(c);
            }
        }

        public static T openRunClose<T>(IDbConnection c, Func<T> f) {
            c.Open();
            try {
                return f();
            } finally {
                SystemDataSqliteForceCloseFile(c);
            }
        }

        public static T openRunClose<T>(IDbConnection c, Func<IDbConnection, T> f) {
            c.Open();
            try {
                return f(c);
            } finally {
                SystemDataSqliteForceCloseFile(c);
            }
        }
    }

    public struct CFRBackendConnectResult {
        
        public CFRConnectStatus status { get; set; }
        public int version { get; set; }
        public IDbConnection connection { get; set; }
        public DBAPI cfr { get; set; }
        public Exception error { get; set; }
        
        /// <summary>
        /// Only the failure statuses listed here get text and every other status yields an empty
        /// string; FailOther uses the exception message and falls back to fixed text when error is
        /// null.
        /// </summary>
        public string statusString => status switch {
            CFRConnectStatus.FailCfrFolderNotFound => "Secure Folder Not Found",
            CFRConnectStatus.FailInvalidDbVersion => "Invalid Database Version",
            CFRConnectStatus.FailNoSqlFile => "Database File Not Found",
            CFRConnectStatus.FailOther => error?.Message ?? "Unknwon error",
            _ => ""
        };
    }

    /// <summary>
    /// Every payload operation throws NotImplementedException and secureFolder is null, so only the
    /// secureFolder member can be used without an exception.
    /// </summary>
    public class NullPayloadAccess : IDBPayloadAccess {
        public Stream writePayload(string payloadID) { throw new NotImplementedException(); }
        public Stream readPayload(string payloadID) { throw new NotImplementedException(); }
        public string hash(string payloadID) { throw new NotImplementedException(); }
        public long payloadLength(string payloadID) { throw new NotImplementedException(); }
        public string secureFolder => null;
    }

    /** ## SQL Backend DB require access to table and column names /sigh */

    /**
     * #### Allow queuing of DB Commands.
     * Create a custom in-transaction queue so that Commands can be shared
     * between multiple reads and writes
     */
    public class DBCommandQueue {

        /// <summary>
        /// Commands are kept in enqueue order, which is the order transaction executes them.
        /// </summary>
        private readonly List<IDbCommand> _commands;
        private readonly IDbConnection _c;
        /// <summary>
        /// Every command in one queue is created from this single connection, the one transaction
        /// begins on.
        /// </summary>
        public DBCommandQueue(IDbConnection c) { _commands = new List<IDbCommand>(); _c = c; }

        /// <summary>
        /// The command and its parameters are built immediately, so the values are captured at
        /// enqueue time, not when the transaction runs.
        /// </summary>
        public void enqueue(string sql, params IDataParameter[] dbparams) {
            _commands.Add(CFRDB.command(_c, sql, dbparams));
        }

        public IEnumerable<IDbCommand> commands => _commands;
        /// <summary>
        /// transaction checks this to skip starting a transaction when nothing was queued.
        /// </summary>
        public bool any => _commands.Count > 0;
    }

    /** ### Centralize all logic for performing DB updates across all tables */

    public static class DBAPIWrite {

        /** ##### LogEvent - record log event */
        private static void logEvent(
            DBCommandQueue q,
            DateTime stamp,
            string action,
            string message,
            string vcuser) {
            // Parameters bind by name, so their listing order differs from VALUES without effect;
            // the Windows user and machine come from the current process, not from the caller.
            q.enqueue(String.Format(
                "INSERT INTO {0} VALUES(@vusr, @wusr, @pc, @stamp, @act, @cnt)",
                DBInit.tableName.log),
            CFRDB.p("@wusr", Environment.UserName),
            CFRDB.p("@vusr", vcuser),
            CFRDB.p("@pc", Environment.MachineName),
            CFRDB.p("@act", action),
            CFRDB.p("@cnt", message),
            CFRDB.p("@stamp", DbType.Int64, stamp.Ticks));
        }

        /** ##### AddUser - add a new user with the admin's Windows username/name */
        public static void addUser(DBCommandQueue q, GxPUser user, CFRHashedPassword password) {
            // One timestamp serves both the user row and its log entry, so both carry the same
            // ticks.
            DateTime stamp = DateTime.Now;
            // Hash and salt are stored as Base64 strings and permissions and userType as enum
            // names; the trailing literals 1 and 0 fill the last two columns by position.
            q.enqueue(String.Format(
                "INSERT INTO {0} VALUES(@domain, @name, @hash, @salt, @permissions, @usertype, @pset, 1, 0)",
                DBInit.tableName.user),
            CFRDB.p("@domain", user.domain),
            CFRDB.p("@name", user.name),
            CFRDB.p("@hash", Convert.ToBase64String(password.passwordHash)),
            CFRDB.p("@salt", Convert.ToBase64String(password.salt)),
            CFRDB.p("@permissions", user.permissions.ToString()),
            CFRDB.p("@usertype", user.userType.ToString()),
            CFRDB.p("@pset", stamp.Ticks));
            // The log row is queued after the insert in the same queue, so both commit or roll
            // back together.
            logEvent(q, stamp, "AddUser", $"{user.name} - {user.permissions}", "[admin]");
        }

        /** ##### UpdateUser- updates a user's domain, or permissions */
        public static void updateUser(DBCommandQueue q, GxPUser user)  {
            DateTime stamp = DateTime.Now;
            // Rows are matched by name, so the name itself cannot change here; if no row matches,
            // zero rows update without error and the log row is still written.
            q.enqueue(String.Format(
                "UPDATE {0} SET domain = @domain, permissions = @permissions, usertype = @usertype WHERE name = @name",
                DBInit.tableName.user),
            CFRDB.p("@domain", user.domain),
            CFRDB.p("@name", user.name),
            CFRDB.p("@permissions", user.permissions.ToString()),
            CFRDB.p("@usertype", user.userType.ToString()));
            logEvent(q, stamp, "UpdateUser", $"{user.name} - {user.permissions}", "[admin]");
        }

        /** ##### RemoveUser - remove a user, will fail for foreign key contrstaint if that user has any transactions in the database */
        public static void removeUser(DBCommandQueue q, string username) {
            DateTime stamp = DateTime.Now;
            q.enqueue(String.Format(
                "DELETE FROM {0} WHERE @name = name",
                DBInit.tableName.user),
            CFRDB.p("@name", username));
            // The log entry is queued even when no row has that name, since a DELETE that matches
            // nothing does not fail.
            logEvent(q, stamp, "DeleteUser", $"{username}", "[admin]");
        }

        /** ##### SetUserActive - updates user is "active" flag (transacted once-per-day for license metrics) */
        public static void setUserActive(DBCommandQueue q, string username, bool active) {
            DateTime stamp = DateTime.Now;
            // The bool is stored as the integer 1 or 0.
            q.enqueue(String.Format(
                "UPDATE {0} SET active = @active WHERE name = @name",
                DBInit.tableName.user),
            CFRDB.p("@active", active ? 1 : 0),
            CFRDB.p("@name", username));
            logEvent(q, stamp, active ? "Activate User" : "Deactivate User", "user = " + username, "[admin]");
        }

        /** ##### SetPasswordFails - update user's failure count
         * reset on successful login
         */
        public static void setPasswordFails(DBCommandQueue q, string username, int nfails) {
            DateTime stamp = DateTime.Now;
            q.enqueue(String.Format(
                "UPDATE {0} SET loginfails = @fails WHERE name = @name",
                DBInit.tableName.user),
            CFRDB.p("@fails", nfails),
            CFRDB.p("@name", username));
            // The logged action text is chosen by count: 0 logs a reset, any other value logs a
            // set.
            logEvent(q, stamp, nfails == 0 ? "Reset login failure counter" : "Set login failure counter", "user = " + username, "[admin]");
        }

        /** ##### RecordLogEvent - log events are stored as they are reported
         * It is the responsibility of the UI in the event client side messages need to be ignored, being stored
         */
        public static void recordLogEvent(DBCommandQueue q, GxPLogEvent ev) {
            // Unlike logEvent, every column comes from the event itself, including the Windows
            // user, machine and timestamp; the column layout is the same.
            q.enqueue(String.Format(
                "INSERT INTO {0} VALUES(@vusr, @wusr, @pc, @stamp, @act, @cnt)",
                DBInit.tableName.log),
            CFRDB.p("@wusr", ev.winuser),
            CFRDB.p("@vusr", ev.vcuser),
            CFRDB.p("@pc", ev.machine),
            CFRDB.p("@act", ev.logaction),
            CFRDB.p("@cnt", ev.logcontent),
            CFRDB.p("@stamp", DbType.Int64, ev.timestamp.Ticks));
        }

        /** ##### SetupSetValue - a setup table change only updates a KV pair */
        public static void setupSetValue(DBCommandQueue q, string key, string val) {
            // The single pair is wrapped in an array so it goes through the same loop and logging
            // as a batch.
            setupSetValue(q, new KeyValuePair<string, string>[]{new KeyValuePair<string, string>(key, val)});
        }

        /** ##### SetupSetValue - update multiple keys */
        public static void setupSetValue(DBCommandQueue q, IEnumerable<KeyValuePair<string, string>> pairs) {
            // One timestamp covers the whole batch; each pair queues its UPDATE followed by its
            // own log row, and a key not present updates zero rows without inserting one.
            DateTime stamp = DateTime.Now;
            foreach (KeyValuePair<string, string> p in pairs) {
                q.enqueue(String.Format(
                    "UPDATE {0} SET sval = @v WHERE skey = @k",
                    DBInit.tableName.setup),
                CFRDB.p("@k", p.Key),
                CFRDB.p("@v", p.Value));
                logEvent(q, stamp, "SetupChange", $"{p.Key} = {p.Value}", "[admin]");
            }
        }

        /** ##### AddOperation - an operation is a record indicating the applicaiton of an operation to an existing project */
        public static void addOperation(DBCommandQueue q, GxPOperation operation) {
            // A null localpath or extendedNotes is stored as an empty string; the timestamp is
            // stored as Int64 ticks.
            q.enqueue(String.Format(
                "INSERT INTO {0} VALUES(@optype, @project, @payload, @notes, @timestamp, @user, @machine, @localpath, @osuser, @extendednotes)",
                DBInit.tableName.operation),
            CFRDB.p("@optype", operation.operation.ToString()),
            CFRDB.p("@project", operation.projectID),
            CFRDB.p("@timestamp", DbType.Int64, operation.timestamp.Ticks),
            CFRDB.p("@payload", operation.payloadID),
            CFRDB.p("@notes", operation.notes),
            CFRDB.p("@user", operation.user),
            CFRDB.p("@machine", operation.machine),
            CFRDB.p("@osuser", operation.osuser),
            CFRDB.p("@localpath", operation.localpath ?? ""),
            CFRDB.p("@extendednotes", operation.extendedNotes??""));
        }

        /** ##### Transition - a transition is an operation that also updates the project state (both transactioned together) */
        public static void transition(
            DBCommandQueue q,
            string projectID,
            string payloadID,
            string username,
            DateTime timestamp,
            string notes,
            string machine,
            string localpath,
            string osuser,
            GxPProjectEvent ev,
            GxPProjectState newState) {
                
            // The operation record is queued before the state change and both sit in the same
            // queue, so they commit together; the new state is stored as its enum name.
            addOperation(q, new GxPOperation(ev, username, timestamp, payloadID, projectID, notes, machine, osuser, localpath, ""));
            q.enqueue(String.Format(
                "UPDATE {0} SET pstate = @newstate WHERE id = @pid",
                DBInit.tableName.project),
            CFRDB.p("@newstate", newState.ToString()),
            CFRDB.p("@pid", projectID));
        }

        /** ##### AddPayload - adds a Payload with specified data to the DB (specified ID unique will be computed, timestamp) */
        public static void addPayload(
            DBCommandQueue q,
            GxPPayload payload) {
            // The timestamp goes through the long overload, so it is bound as Int64 ticks.
            q.enqueue(String.Format(
                "INSERT INTO {0} VALUES(@hash, @id, @timestamp, @user)",
                DBInit.tableName.payload),
            CFRDB.p("@hash", payload.hash),
            CFRDB.p("@id", payload.id),
            CFRDB.p("@timestamp", payload.timestamp.Ticks),
            CFRDB.p("@user", payload.user));
        }

        /** ##### AddProject - a project is a single DB entry with a list of versions. Creating a project means creating the project definition (unique ID, name, notes, state). */
        public static void addProject(
            DBCommandQueue q,
            string payloadID,
            string user,
            string osuser,
            GxPProject project,
            string extendedNotes) {
            // The first column always receives the literal "X"; the project row is queued before
            // its Create operation.
            q.enqueue(String.Format(
                "INSERT INTO {0} VALUES(@app, @id, @timestamp, @name, @notes, @state)",
                DBInit.tableName.project),
            CFRDB.p("@app", "X"),
            CFRDB.p("@id", project.id),
            CFRDB.p("@timestamp", DbType.Int64, project.createdTimestamp.Ticks),
            CFRDB.p("@name", project.name),
            CFRDB.p("@notes", project.notes),
            CFRDB.p("@state", project.state.ToString()));

            // The Create operation reuses the project's creation timestamp and notes, with empty
            // machine and local path.
            addOperation(q, new GxPOperation(GxPProjectEvent.Create, user, project.createdTimestamp, payloadID, project.id, project.notes, "", osuser, "", extendedNotes));
        }

        /** ##### SetPassword - sets a password */
        public static void setPassword(DBCommandQueue q, string user, CFRHashedPassword oldPassword, string newPassword, DateTime timestamp) {
            // The new hash is computed at enqueue time; the old hash is archived first, then the
            // user row is overwritten, and a failed transaction reverts both.
            CFRHashedPassword newHash = CFRCrypto.hash(newPassword);
            // archive the old password
            q.enqueue(String.Format(
                "INSERT INTO {0} VALUES(@usr, @hsh, @slt, @stp)",
                DBInit.tableName.oldpasswords),
            CFRDB.p("@usr", user),
            CFRDB.p("@hsh", Convert.ToBase64String(oldPassword.passwordHash)),
            CFRDB.p("@slt", Convert.ToBase64String(oldPassword.salt)),
            CFRDB.p("@stp", timestamp.Ticks));
            // passwordset receives the supplied timestamp ticks, not the current time.
            q.enqueue(String.Format(
                "UPDATE {0} SET hash = @hsh, salt = @slt, passwordset = @pst WHERE name = @usr",
                DBInit.tableName.user),
            CFRDB.p("@usr", user),
            CFRDB.p("@hsh", Convert.ToBase64String(newHash.passwordHash)),
            CFRDB.p("@slt", Convert.ToBase64String(newHash.salt)),
            CFRDB.p("@usr", user),
            CFRDB.p("@pst", timestamp.Ticks));
        }

        /** ##### ExpirePassword - kinda like set password, used by admin to force user to have to set password */
        public static void expirePassword(DBCommandQueue q, string user) {
            // update
            q.enqueue(String.Format(
                "UPDATE {0} SET passwordset = @pst WHERE name = @usr",
                DBInit.tableName.user),
            CFRDB.p("@pst", DateTime.MinValue.Ticks),
            CFRDB.p("@usr", user));
            // passwordset is set to DateTime.MinValue.Ticks, which is 0 and lower than any real
            // set time; the log entry uses the current time.
            logEvent(q, DateTime.Now, "ExpirePassword", $"user: {user}", "[admin]");
        }
    }
}
