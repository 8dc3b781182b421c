using System;
using System.Linq;
using System.Xml.Linq;

namespace CALTADEX.IO;

/// <summary>
/// Settings kept in one XML file: string values by key (get/set), and whole elements that callers
/// read and rewrite under the same root (userSettings/writeUserSettings). Every write saves the file.
/// </summary>
public class Def(string path)
{
    XElement load()
    {
        try { return XElement.Load(path); }
        catch { return new XElement("settings"); }   // absent, empty (just touched) or unreadable
    }

    public string? get(string key) =>
        load().Elements("value").FirstOrDefault(e => (string?)e.Attribute("key") == key)?.Value;

    public void set(string key, string? value) => writeUserSettings(xml =>
    {
        xml.Elements("value").Where(e => (string?)e.Attribute("key") == key).Remove();
        if (value != null) xml.Add(new XElement("value", new XAttribute("key", key), value));
        return xml;
    });

    public T userSettings<T>(Func<XElement, T> read) => read(load());

    public void writeUserSettings(Func<XElement, XElement> write) => write(load()).Save(path);
}
