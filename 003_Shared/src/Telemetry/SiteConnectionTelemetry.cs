using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Telemetry;

/// <summary>
/// Tracks per-site gateway sign-in spans. All state access goes through _lock; spans are built and
/// tagged outside it so listeners never run under the lock.
/// </summary>
public sealed class SiteConnectionTelemetry
{
    private readonly ProfileTelemetryActivityFactory _activityFactory;
    private readonly Dictionary<string, SiteTraceState> _siteTraceStateById = new();
    private readonly object _lock = new();

    internal SiteConnectionTelemetry(ProfileTelemetryActivityFactory activityFactory)
    {
        _activityFactory = activityFactory;
    }

    private sealed record SiteTraceState(
        string? SigninId,
        string? LastReportedTraceParent,
        string? GatewaySigninId,
        Activity? GatewayActivity = null);

    /// <summary>
    /// Returns a span ID linking to the gateway's evsatix.signin.gateway trace
    /// for the given site, or null if no gateway connection is in progress.
    /// </summary>
    public string? GetSpanIdForSite(string siteId, string? signinId, string? traceParent)
    {
        lock (_lock)
        {
            // A missing site yields null state, and a fresh record is created below.
            var state = _siteTraceStateById.TryGetValue(siteId, out var s) ? s : null;

            // Existing activity still active — just update the signinId and return its span ID
            if (state?.GatewayActivity is { } existing)
            {
                // The held activity keeps its span ID, so repeated calls return the same link and
                // only the sign-in ID changes.
                _siteTraceStateById[siteId] = state with { SigninId = signinId };
                return existing.SpanId.ToHexString();
            }

            // Start a new client-side link activity from the gateway's traceparent
            Activity? linkActivity = null;
            // A null or malformed traceparent leaves linkActivity null, and null is stored, so a
            // later call tries again.
            if (traceParent is not null && TryParseTraceParent(traceParent, out var context))
            {
                linkActivity = _activityFactory.StartActivity("evsatix.signin.gateway", context, ActivityKind.Client);
            }

            // Overwriting GatewayActivity here drops any reference to an earlier one; that one was
            // null on this path.
            _siteTraceStateById[siteId] = state is null
                ? new SiteTraceState(signinId, null, null, linkActivity)
                : state with { SigninId = signinId, GatewayActivity = linkActivity };
            return linkActivity?.SpanId.ToHexString();
        }
    }

    /// <summary>
    /// Disposes outstanding tray-side gateway spans.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            // Open gateway spans end here, so none stays open after state is cleared.
            foreach (var state in _siteTraceStateById.Values)
            {
                state.GatewayActivity?.Dispose();
            }

