/*
 * Stores whether the EULA was accepted as a boolean acceptedEULA key in phrcfg.json under the
 * expanded %AppData% folder. Reading treats a missing file, unparsable JSON or a non-boolean value
 * as not accepted, and writing keeps any other keys already in the file.
 */
using SimpleJSON;

namespace CALTADEX.GxP;

public static class CYEULA
{
	public static string phrcfg()
	{
		return Path.Combine(Environment.ExpandEnvironmentVariables("%AppData%"), "phrcfg.json");
	}

	public static bool acceptedEULA()
	{
		try
		{
			JSONNode jSONNode = JSON.Parse(File.ReadAllText(phrcfg()))["acceptedEULA"];
			if (jSONNode.IsBoolean)
			{
				return jSONNode.AsBool;
			}
			return false;
		}
		catch
		{
			return false;
		}
	}

	public static void acceptEULA(bool accept)
	{
		JSONObject jSONObject = null;
		string text = phrcfg();
		try
		{
			jSONObject = (JSON.Parse(File.ReadAllText(text)) as JSONObject);
		}
		catch
		{
		}
		if (jSONObject == null)
		{
			jSONObject = new SimpleJSON.JSONObject();
		}
		jSONObject["acceptedEULA"] = accept;
		File.WriteAllText(text, jSONObject!.ToString());
	}
}
