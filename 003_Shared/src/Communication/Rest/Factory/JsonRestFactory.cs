using Shared.Client.Spa;
using Shared.Http.Header;
using Shared.Http;
using Shared.Ssl;
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;

namespace Shared.Communication.Rest.Factory
{
    public static class JsonRestFactory
    {
        public static async Task<RestBase> CreateJsonRestAsync(
            Uri url,
            string validationCertificate,
            SpaConfig spa,
            string overrideSrcIp,
            int? connectionTimeout = null,
            string ipAddress = null
        )
        {
            try
            {
                ICommunication socketCommunication;
                // Only the exact scheme "http" uses a plain socket; every other scheme goes
                // through TLS with the validation certificate.
                if (url.Scheme == "http")
                {
                    socketCommunication = new SocketCommunication(url, connectionTimeout, "REST");
                }
                else
                {
                    socketCommunication = new SslSocket(url, validationCertificate, spa, overrideSrcIp, connectionTimeout, "REST");
                }

                await socketCommunication.ConnectAsync(ipAddress).ConfigureAwait(false);

                var connection = new HttpConnection(socketCommunication, new HttpHostname(url.Host));

                return new RestBase(connection);
            }
            catch (InvalidOperationException e)
            {
                /*
                * https://learn.microsoft.com/en-us/dotnet/core/compatibility/networking/7.0/winhttphandler-http2
                * Due to the changes above, an invalid CBL leads to different exceptions then targeting .NET framework.
                * The exception is the same as a SSLCertificate Exception, but thrown in a wrapper that we are showing to the user
                * Instead of an SSL cert exception we will throw an IO exception, that will cause a new IP to be tried and a new cert exchange to succeed
                * BE AWARE THAT IF THIS IS NOT DONE, clients will fail to connect to appliances, even tho everything else is fine
                * */
                throw new IOException(e.Message, e);
            }
        }
    }
}
