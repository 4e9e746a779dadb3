using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Per-site text stream over the shared driver link: incoming messages are filtered by site id, and
/// outgoing text is split into JSON lines.
/// </summary>
public class VpnDriverControlChannel : ITextMessageCommunication
{
    private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
    private readonly string _siteId;

    // Cannot just clean the channel on Disconnect,
    // the ReadAsync() someware else might already waiting 
    // for a message.
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    /// <summary>
    /// Unbounded, so the driver's callback never blocks on a slow reader; messages pile up until
    /// they are read.
    /// </summary>
    private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();

    // Accumulates outgoing text until a complete newline-terminated JSON line
    // has been framed and validated, so the driver only receives discrete,
    // complete messages.
    private string _sendBuffer = "";

    // Multiple threads can access _sendBuffer at same time
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
    {
        _siteId = siteId;
        _vpnDriverCommunication = vpnDriverCommunication;
        vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
        vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
        vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
    }

    /// <summary>
    /// Every channel gets every site's messages, so those for other sites are ignored here.
    /// </summary>
    private void FilterIncomingMessage(string siteId, object message)
    {
        if (siteId != _siteId)
        {
            return;
        }
        var messageString = Serializer.ToJson(message);
        try
        {
            _incomingMessages.Writer.TryWrite(messageString);
        }
        catch (InvalidOperationException)
        {
            // Channel was closed (site was torn down) while a message was still
            // in flight. The message is no longer needed, so drop it silently
            // rather than logging an exception on reconnect.
        }
    }

    /// <summary>
    /// Losing the driver link ends all channels, whatever their site.
    /// </summary>
    private void ConnectionChanged(bool connected)
    {
        if (!connected)
        {
            _cancellationTokenSource.Cancel();
        }
    }

    private void Disconnect(string siteId)
    {
        if (siteId != _siteId)
        {
            return;
        }
        // vpnd have lost the connection to us.
        // Stoping processing.
        _cancellationTokenSource.Cancel();
    }

    public async Task<string> ReadMessageAsync()
    {
        try
        {
            // Cancellation is how both the link loss and Dispose wake a reader that is already
            // waiting; once the token is cancelled, every later read fails even if messages are
            // still queued.
            return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            throw new IOException($"'{_siteId}': vpnd connection is lost.");
        }
        catch (ChannelClosedException)
        {
            throw new IOException($"'{_siteId}': connection already closed.");
        }
    }

    public async Task SendMessageAsync(string message)
    {
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // A message may hold part of a line or several lines; any text after the last newline
            // waits for the next call.
            _sendBuffer += message;

            int newlineIndex;
            while ((newlineIndex = _sendBuffer.IndexOf('\n')) != -1)
            {
                var line = _sendBuffer.Substring(0, newlineIndex);
                _sendBuffer = _sendBuffer.Substring(newlineIndex + 1);

                // Blank lines, such as those between two consecutive newlines, are skipped.
                if (line.Length == 0)
                {
                    continue;
                }

                JsonDocument messageObject;
                try
                {
                    messageObject = JsonDocument.Parse(line);
                }
                catch (JsonException e)
                {
                    // ProtocolTester was writing out something that doesn't parse
                    // as JSON. Drop the bad line and keep going rather than
                    // forwarding garbage into the vpnd pipe, which would just make
                    // it disconnect this site's control channel.
                    Log.Error($"'{_siteId}': control-channel SendMessage failed to parse a {line.Length}-byte line as JSON; dropping it. {e.Message}");
                    continue;
                }

                var contract = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId,
                    Message = messageObject
                };
                // Sent while the semaphore is still held, so lines from concurrent callers reach
                // the driver in the order they were buffered.
                await _vpnDriverCommunication.SendControlChannelMessageAsync(contract).ConfigureAwait(false);
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Cancelling first wakes pending readers with an IOException before the writer is completed;
    /// later incoming messages are then rejected by TryWrite.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _cancellationTokenSource.Cancel();
            _incomingMessages.Writer.Complete();
        }
        catch (ThreadAbortException)
        {
            // Client library is hanging on a ReadAsync, does not seem to be able to cancel
            // this with the current version of the library.
        }
    }
}
