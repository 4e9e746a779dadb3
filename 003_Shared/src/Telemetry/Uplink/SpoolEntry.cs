namespace Shared.Telemetry.Uplink;

/// <summary>
/// A single spooled span batch: <paramref name="Id"/> is the backing file's name, stable across
/// restarts, so callers can re-find exactly the entries they were handed via
/// <see cref="TelemetrySpool.PeekOldestFirst"/> and call <see cref="TelemetrySpool.Remove"/>
/// without round-tripping the (potentially large) payload.
/// </summary>
public sealed record SpoolEntry(string Id, byte[] Payload);
