/*
 * Wraps a frame's payload bytes; the string constructor UTF-8 encodes text, treating null as
 * empty.
 */
using System.Text;

namespace Shared.Websocket
{
    public class WebsocketPayload(byte[] data)
    {
        public WebsocketPayload(string data) : this(Encoding.UTF8.GetBytes(data ?? string.Empty))
        {
        }

        public byte[] Data { get; } = data;
    }
}
