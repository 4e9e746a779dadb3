/*
 * WebSocket lifecycle states; Open, not Connecting, is the zero default.
 */
namespace Shared.Websocket;

public enum WebsocketStatus
{
    Open,
    Connecting,
    Closed,
}
