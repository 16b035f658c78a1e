namespace SyneVan;

/// One resolved changeover: the watch system and the time its changeovers start at.
public sealed record ResolvedChangeover(WatchSystemDefinition System, DateTime StartsAt);
