namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Describes the attributes of the <b>evsatix.client_trace_context</b> entity.
/// </summary>
public static class EvsatixClientTraceContextAttributes
{
    /// <summary>Whether the client has sent its trace context.
    /// </summary>
    public const string EVSATIX_CLIENT_TRACE_CONTEXT_RECEIVED = "evsatix.client_trace_context.received";
}
