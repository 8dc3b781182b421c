/*
 * Pairs an event name with an optional payload, and `m` builds one in a single call.
 */
namespace CALTADEX.StateKit.Deprecated {
    public sealed class StoreAction {
        public string eventName { get; set; }
        public object payload { get; set; }
        public static StoreAction m(string e, object? p = null) { return new() { eventName = e, payload = p }; }
    }
}
