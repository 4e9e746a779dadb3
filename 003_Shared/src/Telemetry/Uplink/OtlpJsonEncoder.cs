using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Utility.Version;

namespace Shared.Telemetry.Uplink;

/// <summary>
/// Encodes captured <see cref="Activity"/> spans as an OTLP/HTTP JSON trace-export request body
/// (<c>ExportTraceServiceRequest</c>) that Grafana Tempo's OTLP HTTP receiver accepts on
/// <c>/v1/traces</c>.
///
/// Hand-rolled rather than using <c>OpenTelemetry.Exporter.OpenTelemetryProtocol</c>'s built-in
/// exporter: that exporter is hard-wired to push through its own <c>ExportClient</c> pipeline,
/// whereas this client already has a single authenticated SSL ingress/egress path
/// (<c>Helpers::SendReceive</c>). Building the request body directly lets the spans flow through
/// that same path unchanged.
///
/// The OTLP protobuf JSON mapping (per the OTLP JSON encoding spec) differs from idiomatic JSON in
/// two ways that Tempo actually cares about, both handled here:
///   - <c>traceId</c>/<c>spanId</c>/<c>parentSpanId</c> are lowercase hex strings, not base64
///   - 64-bit integer fields (<c>intValue</c>, the nanosecond timestamps) are JSON strings,
///     not numbers, because JavaScript numbers can't safely represent the full int64 range
/// </summary>
public static class OtlpJsonEncoder
{
	/// <summary>
	/// Fixed UTC reference for the nanosecond timestamps; its Ticks value is subtracted from every
	/// Activity tick count.
	/// </summary>
	private static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>Builds the full OTLP/HTTP JSON request body for a batch of spans.</summary>
	public static byte[] EncodeTraceExportRequest(IReadOnlyList<Activity> activities)
	{
		var spans = new JsonArray();
		foreach (var activity in activities)
		{
			spans.Add(EncodeSpan(activity));
		}

		// Read once per batch, so every span in this request shares one service.version.
		var application = ApplicationVersion.Current();
		// One resourceSpans entry holding one scopeSpans entry: all spans in the batch are
		// reported under the same resource and scope.
		var payload = new JsonObject
		{
			["resourceSpans"] = new JsonArray((JsonNode)new JsonObject
			{
				["resource"] = new JsonObject
				{
					["attributes"] = new JsonArray
					{
						StringAttribute("service.name", "client-service"),
						StringAttribute("service.namespace", "evsatix.client"),
						StringAttribute("service.version", application.Version)
					}
				},
				["scopeSpans"] = new JsonArray((JsonNode)new JsonObject
				{
					["scope"] = new JsonObject
					{
						["name"] = "client-service"
					},
					["spans"] = spans
				})
			})
		};

		return Encoding.UTF8.GetBytes(payload.ToJsonString());
	}

	private static JsonObject EncodeSpan(Activity activity)
	{
		var span = new JsonObject
		{
			["traceId"] = activity.TraceId.ToHexString(),
			["spanId"] = activity.SpanId.ToHexString()
		};

		// A root span has an all-zero parent id, so the field is left out rather than sent as
		// zeros.
		if (activity.ParentSpanId != default)
		{
			span["parentSpanId"] = activity.ParentSpanId.ToHexString();
		}

		span["name"] = activity.DisplayName;
		// Activity's Internal=0 through Consumer=4 become OTLP's 1 through 5, which leaves OTLP's
		// 0 (unspecified) unused.
		span["kind"] = (int)activity.Kind + 1; // OTLP's SpanKind enum is offset by one from Activity's
		span["startTimeUnixNano"] = ToUnixNanos(activity.StartTimeUtc);
		// End time is derived as start plus duration, so a span that has not been stopped yet ends
		// at its own start time.
		span["endTimeUnixNano"] = ToUnixNanos(activity.StartTimeUtc + activity.Duration);

		var attributes = EncodeAttributes(activity.TagObjects);
		if (attributes.Count > 0)
		{
			span["attributes"] = attributes;
		}

		// Unset is left out; Ok and Error are cast straight to int, so their order in
		// ActivityStatusCode must stay Ok=1, Error=2.
		if (activity.Status != ActivityStatusCode.Unset)
		{
			var status = new JsonObject { ["code"] = (int)activity.Status };
			if (!string.IsNullOrEmpty(activity.StatusDescription))
			{
				status["message"] = activity.StatusDescription;
			}
			span["status"] = status;
		}

		var events = EncodeEvents(activity.Events);
		if (events.Count > 0)
		{
			span["events"] = events;
		}

		var links = EncodeLinks(activity.Links);
		if (links.Count > 0)
		{
			span["links"] = links;
		}

		return span;
	}

