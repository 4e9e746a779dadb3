using System.Text;
using System.Threading.Channels;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;

namespace Tests.Session;

/// <summary>
/// Stands in for the link to an outside party (the VPN driver pipe, or the driver's send-to path to
/// a gateway): the project writes text, the test reads it back line by line and writes lines back.
/// </summary>
internal sealed class TextLinePair : ITextMessageCommunication, ITextCommunicationFactory, ITextMessageCommunicationFactory
{
    private readonly Channel<string> _toProject = Channel.CreateUnbounded<string>();
    private readonly Channel<string> _fromProject = Channel.CreateUnbounded<string>();
    private readonly StringBuilder _partial = new();

    public ITextMessageCommunication Create() => this;

    public ITextMessageCommunication CreateTextMessageCommunication(string id) => this;

    public Task SendMessageAsync(string message)
    {
        lock (_partial)
        {
            _partial.Append(message);
            var text = _partial.ToString();
            int end;
            while ((end = text.IndexOf('\n')) >= 0)
            {
                _fromProject.Writer.TryWrite(text[..end]);
                text = text[(end + 1)..];
            }
            _partial.Clear().Append(text);
        }
        return Task.CompletedTask;
    }

    public async Task<string> ReadMessageAsync()
    {
        try
        {
            return await _toProject.Reader.ReadAsync();
        }
        catch (ChannelClosedException)
        {
            throw new IOException("peer closed");
        }
    }

    public void Dispose() => _toProject.Writer.TryComplete();

    /// <summary>The other side writes one JSON line to the project.</summary>
    public void Send(string line) => _toProject.Writer.TryWrite(line);

    /// <summary>The other side reads the next line the project wrote.</summary>
    public Task<string> ReceiveAsync() => _fromProject.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>The other side drops the link.</summary>
    public void Close() => _toProject.Writer.TryComplete();
}
