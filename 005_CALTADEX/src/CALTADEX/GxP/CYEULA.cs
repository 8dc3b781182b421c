using System;
using System.IO;
using SimpleJSON;

namespace CALTADEX.GxP {

// Class providing convenient static functions to check and manage the EULA-accepted setting of the current user.

public static class CYEULA {

  public static string phrcfg() => Path.Combine(Environment.ExpandEnvironmentVariables("%AppData%"), "phrcfg.json");

  public static bool acceptedEULA() {
    try {
      var d = JSON.Parse(File.ReadAllText(phrcfg()));
      // The setting counts as accepted only when it is a JSON boolean set to true; a missing key,
      // another type, an unreadable file or bad JSON all read as false.
      return d["acceptedEULA"] is var v && v != null && v.IsBoolean && v.AsBool;
    } catch { return false; }
  }

  public static void acceptEULA(bool accept) {
    JSONObject o = null;
    var  p = phrcfg();
    // Existing settings are kept; if the file is missing or not a JSON object, a fresh object is
    // written with just this key.
    try { o = JSON.Parse(File.ReadAllText(p)) as JSONObject; } catch { }
    if (o == null) o = new();
    o["acceptedEULA"] = accept;
    File.WriteAllText(p, o.ToString());
  }
}}