            _siteTraceStateById.Clear();
        }
    }

    /// <summary>
    /// Drops state for sites that are no longer in the current site list.
    /// </summary>
    public void PruneSitesNotIn(IEnumerable<string> currentSiteIds)
    {
        // Built outside the lock so enumerating the caller's sequence never runs while holding it.
        var keep = new HashSet<string>(currentSiteIds);
        lock (_lock)
        {
            // ToList snapshots the keys because removing while enumerating the dictionary would
            // throw.
            foreach (var removed in _siteTraceStateById.Keys.Where(id => !keep.Contains(id)).ToList())
            {
                _siteTraceStateById[removed].GatewayActivity?.Dispose();
                _siteTraceStateById.Remove(removed);
            }
        }
    }

    public void ReportSiteStatus(string siteId, SiteStatus status)
    {
        if (string.IsNullOrEmpty(status.TraceParent))
        {
            return;
        }

        // A disconnect counts as a failure only when it carries a real error code; None means a
        // deliberate or clean disconnect.
        var isFailure = status.SiteState == SiteState.Disconnected && status.VpnErrorCode != VpnErrorCode.None;

        // Skip benign disconnects and steady-state updates — only genuine connects,
        // real failures, and actual transitions (new gateway traceParent) are emitted.
        if (status.SiteState == SiteState.Disconnected && !isFailure)
        {
            return;
        }

        SiteTraceState? existing;
        lock (_lock)
        {
            _siteTraceStateById.TryGetValue(siteId, out existing);
            // The same traceparent already reported means nothing changed, so duplicate status
            // pushes emit no span.
            if (existing?.LastReportedTraceParent == status.TraceParent)
            {
                return;
            }
        }

        // A new gateway traceparent within an active epoch is a reconnect (resource
        // move) or a recovery from a failed attempt — new signin.id + reconnect marker.
        var isReconnect = !string.IsNullOrEmpty(status.PreviousTraceParent);

        // The existing snapshot is read outside the lock; a concurrent call for the same site
        // could pass the same check, so later steps re-read current state before writing.
        Activity? span;

        // Fast path: the initial connect reuses the gateway activity returned by GetSpanIdForSite.
        if (!isReconnect && existing?.GatewayActivity is { } existingActivity)
        {
            // This activity was started in GetSpanIdForSite and is still open; it is disposed at
            // the end of this method.
            span = existingActivity;

            // Restart the span's clock now; the child timings move it below.
            span.SetStartTime(DateTime.UtcNow);
        }
        else if (TryParseTraceParent(status.TraceParent, out var context))
        {
            // Fallback: no gateway activity is held for the site. Restart from the traceparent context.
            span = _activityFactory.StartActivity("evsatix.signin.gateway", context, ActivityKind.Client);
        }
        else
        {
            Log.Warn($"Dropping site status for '{siteId}': malformed traceparent '{status.TraceParent}'.");
            return;
        }

        if (span is null)
        {
            Log.Debug($"Dropping site status for '{siteId}': no telemetry listener attached.");
            return;
        }

        // A reconnect gets a fresh sign-in ID; the first connect reuses the one recorded by
        // GetSpanIdForSite, which may be null.
        var signinId = isReconnect ? Guid.NewGuid().ToString() : existing?.SigninId;

        lock (_lock)
        {
            _siteTraceStateById.TryGetValue(siteId, out var current);
            // Prefer state written since the earlier read so fields set concurrently, such as
            // SigninId, are not lost.
            var baseState = current ?? existing ?? new SiteTraceState(null, null, null, null);
            // The span is ended below, so it is no longer held; a later GetSpanIdForSite call
            // starts a new one.
            _siteTraceStateById[siteId] = baseState with
            {
                LastReportedTraceParent = status.TraceParent,
                GatewaySigninId = signinId,
                GatewayActivity = ReferenceEquals(baseState.GatewayActivity, span) ? null : baseState.GatewayActivity,
            };
        }

        span.SetTag("evsatix.site.id", siteId);
        if (status.GatewayName is not null)
        {
            span.SetTag("evsatix.appliance.id", status.GatewayName);
        }

        if (signinId is not null)
        {
            span.SetTag(StratusTelemetry.SigninIdTagKey, signinId);
        }

        if (isReconnect)
        {
            // Links this attempt to the sign-in ID of the previously reported gateway span.
            span.SetTag("evsatix.signin.previous_id", existing?.GatewaySigninId);
            if (!string.IsNullOrEmpty(status.ReconnectReason))
            {
                span.SetTag("evsatix.signin.reconnect_reason", status.ReconnectReason);
            }
        }

        // Each phase is optional; a skipped phase returns null and does not affect the parent
        // bounds.
        var dnsBounds = EmitTimingChild(span, "evsatix.signin.name_resolution",
            status.Timings?.DnsStartTimeMs, status.Timings?.DnsDurationMs);
        var tcpBounds = EmitTimingChild(span, "evsatix.signin.tcp_connect",
            status.Timings?.TcpStartTimeMs, status.Timings?.TcpDurationMs);
        var tlsBounds = EmitTimingChild(span, "evsatix.signin.tls_handshake",
            status.Timings?.TlsStartTimeMs, status.Timings?.TlsDurationMs);

        // Snap the parent gateway span to the earliest and latest child phases so
        // it fully contains its children.
        BackdateToChildBounds(span, dnsBounds, tcpBounds, tlsBounds);

        if (isFailure)
        {
            span.SetTag("evsatix.signin.result", "failure");
            span.SetTag(
                "evsatix.signin.details",
                status.Error ?? status.VpnErrorCode.ToString());
            // The status description is trimmed to one line of at most 200 characters, while the
            // details tag keeps the full error.
            span.SetStatus(
                ActivityStatusCode.Error,
                StratusTelemetry.SanitizeStatusDescription(status.Error) ?? status.VpnErrorCode.ToString());
        }
        else
        {
            span.SetTag("evsatix.signin.result", "success");
            span.SetStatus(ActivityStatusCode.Ok);
        }

        // Disposing ends the span and hands it to export; its end time may already have been set
        // from the child bounds.
        span.Dispose();
    }

    /// <summary>
    /// Emits a synthetic child span representing one gateway-side phase (DNS, TCP, TLS).
    /// Timestamps are Unix-epoch milliseconds, converted to UTC <see cref="DateTime"/> for activity
    /// start/end. Skipped when the start timestamp is missing or zero or the duration is missing.
    /// Returns the phase's start/end bounds (or null when skipped) so the caller can resize the
    /// parent gateway span to fully contain its children.
    /// </summary>
    private (DateTime Start, DateTime End)? EmitTimingChild(Activity parent, string name, ulong? startTimeMs, ulong? durationMs)
    {
        // A zero start time is treated as "not measured". A zero duration is still emitted, as an
        // instant phase.
        if (startTimeMs is null or 0 || durationMs is null)
        {
            return null;
        }

        var start = EpochMillisecondsToUtc(startTimeMs.Value);
        // Example: start 1,700,000,000,000 ms with duration 250 ms ends at 1,700,000,000,250 ms
        // after the epoch.
        var end = EpochMillisecondsToUtc(startTimeMs.Value + durationMs.Value);

        // A null child means no listener is sampling it, but the bounds are still returned so the
        // parent gets resized.
        var child = _activityFactory.StartActivity(name, parent.Context);
        if (child is not null)
        {
            child.SetStartTime(start);
            child.SetEndTime(end);
            child.SetStatus(ActivityStatusCode.Ok);
            child.Dispose();
        }

        return (start, end);
    }

    /// <summary>
    /// Widens or narrows the gateway span to [earliest child start, latest child end]. With no
    /// children it is left unchanged.
    /// </summary>
    private static void BackdateToChildBounds(Activity gateway, params (DateTime Start, DateTime End)?[] childBounds)
    {
        DateTime? earliest = null;
        DateTime? latest = null;
        foreach (var bounds in childBounds)
        {
            if (bounds is not { } b)
            {
                continue;
            }
            if (earliest is null || b.Start < earliest)
            {
                earliest = b.Start;
            }
            if (latest is null || b.End > latest)
            {
                latest = b.End;
            }
        }

        if (earliest is { } e)
        {
            gateway.SetStartTime(e);
        }

        if (latest is { } l)
        {
            gateway.SetEndTime(l);
        }
    }

    /// <summary>
    /// Converts a UTC Unix-epoch millisecond timestamp to a <see cref="DateTime"/> suitable
    /// for <see cref="Activity.SetStartTime"/> / <see cref="Activity.SetEndTime"/>.
    /// </summary>
    private static DateTime EpochMillisecondsToUtc(ulong epochMs)
        => DateTime.UnixEpoch.AddMilliseconds(epochMs);

    /// <summary>
    /// Accepts only version-00 W3C traceparents in the form version-traceid-spanid-flags. Only the
    /// flag value "01" counts as sampled; any other value clears it.
    /// </summary>
    private static bool TryParseTraceParent(string traceParent, out ActivityContext context)
    {
        context = default;

        var parts = traceParent.Split('-');
        if (parts.Length != 4 || parts[0] != "00")
        {
            return false;
        }

        try
        {
            // Wrong-length or non-hex IDs throw ArgumentOutOfRangeException, which is reported as
            // a parse failure instead.
            var traceId = ActivityTraceId.CreateFromString(parts[1].AsSpan());
            var spanId = ActivitySpanId.CreateFromString(parts[2].AsSpan());
            var flags = parts[3] == "01" ? ActivityTraceFlags.Recorded : ActivityTraceFlags.None;

            context = new ActivityContext(traceId, spanId, flags, isRemote: true);
            return true;
        }
        catch (ArgumentOutOfRangeException ex)
        {
            Log.Debug($"Failed to parse traceparent '{traceParent}': {ex.Message}");
            return false;
        }
    }
}