	private static JsonArray EncodeEvents(IEnumerable<ActivityEvent> activityEvents)
	{
		var encoded = new JsonArray();
		foreach (var activityEvent in activityEvents)
		{
			var eventObject = new JsonObject
			{
				["timeUnixNano"] = ToUnixNanos(activityEvent.Timestamp),
				["name"] = activityEvent.Name
			};

			var attributes = EncodeAttributes(activityEvent.Tags);
			if (attributes.Count > 0)
			{
				eventObject["attributes"] = attributes;
			}

			encoded.Add(eventObject);
		}
		return encoded;
	}

	private static JsonArray EncodeLinks(IEnumerable<ActivityLink> activityLinks)
	{
		var encoded = new JsonArray();
		foreach (var link in activityLinks)
		{
			var linkObject = new JsonObject
			{
				["traceId"] = link.Context.TraceId.ToHexString(),
				["spanId"] = link.Context.SpanId.ToHexString()
			};

			// Link tags may be null; treating that as an empty list just leaves the attributes
			// field out.
			var attributes = EncodeAttributes(link.Tags ?? Array.Empty<KeyValuePair<string, object?>>());
			if (attributes.Count > 0)
			{
				linkObject["attributes"] = attributes;
			}

			encoded.Add(linkObject);
		}
		return encoded;
	}

	private static JsonArray EncodeAttributes(IEnumerable<KeyValuePair<string, object?>> tags)
	{
		var attributes = new JsonArray();
		// Tags are copied in the order given; duplicate keys are kept as separate attributes
		// rather than merged.
		foreach (var (key, value) in tags)
		{
			attributes.Add(new JsonObject
			{
				["key"] = key,
				["value"] = EncodeAttributeValue(value)
			});
		}
		return attributes;
	}

	private static JsonObject EncodeAttributeValue(object? value) => value switch
	{
		string stringValue => new JsonObject { ["stringValue"] = stringValue },
		bool boolValue => new JsonObject { ["boolValue"] = boolValue },
		ulong ulongValue when ulongValue <= long.MaxValue => new JsonObject { ["intValue"] = ((long)ulongValue).ToString(CultureInfo.InvariantCulture) },
		ulong ulongValue => new JsonObject { ["stringValue"] = ulongValue.ToString(CultureInfo.InvariantCulture) },
		sbyte or byte or short or ushort or int or uint or long
			=> new JsonObject { ["intValue"] = Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) },
		float or double or decimal
			=> new JsonObject { ["doubleValue"] = Convert.ToDouble(value, CultureInfo.InvariantCulture) },
		_ => new JsonObject { ["stringValue"] = value?.ToString() ?? "" }
	};

	private static JsonObject StringAttribute(string key, string value) => new()
	{
		["key"] = key,
		["value"] = new JsonObject { ["stringValue"] = value }
	};

	private static string ToUnixNanos(DateTime utc) => ToUnixNanosFromTicks(utc.Ticks);
	private static string ToUnixNanos(DateTimeOffset utc) => ToUnixNanosFromTicks(utc.UtcTicks);
	/// <summary>
	/// One tick is 100 ns, so a DateTime one second after the epoch (10,000,000 ticks) gives
	/// "1000000000". Dates before 1970 give negative values.
	/// </summary>
	private static string ToUnixNanosFromTicks(long ticks) => ((ticks - UnixEpoch.Ticks) * 100).ToString(CultureInfo.InvariantCulture);
}
