namespace CALTADEX.GxP.Client;

/// <summary>
/// One revision group of a history: its number, its first operation and the ones after it.
/// </summary>
public record RevisionGroup<A, B, C>(A revision, B first, C rest);

/// <summary>
/// One importable filter with its selected and enabled flags (the keys TLDict takes from it).
/// </summary>
public record ImportableFilter<A, B, C>(A filter, B selected, C enabled);
