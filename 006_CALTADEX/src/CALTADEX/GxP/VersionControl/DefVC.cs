/*
 * Holds per-user and per-machine configuration access for the version-control client. Machine
 * settings come from one config file under the shared application-data folder, with defaults for
 * missing keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using CALTADEX.f;
using CALTADEX.Kit;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

using TLACSUI;

using handy = TLACSUI.handy;



namespace CALTADEX.GxP.VersionControl {
    public static class DefVC {
        /// <summary>
        /// Returns a new UserDefs on every call, so callers share no state through it.
        /// </summary>
        public static UserDefs user(string user) => new UserDefs(user);

        public static Dictionary<K, V> ToDictionary<K, V>(this IEnumerable<KeyValuePair<K, V>> pairs)
            where K : notnull {
            var dict = new Dictionary<K, V>();
            foreach (var kvp in pairs) {
                // Add throws on a repeated key, so duplicate pairs fail instead of overwriting.
                dict.Add(kvp.Key, kvp.Value);
            }
            return dict;
        }
        
    }

    public static class MachineDefs {
        public static readonly Def def = new Def(Path.Combine(new [] {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuanoRel",
            "GxP",
            "Client",
            "vc.cfg"
        }));

        public static string lastLogin {
            // A missing entry reads as an empty string, and a missing url falls back to a built-in
            // default address.
            get => def.get("lastLoginUser") ?? "";
            set => def.set("lastLoginUser", value);
        }

        public static string url {
            get => def.get("url") ?? "http://localhost:17080/";
            set => def.set("url", value);
        }
    }
}
