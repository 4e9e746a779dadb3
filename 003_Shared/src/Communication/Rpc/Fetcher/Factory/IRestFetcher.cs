/*
 * Declares a disposable REST client that connects, fetches typed results with an authorization
 * header, uploads files and can reset its connection.
 */
using Shared.Client.Logic.Components.Controller;
using System;
using System.Threading.Tasks;

namespace Shared.Communication.Rpc.Fetcher.Factory;

public interface IRestFetcher : IDisposable
{
    Task ConnectAsync();

    /// <summary>
    /// The new() constraint lets an implementation create a result instance; extraTimeout is added
    /// per call.
    /// </summary>
    Task<TReturnType> FetchAsync<TReturnType, TParameterType>(string location, TParameterType inData, AuthorizationHeader header, int extraTimeout = 0) where TReturnType : new();

    Task UploadAsync(string uri, string filePath, AuthorizationHeader header);

    void ResetConnection();
}
