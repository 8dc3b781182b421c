/*
 * Builds and migrates the vc_ SQLite schema by queuing SQL statements into DBCommandQueue objects,
 * each group run through CFRDB.transaction. dbinit runs every step in order for an empty database,
 * while update reads the stored "db-version" setup value and runs only the steps above it. Steps
 * depend on one another: dbinit_v2 inserts the "db-version" row that dbinit_v3 and dbinit_v4 later
 * update, and dbinit_v2 also reads existing projects and their operation history to fill the new
 * pstate column.
 */
using System;
using System.Data;
using System.Linq;
using CALTADEX.GxP.Lib;
using static CALTADEX.GxP.SQL.CFRDB;

namespace CALTADEX.GxP.SQL
{
    public static class DBInit
    {
        /// <summary>
        /// Table names share one prefix, so user becomes "vc_user"; Compat.Version14.Update queries
        /// "vc_operation" by literal name, so changing the prefix also requires changing that
        /// query.
        /// </summary>
        public static class tableName
        {
            static readonly string prefix = "vc_";

            public static readonly string user = prefix + "user";
            public static readonly string project = prefix + "project";
            public static readonly string payload = prefix + "payload";
            public static readonly string operation = prefix + "operation";
            public static readonly string log = prefix + "log";
            public static readonly string setup = prefix + "setup";
            public static readonly string oldpasswords = prefix + "oldpasswords";
            public static readonly string checkouts = prefix + "checkouts";
        }

        /// <summary>
        /// Full setup for a new database, with each version step in its own transaction; the steps
        /// must stay in this order because later ones alter tables and setup rows that earlier ones
        /// create.
        /// </summary>
        public static void dbinit(IDbConnection c)
        {
            // Database table setup
            // ---------------------
            CFRDB.transaction(c, q => dbinit_v1(q));

            // Database version 3
            // ------------------
            CFRDB.transaction(c, q => dbinit_v2(c,q));

            // Database version 4: Session 10, [0], [1]
            // -----------------------------------------
            CFRDB.transaction(c, q => dbinit_v3(q));

            // Database version 5: Session 11, [0]
            // -----------------------------------
            CFRDB.transaction(c, q => dbinit_v4(q));
        }

        /// <summary>
        /// Upgrades an existing database in place and never runs dbinit_v1, so the base tables must
        /// already exist.
        /// </summary>
        public static void update(IDbConnection c)
        {
            // A missing "db-version" row becomes -1, which runs all three steps; for example, a
            // stored 3 skips dbinit_v2 and runs dbinit_v3 and then dbinit_v4.
            int currentDbVersion = int.Parse(DBAPIRead.setupValue(c, "db-version") ?? "-1");
            if (currentDbVersion < 3)
            {
                CFRDB.transaction(c, q => dbinit_v2(c, q));
            }
            if (currentDbVersion < 4)
            {
                CFRDB.transaction(c, q => dbinit_v3(q));
            }
            if (currentDbVersion < 5)
            {
                CFRDB.transaction(c, q => dbinit_v4(q));
            }
        }

        /// <summary>
        /// Version 5 step: adds a JSON-like extendednotes column defaulting to "{}" and a
        /// loginfails counter for users.
        /// </summary>
        public static void dbinit_v4(DBCommandQueue q)
        {
            q.enqueue(
                @$"ALTER TABLE {tableName.operation} ADD COLUMN extendednotes TEXT NOT NULL DEFAULT ""{{}}""",
                []);

            // SESS-11 [0] User password lock count
            q.enqueue(
                @$"ALTER TABLE {tableName.user} ADD COLUMN loginfails INTEGER DEFAULT {0}",
                []);

            // Inserting rather than updating means this step relies on the "password-lock-count"
            // key not yet existing, because setup_skey is a unique index.
            q.enqueue(
                @$"INSERT INTO {tableName.setup} VALUES(@k, @v)",
                [p("@k", "password-lock-count"), p("@v", "-1") ]);

            // Moves the stored version to 5, so a later update call skips every step.
            q.enqueue(
                @$"UPDATE {tableName.setup} SET sval = @v WHERE skey = ""db-version""",
                [p("@k", "db-setup"), p("@v", 5) ]);
            // -----------------------------------------------------------

        }

