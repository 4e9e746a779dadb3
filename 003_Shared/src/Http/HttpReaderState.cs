/*
 * HTTP reader states: expecting a header, the payload, or a chunked size line.
 */
namespace Shared.Http;

public enum HttpReaderState
{
    WaitingForHeader,
    WaitingForPayload,
    WaitingForChunkedSize
}
