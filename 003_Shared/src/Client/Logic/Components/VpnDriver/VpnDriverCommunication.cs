/*
 * Connects the client to the VPN driver over JSON-RPC. Outgoing calls go through
 * SendNotificationAsync or one of the SendRequestAsync overloads, and the public Handle methods
 * re-raise driver input as events. OnStatusChanged reports Connected after ConnectAsync, and
 * Disconnected on a transport failure, an RPC disconnect or CloseAsync. If the native multi-user
 * filter loads in the constructor, a successful deploy adds an address mapping, and undeploy,
 * close or disconnect remove it. The four transport failure types are rethrown as IOException, and
 * remote invocation errors are reported through OnError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverCommunication
{
    /// <summary>
    /// Set only when shim_mum_enable returns OK, and every native mapping add or remove checks it.
    /// </summary>
    private readonly bool _isMultiClient;
    private readonly VpnRpc _rpc;

    public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
    {
        // Created with this instance so driver-side calls can reach its public handlers.
        var vpnDriverRpcService = new VpnDriverRpcService(this);

        _rpc = new VpnRpc(vpnDriverRpcService, vpnDriverCommunicationFactory);
        // When VpnRpc reports a dropped link, status becomes Disconnected and the mapping is
        // removed, the same as on an explicit close.
        _rpc.OnDisconnected += HandleDisconnect;

        // NO_DLL means no multi-user install, so nothing is logged. Any other non-OK result is
        // logged as a warning and leaves _isMultiClient false.
        var shimMumResult = SslWrapper.shim_mum_enable();
        if (shimMumResult == SslWrapper.ShimMumResult.OK)
        {
            _isMultiClient = true;
            Log.Info("Multi-user mode enabled");
        }
        else if (shimMumResult != SslWrapper.ShimMumResult.NO_DLL)
        {
            Log.Warn($"Multi-user install found, but filter failed to load, error={shimMumResult}");
        }
    }

    public event ErrorDelegate? OnError;

    public event SiteStatusChangedDelegate? OnSiteStatusChanged;

    public event CommunicationStatusChangedDelegate? OnStatusChanged;

    public event ControlChannelMessageReceivedDelegate? OnSendToMessageReceived;

    public event ControlChannelErrorReceivedDelegate? OnSendToErrorReceived;

    public event PauseOrResumeDelegate? OnPauseOrResumeReceived;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatusReceived;

    public delegate void PauseOrResumeDelegate(bool pause);
    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    public void HandlePauseResume(bool pause)
    {
        var pauseStatus = pause ? "Pause" : "Resume";
        Log.Info($"'{pauseStatus}' received from the driver.");

        OnPauseOrResumeReceived?.Invoke(pause);
    }

    public void HandleNetworkIdleStatus(uint secondsIdle)
    {
        Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");

        OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
    }

    public async Task ConnectAsync()
    {
        await _rpc.ConnectAsync().ConfigureAwait(false);
        // Status becomes Connected before hello is sent. If hello fails, HandleHelloAsync only
        // logs it, though SendNotificationAsync will already have reported Disconnected.
        SetStatus(VpnDriverCommunicationStatus.Connected);

        await HandleHelloAsync().ConfigureAwait(false);
    }

    private void MumRemoveMapping()
    {
        if (_isMultiClient)
        {
            Log.Info("Removing multi-user mapping");
            SslWrapper.shim_mum_remove_mapping();
        }
    }

    private void MumAddMapping(string? ip)
    {
        if (_isMultiClient && ip != null)
        {
            Log.Info($"Adding multi-user mapping for {ip}");
            SslWrapper.shim_mum_add_mapping(ip);
        }
    }

    public async Task CloseAsync()
    {
        // Disconnected is reported before the RPC close is awaited.
        HandleDisconnect();
        await _rpc.CloseAsync().ConfigureAwait(false);
        MumRemoveMapping();
    }

    public async Task DeployAsync(SiteConfig siteConfig)
    {
        Log.Trace("deploy");
        // The mapping is added only after the request succeeds, because a remote error or
        // transport failure throws first. Only the first site's AllocatedIpv4 is mapped, and a
        // null address adds nothing.
        await SendRequestAsync("deploy", siteConfig).ConfigureAwait(false);

        MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
    }

    public async Task UnDeployAsync()
    {
        Log.Trace("undeploy");
        // Sent as a notification, so no driver result is awaited before the mapping is removed.
        await SendNotificationAsync("undeploy", null).ConfigureAwait(false);
        MumRemoveMapping();
    }

    public async Task DisconnectAsync(DisconnectedGateway disconnectedGateway)
    {
        Log.Trace("disconnect");
        await SendNotificationAsync("disconnect", disconnectedGateway).ConfigureAwait(false);
    }

    public async Task SetLogLevelAsync(LogLevel logLevel)
    {
        Log.Trace("setloglevel");
        var logLevelString = logLevel.ToString();

        // The driver answers with an int, and zero means success. A remote error makes
        // SendRequestAsync<int> raise OnError and return default, which is 0, so that case passes
        // this check without throwing.
        var result = await SendRequestAsync<int>("setloglevel", logLevelString).ConfigureAwait(false);
        if (result != 0)
        {
            throw new OperationFailedException("Couldn't set loglevel");
        }
    }

    public async Task LogExtraInfoAsync()
    {
        Log.Trace("log-extra-info");
        try
        {
            // Waits at most 1000 ms. On a transport failure, SendRequestAsync has already closed
            // the RPC and reported Disconnected before the exception is swallowed here.
            await SendRequestAsync("log-extra-info", null, 1000).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Treat it as NOP since it's not really an error the user should concern themselves with. It's
            // worth logging just in case we're developers looking for it.
            Log.Warn("Failed to request logging of extra information.");
        }
    }

    private void HandleDisconnect()
    {
        SetStatus(VpnDriverCommunicationStatus.Disconnected);
        MumRemoveMapping();
    }

    private void SetStatus(VpnDriverCommunicationStatus status)
    {
        NotifyOnStatusChanged(status);
    }

    private async Task SendNotificationAsync(string method, object? parameter)
    {
        try
        {
            await _rpc.NotificationAsync(method, parameter).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or TaskCanceledException or OperationCanceledException or ConnectionLostException)
        {
            HandleDisconnect();
            // Callers see IOException for all four failure kinds. Only the message is kept, so the
            // original exception type and stack trace are lost.
            throw new IOException(ex.Message);
        }
    }

    private async Task SendRequestAsync(string method, object? parameters, int? timeoutMilliseconds = default)
    {
        try
        {
            await _rpc.RequestAsync(method, parameters, timeoutMilliseconds).ConfigureAwait(false);
        }
        catch (RemoteInvocationException ex)
        {
            // Should really use ping response for this instead, but this works for now
            HandleError((VpnErrorCode)ex.ErrorCode, ex.Message);
            // OnError receives the remote code cast to VpnErrorCode, and the caller still gets an
            // RpcException with the same code and message.
            throw new RpcException(new RpcError { Code = ex.ErrorCode, Message = ex.Message });
        }
        catch (Exception ex) when (ex is IOException or TaskCanceledException or OperationCanceledException or ConnectionLostException)
        {
            // Unlike the notification path and the typed request path, this path closes the RPC
            // itself before marking the link disconnected.
            await _rpc.CloseAsync().ConfigureAwait(false);

            HandleDisconnect();
            throw new IOException(ex.Message);
        }
    }

    private async Task<T> SendRequestAsync<T>(string method, params object[] parameters)
    {
        try
        {
            return await _rpc.RequestAsync<T>(method, parameters).ConfigureAwait(false);
        }
        catch (RemoteInvocationException ex)
        {
            // Should really use ping response for this instead, but this works for now
            HandleError((VpnErrorCode)ex.ErrorCode, ex.Message);
            // For typed requests a remote error is not thrown. The caller receives default(T), for
            // example 0 for int, and must treat that as a possible failure.
            return default!;
        }
        catch (Exception ex) when (ex is IOException or TaskCanceledException or OperationCanceledException or ConnectionLostException)
        {
            HandleDisconnect();
            throw new IOException(ex.Message);
        }
    }

    public void HandleOnLogDelegate(string logMessage)
    {
        Log.Debug($"Log:{logMessage}");
    }

    public void HandleError(VpnErrorCode vpnErrorCode, string message)
    {
        OnError?.Invoke(vpnErrorCode, message);
    }

    public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"OnStatus: '{Serializer.ToJson(sites)}'");
        }
        // The raw dictionary is wrapped in Sites, and the addresses are passed on unchanged to
        // OnSiteStatusChanged.
        NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
    }

    public async Task SendToMessageAsync(VpnDriverControlChannelMessageContract contract)
    {
        if (Log.IsTraceEnabled)
        {
            Log.Trace($"'{Serializer.ToJson(contract)}'");
        }
        // Any Id the caller set is overwritten with a fixed value before sending.
        contract.Id = "staticid";
        await SendNotificationAsync("send-to", contract).ConfigureAwait(false);
    }

    public void HandleOnSendToMessage(string? id, string? siteId, object? message)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"'{id ?? "null"}', '{siteId ?? "null"}', '{(message == null ? "null" : Serializer.ToJson(message))}'");
        }
        // The id is only logged, so subscribers receive just siteId and the message.
        OnSendToMessageReceived?.Invoke(siteId, message);
    }

    public void HandleOnSendToError(string? id, string? siteId)
    {
        Log.Debug($"'{id}', '{siteId}'");
        // As with messages, the id is only logged and subscribers receive just siteId.
        OnSendToErrorReceived?.Invoke(siteId);
    }

    public async Task HandleHelloAsync()
    {
        try
        {
            // An IOException from the send is logged and swallowed, so ConnectAsync completes even
            // when hello fails.
            await SendNotificationAsync("hello", null).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            Log.Warn($"Unable to send notification '{ex.Message}'");
        }
    }

    private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
    {
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
    }

    private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
    {
        OnStatusChanged?.Invoke(status);
    }
}