        /// <summary>
        /// Version 4 step: records machine, local path and OS user on each operation, with
        /// "unavailable" filled in for existing rows, and deletes users whose usertype is
        /// "SysAdmin".
        /// </summary>
        public static void dbinit_v3(DBCommandQueue q)
        {
            // Session 10 [0]: host CFR metadata
            //
            // (0) Add OS awareness for operations
            q.enqueue(
                @$"ALTER TABLE {tableName.operation} ADD COLUMN machine TEXT NOT NULL DEFAULT ""unavailable""",
                []);
            q.enqueue(
                @$"ALTER TABLE {tableName.operation} ADD COLUMN localpath TEXT NOT NULL DEFAULT ""unavailable""",
                []);
            q.enqueue(
                @$"ALTER TABLE {tableName.operation} ADD COLUMN osuser TEXT NOT NULL DEFAULT ""unavailable""",
                []);
            // Session 10 [1]: SysAdmin
            //
            // (1) Remove the SysAdmin users.
            q.enqueue(@$"DELETE FROM {tableName.user} WHERE usertype = ""SysAdmin""", []);

            // Sets the version to 4 after this step's schema changes have been queued.
            q.enqueue(
                @$"UPDATE {tableName.setup} SET sval = @v WHERE skey = ""db-version""",
                [p("@k", "db-setup"), p("@v", 4) ]);
            // -----------------------------------------------------------
        }

        /// <summary>
        /// Version 3 step, and the only one that needs the live connection: it reads the project
        /// list now, while its writes are only queued.
        /// </summary>
        public static void dbinit_v2(IDbConnection connection, DBCommandQueue q)
        {
            // Disable users but do not delete them
            q.enqueue(
                @$"ALTER TABLE {tableName.user} ADD COLUMN active INTEGER DEFAULT {1}",
                []);
            // For consistency and working "verb agreement", we should
            // generate much more consistent and coherent names for user
            // operations.
            q.enqueue(@$"UPDATE {tableName.operation} SET optype = @to WHERE optype = @from", [p("@to", "Create"), p("@from", "Add")]);
            // Every project starts at the Unassigned default; the loop below then overwrites each
            // one with the state inferred from its history.
            q.enqueue(
                @$"ALTER TABLE {tableName.project} ADD COLUMN pstate TEXT NOT NULL DEFAULT {GxPProjectState.Unassigned}",
                []);
            q.enqueue(
                @$"CREATE INDEX project_st ON {tableName.project} (pstate);",
                []);
            q.enqueue(
                @$"INSERT INTO {tableName.setup} VALUES(@k, @v)",
                [p("@k", "db-version"), p("@v", 3) ]);
            q.enqueue(
                @$"INSERT INTO {tableName.setup} VALUES(@k, @v)",
                [p("@k", "require-qc"), p("@v", "False") ]);
            // ToArray reads all ids before the loop starts, so no reader stays open while
            // inferState issues its own query on the same connection.
            foreach(string pid in CFRDB.readerSelect(CFRDB.command(
                connection, 
                @$"SELECT id FROM {tableName.project}", 
                null),
                r=>r.GetString(0)).ToArray()
            )
            {
                // inferState treats Add and Create alike, so the result is the same whether or not
                // the queued rename of Add to Create has already been applied.
                GxPProjectState s = Compat.Version14.Update.inferState(connection, pid);

                // Any project whose inferred state is a checked-out state stops the whole step
                // with an exception while the queue is still being built.
                if (GxPProject.checkedOutStates.Contains(s))
                    throw new NotSupportedException("Cannot update with active checkouts");
                
                q.enqueue(
                    @$"UPDATE {tableName.project} SET pstate = @newstate WHERE id = @pid", 
                    [p("newstate", s.ToString()), p("pid", pid)]);
            };

            // Records the upgrade in the audit log, stamped with the local machine, the Windows
            // user and the fixed vcuser "[admin]".
            DBAPIWrite.recordLogEvent(q, new GxPLogEvent {
                logaction = "UpdateDatabase", logcontent = "Update to version " + 3,
                machine = Environment.MachineName, timestamp = DateTime.Now,
                vcuser = "[admin]", winuser = Environment.UserName
            });
        }

