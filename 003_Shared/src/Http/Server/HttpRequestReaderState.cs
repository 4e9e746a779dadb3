/*
 * Server request reader states: header first, then payload, with no chunked state.
 */
namespace Shared.Http.Server;

public enum HttpRequestReaderState
{
    WaitingForHeader,
    WaitingForPayload
}
