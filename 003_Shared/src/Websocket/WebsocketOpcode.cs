/*
 * Byte values of the WebSocket frame opcodes as the WebSocket protocol defines them.
 */
namespace Shared.Websocket;

public enum WebsocketOpcode : byte
{
    Continuation = 0x0,
    Text = 0x1,
    Binary = 0x2,
    Close = 0x8,
    Ping = 0x9,
    Pong = 0xA
}
