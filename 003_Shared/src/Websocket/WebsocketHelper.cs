/*
 * Makes random 4-byte masking keys from one shared cryptographic generator, locking it because
 * every caller uses the same instance.
 */
using System.Security.Cryptography;

namespace Shared.Websocket
{
    public static class WebsocketHelper
    {
        static readonly RandomNumberGenerator RandomNumberGenerator = RandomNumberGenerator.Create();

        public static byte[] CreateMaskingKey()
        {
            byte[] buffer = new byte[4];

            lock (RandomNumberGenerator)
            {
                RandomNumberGenerator.GetBytes(buffer);
            }

            return buffer;
        }
    }
}
