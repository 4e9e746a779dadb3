/*
 * Makes REST calls over a connection obtained from JsonRestConnectionFactory, moving to other
 * resolved IP addresses on transport errors. ConnectAsync must succeed first: it resolves
 * addresses and tries them in order, advancing after each IOException. FetchAsync and UploadAsync
 * build trace, authorization and accept headers and run inside a telemetry activity. They go
 * through MakeRequestAsync, which on a format, read-timeout, IO or range error drops the
 * connection, reconnects and retries until the call succeeds or reconnecting throws. The
 * _resetting flag ties these together: ResetConnection sets it to stop a running connect loop, and
 * MakeRequestAsync clears it after its own reconnect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Communication.Rest;
using Shared.Communication.Rest.Factory;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Ssl.Exceptions;
using Shared.Telemetry;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public class RestFetcher : IRestFetcher, IDisposable
    {
        private readonly JsonRestConnectionFactory _restFactory;
        private readonly string _p12;
        private readonly SpaConfig _spa;
        private readonly string _overrideSrcIp;
        private readonly HttpAcceptHeader _acceptHeader;

        private RestBase _restConnection;
        /// <summary>
        /// True from ResetConnection until the MakeRequestAsync call that started the reconnect
        /// clears it, or until the next ConnectAsync begins.
        /// </summary>
        private bool _resetting;

        public RestFetcher(JsonRestConnectionFactory rest, string p12, SpaConfig spa, string overrideSrcIp, HttpAcceptHeader acceptHeader = null)
        {
            _restFactory = rest;
            _p12 = p12;
            _spa = spa;
            _overrideSrcIp = overrideSrcIp;
            _acceptHeader = acceptHeader;
        }

        public async Task ConnectAsync()
        {
            // Cleared on entry so a connect begun after a reset runs its loop.
            _resetting = false;
            await _restFactory.ResolveIpsAsync().ConfigureAwait(false);
            // The loop ends on a successful connect, when the addresses run out, or when
            // ResetConnection is called between attempts.
            while (_restFactory.HasMoreIps() && !_resetting)
            {
                try
                {
                    _restConnection = await _restFactory.CreateRestAsync(_p12, _spa, _overrideSrcIp).ConfigureAwait(false);
                    break;
                }
                catch (IOException)
                {
                    _restFactory.NextIp();
                    if (!_restFactory.HasMoreIps())
                    {
                        // On the last address the IOException itself reaches the caller, not
                        // SslConnectException.
                        throw;
                    }
                }
            }

            // Reached when the loop ends without a connection, for example when no address
            // resolved or a reset stopped it first.
            if (_restConnection == null)
            {
                throw new SslConnectException(DisplayMessages.CouldNotEstablishConnection);
            }
        }

        public void ResetConnection()
        {
            _resetting = true; // Needed, to abort the while loop in ConnectAsync()
            _restConnection?.Dispose();
            _restConnection = null;
        }

        public void Dispose()
        {
            _restConnection?.Dispose();
            _restConnection = null;
        }

        public async Task<TReturnType> FetchAsync<TReturnType, TParameterType>(string location, TParameterType inData, Client.Logic.Components.Controller.AuthorizationHeader header, int extraTimeout = 0) where TReturnType : new()
        {
            // Example: "post:/api/items" gives POST and "/api/items".
            GetMethodAndPath(location, out var method, out var path);

            // Telemetry gets the method name and path, takes the status from any HttpException,
            // and treats precondition-failed as expected. The caller receives only the decoded
            // object.
            return (await StratusTelemetry
                .RunHttpClientActivityAsync(MethodConverter.MethodToString(method) ?? method.ToString(), path,
                    _ =>
                    {
                        // Headers are built inside the callback, so the trace headers come from
                        // whichever Activity is current when it runs.
                        var headerDictionary = PrepareHeaders(header);
                        // Request returns its result directly, so the synchronous-delegate
                        // overload applies.
                        return MakeRequestAsync(restConnection => restConnection.Request<TReturnType>(method, path, inData, headerDictionary, extraTimeout));
                    }, GetHttpStatusCode, IsExpectedHttpException)
                .ConfigureAwait(false)).JsonObject;
        }

        public async Task UploadAsync(string uri, string filePath, Client.Logic.Components.Controller.AuthorizationHeader header)
        {
            await StratusTelemetry
                .RunHttpClientActivityAsync(MethodConverter.MethodToString(HttpMethod.Post) ?? HttpMethod.Post.ToString(), GetUrlPath(uri),
                    _ =>
                    {
                        var headerDictionary = PrepareHeaders(header);
                        return MakeRequestAsync(async restConnection =>
                        {
                            // The full uri is passed as the location, and the lambda returns null
                            // only to fit the generic Task overload.
                            await restConnection.UploadAsync(uri, filePath, headerDictionary).ConfigureAwait(false);
                            return (object)null;
                        });
                    }, GetHttpStatusCode, IsExpectedHttpException)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Exceptions other than HttpException report no status code.
        /// </summary>
        private static int? GetHttpStatusCode(Exception exception) => (exception as HttpException)?.StatusCode;

        private static bool IsExpectedHttpException(Exception exception) => exception is HttpPreconditionFailedException;

        private static string GetUrlPath(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out var url) ? url.AbsolutePath : uri;

        private async Task<T> MakeRequestAsync<T>(Func<RestBase, T> func)
        {
            for (;;)
            {
                // Records whether this pass started a reconnect, so the finally block clears only
                // its own reset.
                var resetting = false;
                try
                {
                    return func(_restConnection);
                }
                catch (Exception ex) when (ex is FormatException or HttpReadTimeoutException or IOException or ArgumentOutOfRangeException)
                {
                    Log.Error("IP " + _restFactory.GetIp() + ": " + ex);

                    // If a reset is already under way, no second connect starts and the loop
                    // simply retries.
                    if (!_resetting)
                    {
                        ResetConnection();
                        resetting = true;
                        Log.Error("Trying to reconnect...");
                        await ConnectAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Cleared after this call's own reconnect, so a later failure can start a new
                    // reconnect instead of retrying a dead or missing connection.
                    _resetting &= !resetting;
                }
            }
        }

        /// <summary>
        /// Awaits the delegate inside the try, so failures in the asynchronous part are caught and
        /// retried too.
        /// </summary>
        private async Task<T> MakeRequestAsync<T>(Func<RestBase, Task<T>> func)
        {
            for (;;)
            {
                var resetting = false;
                try
                {
                    return await func(_restConnection).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is FormatException or HttpReadTimeoutException or IOException or ArgumentOutOfRangeException)
                {
                    Log.Error("IP " + _restFactory.GetIp() + ": " + ex);

                    if (!_resetting)
                    {
                        ResetConnection();
                        resetting = true;
                        Log.Error("Trying to reconnect...");
                        await ConnectAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Same clearing rule as in the synchronous overload.
                    _resetting &= !resetting;
                }
            }
        }

        private HttpHeaderDictionary PrepareHeaders(Client.Logic.Components.Controller.AuthorizationHeader authHeader)
        {
            HttpHeaderDictionary headers = new HttpHeaderDictionary();
            AddTraceContextHeaders(headers);
            if (authHeader != null)
            {
                AddAuthorizationHeader(headers, authHeader);
            }
            if (_acceptHeader != null)
            {
                AddAcceptHeader(headers, _acceptHeader);
            }

            return headers;
        }

        private static void AddTraceContextHeaders(HttpHeaderDictionary headers)
        {
            // The propagator writes the trace-context headers for the current Activity, and the
            // setter adds each one to the dictionary passed as carrier.
            DistributedContextPropagator.Current.Inject(Activity.Current, headers, (carrier, name, value) =>
            {
                var requestHeaders = (HttpHeaderDictionary)carrier;
                requestHeaders.Add(name, value);
            });

            // Add internal headers
            // Once these has other use cases within telemetry do NOT add them here, if you found yourself here
            // make sure to add them a proper way with a good key name
            var signInActivityId = Activity.Current?.GetTagItem("evsatix.signin.id") as string;
            if (signInActivityId != null)
            {
                headers.Add("evsatix-signin-id", signInActivityId);
            }
        }

        private static void GetMethodAndPath(string location, out HttpMethod method, out string path)
        {
            // Only the first colon splits, so the path may contain more colons.
            var idx = location.IndexOf(':');
            if (idx == -1)
            {
                throw new FormatException("Must have a REST method in the location (method:path). '" + location + "'");
            }

            // Uppercased first, so "get:" and "GET:" give the same method.
            var methodStr = location[..idx].ToUpper();
            method = HttpRequestReader.MethodFromString(methodStr);
            path = location[(idx + 1)..];
        }

        private static void AddAuthorizationHeader(HttpHeaderDictionary headers, Client.Logic.Components.Controller.AuthorizationHeader header)
        {
            // A null Authorization value is sent as an empty header, not left out.
            headers.Add("Authorization", header.Authorization ?? "");
        }
        
        private static void AddAcceptHeader(HttpHeaderDictionary headers, HttpAcceptHeader header)
        {
            // A null Accept value is likewise sent as an empty header.
            headers.Add("Accept", header.Accept ?? "");
        }
    }
}
