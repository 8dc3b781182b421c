/*
 * Keeps client settings in config files under a shared GxP client folder, each read and written
 * through a Def. UserDefs uses one file per user, named from the sanitised user name. It holds the
 * working folder, saved filters as XML under a "filters" element, the active filter name,
 * per-collection expanded flags, and a read-only legacy map from payload IDs to folders.
 * MachineDefs uses one machine-wide file for the last login, the AD-login flag and the server URL,
 * each with a default when unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CALTADEX.f;
using CALTADEX.GxP.Lib;
using CALTADEX.IO;

namespace CALTADEX.GxP.Client
{
    public static class DefVC
    {
        public static UserDefs user(string user) => new UserDefs(user);

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so repeated keys fail instead of overwriting.
        /// </summary>
        public static Dictionary<K, V> ToDictionary<K, V>(this IEnumerable<KeyValuePair<K, V>> pairs)
        {
            Dictionary<K, V> dict = new Dictionary<K, V>();
            foreach (var pair in pairs)
            {
                dict.Add(pair.Key, pair.Value);
            }
            return dict;
        }
    }



    public class UserDefs
    {
        public readonly Def def;

        public UserDefs(string user)
        {
            def = new Def(Path.Combine(FileLocation.sharedFolder("QuanoRel", "GxP", "Client").touch($"user-{FS.sanitiseFilename(user)}.cfg")));
        }

        /// <summary>
        /// Falls back to a folder under the system temp path when no value is stored.
        /// </summary>
        public DirectoryInfo workingFolder { get => new DirectoryInfo(def.get(nameof(workingFolder)) ?? defaultWorkingFolder); set => def.set(nameof(workingFolder), value.FullName); }

        static readonly string defaultWorkingFolder = Path.Combine(Path.GetTempPath(), "gxp-working-folder");



        public void user_setFilters(IEnumerable<Filter> filters)
        {
            // An existing filters element is emptied and refilled, so the saved list always
            // replaces the previous one.
            def.writeUserSettings((xml) =>
            {
                XElement e = xml.Element("filters");
                if (e == null)
                {
                    e = new XElement("filters");
                    xml.Add(e);
                }
                else
                {
                    e.RemoveAll();
                }
                foreach (Filter f in filters)
                {
                    e.Add(Filters.xml(f));
                }
                return xml;
            });
        }
        public IEnumerable<Filter> user_filters()
        {
            // Gives null when no filters element exists. Elements are converted lazily as the
            // result is enumerated.
            return def.userSettings((xml) =>
            {
                var e = xml.Element("filters");
                if (e == null) return null;
                var elements = e.Elements();
                if (elements == null) return null;
                return elements.Select(Filters.filter);
            });
        }


        public string activeFilter() => def.get("filter");
        public void setActiveFilter(string filter) => def.set("filter", filter);


        public void setFunctionsExpanded(string collection, bool expanded) => def.set($"expanded-{collection}", expanded.ToString());
        /// <summary>
        /// A missing or unparseable value counts as expanded. Values are stored via bool.ToString,
        /// which TryParse reads back.
        /// </summary>
        public bool getFunctionExpanded(string collection)
        {
            if (bool.TryParse(def.get($"expanded-{collection}"), out var flag))
            {
                return flag;
            }
            return true;
        }



        public DirectoryInfo DEPRECATED_user_localPayload(string payloadID)
        {
            // Builds a payload-to-folder map from the "localcopies" element, or an empty map when
            // it is absent. An entry without either attribute throws, and a repeated payload
            // throws in ToDictionary.
            var m = def.userSettings((xml) =>
            {
                XElement e = xml.Element("localcopies");
                return e?.Elements()?.Select(f => new KeyValuePair<string, string>(f.Attribute("payload").Value, f.Attribute("folder").Value))?.ToDictionary();
            }) ?? new Dictionary<string, string>();
            // A null or unknown payload ID gives null rather than a folder.
            if (payloadID == null) return null;
            if (!m.ContainsKey(payloadID)) return null;
            return new DirectoryInfo(m[payloadID]);
        }
    }

    public static class MachineDefs
    {
        public readonly static Def def = new Def(FileLocation.sharedFolder("QuanoRel", "GxP", "Client").touch("vc.cfg"));

        public static string lastLogin { get => def.get("lastLoginUser") ?? ""; set => def.set("lastLoginUser", value); }
        /// <summary>
        /// Only the exact stored text "yes" counts as true.
        /// </summary>
        public static bool loginUsingAD { get => (def.get("adlogin") ?? "") == "yes"; set => def.set("adlogin", value ? "yes" : "no"); }
        public static string url { get => def.get(nameof(url)) ?? "http://localhost:17080/"; set => def.set(nameof(url), value); }
    }
}