        /// <summary>
        /// Creates the base tables and indexes and seeds default settings; every setting is stored
        /// as text, for example "-1" or "false".
        /// </summary>
        public static void dbinit_v1(DBCommandQueue q)
        {
            q.enqueue(
                @$"CREATE TABLE {tableName.user} (domain TEXT NOT NULL, name TEXT NOT NULL, hash TEXT NOT NULL, salt TEXT NOT NULL, permissions TEXT NOT NULL, usertype TEXT NOT NULL, passwordset INTEGER NOT NULL)",
                []);
            q.enqueue(
                @$"CREATE TABLE {tableName.project} (app TEXT NOT NULL, id TEXT NOT NULL, created INTEGER NOT NULL, name TEXT NOT NULL, createnotes TEXT NOT NULL)",
                []);
            q.enqueue(
                @$"CREATE TABLE {tableName.payload} (hash TEXT NOT NULL, id TEXT NOT NULL, timestamp INTEGER NOT NULL, user TEXT NOT NULL)",
                []);
            q.enqueue(
                @$"CREATE TABLE {tableName.operation} (optype TEXT NOT NULL, project TEXT NOT NULL, payload TEXT NOT NULL, notes TEXT NOT NULL, timestamp INTEGER NOT NULL, user TEXT NOT NULL)",
                []);
            q.enqueue(
                @$"CREATE TABLE {tableName.log} (vcuser TEXT NOT NULL, winuser TEXT NOT NULL, pcname TEXT NOT NULL, timestamp INTEGER NOT NULL, logaction TEXT NOT NULL, logcontent TEXT NOT NULL)",
                []);
            q.enqueue(
                @$"CREATE TABLE {tableName.setup}(skey TEXT NOT NULL, sval TEXT NOT NULL)",
                []);
            q.enqueue(@$"CREATE TABLE {tableName.oldpasswords}(user TEXT NOT NULL, hash TEXT NOT NULL, salt TEXT NOT NULL, timestamp INTEGER NOT NULL)", []);
            // Unique indexes on project id, setup key and payload id make duplicate inserts fail,
            // which the later setup INSERT statements depend on.
            q.enqueue(@$"CREATE UNIQUE INDEX project_id ON {tableName.project} (id);", []);
            q.enqueue(@$"CREATE UNIQUE INDEX setup_skey ON {tableName.setup} (skey);", []);
            q.enqueue(@$"CREATE INDEX op_project ON {tableName.operation} (project);", []);
            q.enqueue(@$"CREATE INDEX lg_stamp ON {tableName.log} (timestamp);", []);
            q.enqueue(@$"CREATE INDEX op_user ON {tableName.oldpasswords} (user);", []);
            q.enqueue(@$"CREATE UNIQUE INDEX payload_id ON {tableName.payload} (id);", []);
            q.enqueue(@$"CREATE INDEX project_cr ON {tableName.project} (created);", []);
            // Default values for the approval-comment and password-policy settings, which later
            // code reads back as text from the setup table.
            q.enqueue(@$"INSERT INTO {tableName.setup} VALUES(@k, @v)", [p("@k", "mandatory-approve-comment"), p("@v", "false")]);
            q.enqueue(@$"INSERT INTO {tableName.setup} VALUES(@k, @v)", [p("@k", "password-expire-days"), p("@v", "-1")]);
            q.enqueue(@$"INSERT INTO {tableName.setup} VALUES(@k, @v)", [p("@k", "password-min-length"), p("@v", "-1")]);
            q.enqueue(@$"INSERT INTO {tableName.setup} VALUES(@k, @v)", [p("@k", "password-require-mixedcase"), p("@v", "false")]);
            q.enqueue(@$"INSERT INTO {tableName.setup} VALUES(@k, @v)", [p("@k", "password-require-nonalpha"), p("@v", "false")]);
            q.enqueue(@$"INSERT INTO {tableName.setup} VALUES(@k, @v)", [p("@k", "password-prevent-repeats"), p("@v", "false")]);
        }
    }
}
