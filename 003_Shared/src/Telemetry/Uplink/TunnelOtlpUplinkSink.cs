/*
 * Encodes exported activities as OTLP/JSON payloads, holds them in a bounded in-memory queue, and
 * posts them to one of the collector targets the delegate currently returns. Each export and a
 * periodic timer start FlushNowAsync, which a one-slot semaphore keeps from overlapping; a call
 * made while a flush runs simply returns. A flush first retries the target that last succeeded,
 * then tries the others in order. Each drain sends the disk spool oldest-first before the memory
 * queue and stops at the first failed send, so unsent payloads stay queued. Queue overflow moves
 * the oldest payload to the spool, as does disposal for whatever is left. Metrics are ignored.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using Shared.Debug;

namespace Shared.Telemetry.Uplink;

/// <summary>
/// Telemetry sink that forwards spans to an OpenTelemetry collector over HTTP as OTLP/JSON. Fail-safe by design - never throws;
/// in-memory overflow and entries left at disposal go to a disk spool that is drained once a target is reachable again.
/// </summary>
[SuppressMessage("Maintainability", "MA0051:Method is too long", Justification = "Barely at the limit")]
public sealed class TunnelOtlpUplinkSink : ITelemetryDataSink, IAsyncDisposable
{
    private const int SpoolDrainBatchSize = 100;
    private static readonly TimeSpan DefaultFlushInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Target of the last fully successful drain, tried first on the next flush. It is cleared when
    /// no targets are offered or an unexpected error occurs.
    /// </summary>
    private OtlpCollectorTarget? _storedTarget;
    private readonly Func<IList<OtlpCollectorTarget>> _getCurrentEndpoint;
    private readonly TelemetrySpool _spool;
    private readonly HttpClient _httpClient;
    private readonly Lock _bufferLock = new();
    private readonly Queue<byte[]> _buffer = new();
    private readonly int _maxInMemoryEntries;
    private readonly Timer _timer;
    /// <summary>
    /// One-slot gate so at most one flush runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);

    public TunnelOtlpUplinkSink(Func<IList<OtlpCollectorTarget>> getCurrentEndpoint, TelemetrySpool spool, HttpClient httpClient, TimeSpan? flushInterval = null, int maxInMemoryEntries = 200)
    {
        ArgumentNullException.ThrowIfNull(getCurrentEndpoint);
        ArgumentNullException.ThrowIfNull(spool);
        ArgumentNullException.ThrowIfNull(httpClient);
        if (maxInMemoryEntries <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxInMemoryEntries), "Must be greater than zero.");

        _getCurrentEndpoint = getCurrentEndpoint;
        _spool = spool;
        _httpClient = httpClient;
        _maxInMemoryEntries = maxInMemoryEntries;
        var interval = flushInterval ?? DefaultFlushInterval;
        // Fires first after one interval and then every interval; each tick starts a flush without
        // awaiting it.
        _timer = new Timer(_ => TriggerBackgroundFlush(), null, interval, interval);
    }

    public void OnActivitiesExported(IReadOnlyList<Activity> activities)
    {
        try
        {
            byte[] payload;
            try
            {
                // If encoding fails, the batch is dropped before anything is buffered.
                payload = OtlpJsonEncoder.EncodeTraceExportRequest(activities);
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to encode a batch of {activities.Count} exported activities as OTLP; dropping it: {ex.Message}");
                return;
            }

            BufferForDelivery(payload);
            TriggerBackgroundFlush();
        }
        catch (Exception ex)
        {
            Log.Warn($"Unexpected error handling exported activities in {nameof(TunnelOtlpUplinkSink)}: {ex.Message}");
        }
    }

    public void OnMetricsExported(IReadOnlyList<MetricSnapshot> metrics)
    {
    }

    public async Task FlushNowAsync()
    {
        // A zero wait does not block: if a flush is already running this call returns. That
        // running flush keeps draining the memory queue until it is empty, and the next tick
        // covers anything it misses.
        if (!await _flushGate.WaitAsync(0).ConfigureAwait(false))
            return;

        try
        {
            try
            {
                IList<OtlpCollectorTarget> targets = _getCurrentEndpoint();

                if (targets.Count == 0)
                {
                    _storedTarget = null;
                    Log.Debug("No OTLP collector endpoint is currently available; skipping flush.");
                    return;
                }

                // Staying on a working target avoids rotating endpoints on every flush.
                if (await TryDrainStoredTargetAsync(targets).ConfigureAwait(false))
                    return;

                var lastTarget = _storedTarget;
                _storedTarget = null;

                // Tries the remaining candidates in list order, skipping the target just tried,
                // and keeps the first one that drains completely.
                foreach (var target in targets.Where(t => t != lastTarget))
                {
                    if (await DrainAsync(target).ConfigureAwait(false))
                    {
                        _storedTarget = target;
                        return;
                    }
                }

                Log.Debug($"No reachable OTLP collector endpoint out of {targets.Count} candidate(s); skipping flush.");
            }
            catch (Exception ex)
            {
                _storedTarget = null;
                Log.Warn($"Unexpected error while flushing the OTLP uplink: {ex.Message}");
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    private async Task<bool> TryDrainStoredTargetAsync(IList<OtlpCollectorTarget> targets)
    {
        if (_storedTarget is null)
            return false;

        // A stored target that is still offered is tried again. One that has disappeared from the
        // list falls through to rotation.
        if (targets.Contains(_storedTarget))
            return await DrainAsync(_storedTarget).ConfigureAwait(false);

        var address = Log.IsDebugEnabled ? $" {_storedTarget.Host}:{_storedTarget.Port}" : string.Empty;
        Log.Info($"Stored OTLP collector{address} is no longer among the {targets.Count} current candidate(s) " +
                 "- likely removed or replaced by an entitlement update; rotating.");

        return false;
    }

    private async Task<bool> DrainAsync(OtlpCollectorTarget target)
    {
        try
        {
            var result = await DrainSpoolAsync(target).ConfigureAwait(false);
            // The spool goes first so older payloads reach the collector before newer ones; if any
            // spool send fails, the memory queue is not touched.
            if (!result)
                return false;
            return await DrainMemoryAsync(target).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn(Log.IsDebugEnabled
                ? $"Unexpected error draining the OTLP uplink to {target.Host}:{target.Port}: {ex.Message}"
                : $"Unexpected error draining the OTLP uplink: {ex.Message}");
            return false;
        }
    }

    private void BufferForDelivery(byte[] payload)
    {
        byte[]? overflow = null;
        using (_bufferLock.EnterScope())
        {
            // Keeps the queue at `_maxInMemoryEntries`; with the default of 200, the 201st payload
            // pushes the oldest one out to the spool. The spool write happens after the lock is
            // released.
            if (_buffer.Count >= _maxInMemoryEntries)
                overflow = _buffer.Dequeue();

            _buffer.Enqueue(payload);
        }

        if (overflow is not null)
            _spool.Enqueue(overflow);
    }

    private void TriggerBackgroundFlush()
    {
        // Fire-and-forget; FlushNowAsync catches and logs its own errors.
        _ = FlushNowAsync();
    }

    private async Task<bool> DrainSpoolAsync(OtlpCollectorTarget target)
    {
        IReadOnlyList<SpoolEntry> entries;
        do
        {
            // Peek leaves entries in the spool, and each one is removed only after its send
            // succeeds, so a failure keeps it for the next flush. A full batch means more may
            // remain; for example, 250 entries are sent as 100, 100, then 50, and the short batch
            // ends the loop.
            entries = _spool.PeekOldestFirst(SpoolDrainBatchSize);
            if (entries.Count == 0)
                return true;

            foreach (var entry in entries)
            {
                if (!await SendAsync(target, entry.Payload).ConfigureAwait(false))
                    return false;

                _spool.Remove(entry.Id);
            }
        }
        while (entries.Count >= SpoolDrainBatchSize);

        return true;
    }

    private async Task<bool> DrainMemoryAsync(OtlpCollectorTarget target)
    {
        while (true)
        {
            byte[]? oldest;
            using (_bufferLock.EnterScope())
                oldest = _buffer.Count > 0 ? _buffer.Peek() : null;

            if (oldest is null)
                return true;

            if (!await SendAsync(target, oldest).ConfigureAwait(false))
                return false;

            using (_bufferLock.EnterScope())
            {
                // While the send was awaited, overflow may already have moved this payload to the
                // spool. It is removed only if it is still at the head, which keeps a different
                // payload from being dropped by mistake.
                if (_buffer.Count > 0 && ReferenceEquals(_buffer.Peek(), oldest))
                    _buffer.Dequeue();
            }
        }
    }

    private async Task<bool> SendAsync(OtlpCollectorTarget target, byte[] payload)
    {
        try
        {
            using var content = new ByteArrayContent(payload);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // Posts to plain http at `/v1/traces` on the target's host and port.
            var baseAddress = new UriBuilder("http", target.Host, target.Port, "/v1/traces").Uri;
            using var response = await _httpClient.PostAsync(baseAddress, content).ConfigureAwait(false);
            // A non-success status counts as a failed send, which stops the current drain and
            // keeps the payload.
            if (!response.IsSuccessStatusCode)
            {
                Log.Warn(Log.IsDebugEnabled
                    ? $"An OTLP trace export request to {target.Host}:{target.Port} with payload size {payload.Length} was rejected with status {(int)response.StatusCode}"
                    : $"An OTLP trace export with payload size {payload.Length} was rejected with status {(int)response.StatusCode}");
                return false;
            }

            if (Log.IsDebugEnabled)
                Log.Debug($"Sent an OTLP trace export request to {target.Host}:{target.Port} with payload size {payload.Length}");
            else
                Log.Info($"Sent an OTLP trace export with payload size {payload.Length}");

            return true;
        }
        catch (Exception ex)
        {
            Log.Warn(Log.IsDebugEnabled
                ? $"Failed to send an OTLP trace export request to {target.Host}:{target.Port}: {ex.Message}"
                : $"Failed to send an OTLP trace export request: {ex.Message}");
            return false;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Stops new timer-driven flushes; a flush already running is not awaited.
        _timer.Dispose();

        List<byte[]> remaining;
        using (_bufferLock.EnterScope())
        {
            remaining = [.. _buffer];
            _buffer.Clear();
        }

        // Whatever is still in memory is moved to the spool outside the lock, to be drained by a
        // later sink that uses the same spool.
        foreach (var payload in remaining)
            _spool.Enqueue(payload);

        return ValueTask.CompletedTask;
    }
}
