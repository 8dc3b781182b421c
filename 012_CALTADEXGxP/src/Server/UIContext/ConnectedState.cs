using System.Linq;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.Comms;

namespace CALTADEX.GxP.Server.UIContext
{
    /// <summary>
    /// Helper functions, output from which is passed to a 'Connected' record-type, which functions as a context passed into UI components.
    /// </summary>
    public static class ConnectedState
    {
        /// <summary>Returns updated Connected record, by passing in a raw DBAPI object.</summary>
        public static Connected updateWithConfig(DBAPI cfr) =>
            updateWithConfig(
                new Connected(
                    cfr: cfr,
                    showInactiveUsers: false,
                    serverConfig: null,
                    setup: null,
                    users: null));

        /// <summary>Returns updated Connected record, making DB calls to get current data as required.</summary>
        public static Connected updateWithConfig(Connected instate)
        {
            // The incoming record is reused through a with-expression, so its cfr and
            // showInactiveUsers carry over unchanged; only the four fields set below are replaced.
            var cfr = instate.cfr;

            // refresh config data 
            var serverConfig = Config.read(System.IO.Path.Combine(cfr.secureFolder.secureFolder, "server.config"));

            var users = DBAPIRead.users(cfr.connection).ToArray();
            var setup = DBAPIRead.setup(cfr.connection);
            // Inactive users are filtered after the full read, so the database query stays the
            // same whichever way the screen is toggled.
            if (!instate.showInactiveUsers)
                users = users.Where(u => u.active).ToArray();


            // The server instance is taken from AppState on every refresh, not kept from the
            // incoming record.
            return instate with
            {
                serverConfig = serverConfig,
                setup = setup,
                users = users,
                server = AppState.server
            };
        }
    }
}
