using System.ComponentModel;
using System.Dynamic;
using System.Runtime.CompilerServices;

namespace CALTADEX.Kit;

/// <summary>
/// A key/value bag used as a DataContext: each key reads as a property in bindings (through
/// DynamicObject), and every write raises PropertyChanged with the key as property name.
/// </summary>
public class TLDict : DynamicObject, INotifyPropertyChanged
{
    readonly Dictionary<string, object?> _values = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public TLDict() { }

    /// <summary>
    /// Each public property of values becomes a key of the same name.
    /// </summary>
    public TLDict(object values)
    {
        foreach (var p in values.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            _values[p.Name] = p.GetValue(values);
    }

    public dynamic? this[object key]
    {
        get => _values.TryGetValue(key.ToString()!, out var v) ? v : null;
        set
        {
            _values[key.ToString()!] = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key.ToString()));
        }
    }

    public T objectForKey<T>([CallerMemberName] string key = "") => _values.TryGetValue(key, out var v) && v is T t ? t : default!;

    public T? valueForKey<T>(string key) where T : struct => _values.TryGetValue(key, out var v) && v is T t ? t : null;

    public override IEnumerable<string> GetDynamicMemberNames() => _values.Keys;

    public override bool TryGetMember(GetMemberBinder binder, out object? result)
    {
        result = this[binder.Name];
        return true;
    }

    public override bool TrySetMember(SetMemberBinder binder, object? value)
    {
        this[binder.Name] = value;
        return true;
    }
}
