/*
 * Creates, opens and upgrades the database file vc.db kept in a folder, wrapping its connection in
 * a DBAPI together with a payload store. init creates the file, its schema and the payload
 * subfolder. connect opens an existing file and compares its stored db-version setting with
 * SCHEMA_VERSION.N. update applies DBInit.update to a copy and then swaps that copy in, keeping
 * the old file as a backup. init and connect report failures as a status in
 * CFRBackendConnectResult; update lets exceptions reach its caller.
 */
using System;
using System.IO;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP {
   public static class CFRConnect {
      public readonly static string sqlFilename = "vc.db";

      /// <summary>
      /// A path starting with two backslashes gets two more prepended, so \\server\share\vc.db
      /// becomes \\\\server\share\vc.db inside the Data Source value.
      /// </summary>
      public static string connectionString(string dbfile) {
         if (dbfile.StartsWith(@"\\")) {
            dbfile = @"\\" + dbfile;
         }

         return "Data Source=" + dbfile;
      }

      /// <summary>
      /// Uses a payload store that does nothing, which is enough when only the database file is
      /// worked on, as update does.
      /// </summary>
      public static DBAPI directConnect(string file) {
         var conn = CFRDB.conn(connectionString(file));

         return new DBAPI(
              payloads: new NullPayloadAccess(),
                  conn: conn);
      }

      /// <summary>
      /// A missing folder is reported as FailCfrFolderNotFound and is not created here. Any
      /// exception after that point yields FailOther with the error attached and version -1.
      /// </summary>
      public static CFRBackendConnectResult init (string folder) {
         if (!Directory.Exists(folder)) {
            return new CFRBackendConnectResult {
               cfr = null,
               status = CFRConnectStatus.FailCfrFolderNotFound,
               error = null,
               version = -1
            };
         }
         try {
            var file = Path.Combine(folder, sqlFilename);
            CFRDB.touch(file);
            var conn = CFRDB.conn(connectionString(file));
            // The schema setup runs before the DBAPI is built, so the returned API sees an
            // initialised database.
            CFRDB.openRunClose(conn, DBInit.dbinit);

            var direct = new DBAPI(
                 payloads: new DBFSPayloads(folder: folder, archiveVolumes: Array.Empty<string>()),
                     conn: conn);

            // CreateDirectory succeeds when the folder already exists, so init can run again on an
            // existing store.
            Directory.CreateDirectory(Path.Combine(folder, DBFSPayloads.payloadFolder));

            return new CFRBackendConnectResult {
               cfr = direct,
               connection = conn,
               error = null,
               status = CFRConnectStatus.OK,
               version = SCHEMA_VERSION.N
            };
         } catch (Exception e) {
            return new CFRBackendConnectResult {
               cfr = null,
               error = e,
               status = CFRConnectStatus.FailOther,
               version = -1
            };
         }
      }

      /// <summary>
      /// The clone is named with the current tick count, so repeated updates get distinct names.
      /// File.Copy throws if vc.db is absent.
      /// </summary>
      public static void update(string folder) {
         var original = Path.Combine(folder, sqlFilename);
         var now = DateTime.Now;
         var nowTicks = now.Ticks.ToString();

         var clone = original + "." + nowTicks + ".update";

         File.Copy(original, clone);

         var tempConn = directConnect(clone);
         CFRDB.openRunClose(tempConn.connection, ()=> {
            DBInit.update(tempConn.connection);
         });

         // The original is renamed first, to vc.db.update-backup-yyyyMMdd-ticks, and only then
         // does the upgraded clone take its name. If the upgrade throws, neither move runs and the
         // original stays where it was.
         File.Move(original, original + string.Format(".update-backup-{0:yyyy}{0:MM}{0:dd}-{1}", now, nowTicks));
         File.Move(clone, original);
      }

      public static CFRBackendConnectResult connect(string folder, string[] archiveVolumes = null) {
         try {
            if (!Directory.Exists(folder)) {
               return new CFRBackendConnectResult {
                  status = CFRConnectStatus.FailCfrFolderNotFound,
                  error = null,
                  cfr = null,
                  version = -1
               };
            }

            var file = Path.Combine(folder, sqlFilename);

            if (!File.Exists(file)) {
               return new CFRBackendConnectResult {
                  status = CFRConnectStatus.FailNoSqlFile,
                  error = null,
                  cfr = null,
                  version = -1
               };
            }

            var conn = CFRDB.conn(connectionString(file));
            var api = new DBAPI(
               payloads: new DBFSPayloads(folder, archiveVolumes),
                     conn: conn);

            try {
               // A null db-version value is read as -1, which fails the version check. A
               // non-numeric value makes int.Parse throw, which is reported as FailOther with the
               // API still returned.
               var version = int.Parse(CFRDB.open(conn, () => DBAPIRead.setupValue(api.connection, "db-version")) ?? "-1");

               if (version != SCHEMA_VERSION.N) {
                  // On a version mismatch, the API and connection are still returned alongside the
                  // version that was actually stored.
                  return new CFRBackendConnectResult {
                     cfr = api,
                     connection = conn,
                     error = null,
                     status = CFRConnectStatus.FailInvalidDbVersion,
                     version = version
                  };
               }

               return new CFRBackendConnectResult {
                  cfr = api,
                  connection = conn,
                  error = null,
                  status = CFRConnectStatus.OK,
                  version = version
               };
            } catch (Exception e) {
               return new CFRBackendConnectResult {
                  cfr = api,
                  connection = conn,
                  status = CFRConnectStatus.FailOther,
                  error = e,
                  version = -1
               };
            }
         } catch (Exception e) {
            // Catches failures from building the connection or the API, when no API exists yet to
            // return.
            return new CFRBackendConnectResult {
               status = CFRConnectStatus.FailOther,
               cfr = null,
               connection = null,
               error = e,
               version = -1
            };
         }
      }
   }
}
