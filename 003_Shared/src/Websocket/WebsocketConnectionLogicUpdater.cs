/*
 * Runs the ping logic on a background task until disposed. Each pass calls Update with the full
 * five-second interval, so every pass sends a ping, the first one at once, and then waits five
 * seconds. Dispose cancels the token, which ends the wait and the loop. An IOException from
 * sending a ping also ends it, and is logged as a closed connection.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Debug;

namespace Shared.Websocket;

public class WebsocketConnectionLogicUpdater : IDisposable
{
    private WebsocketConnectionLogic _logic;
    private readonly CancellationTokenSource _cancellationTokenSource;

    public WebsocketConnectionLogicUpdater(WebsocketConnectionLogic logic)
    {
        _logic = logic;
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
    }

    public void Run()
    {
        // Run returns at once; the task is neither kept nor awaited.
        Task.Run(async () =>
            {
                try
                {
                    while (!_cancellationTokenSource.IsCancellationRequested)
                    {
                        _logic.Update((TimePassed)WebsocketConnectionLogic.TimeBetweenPings);

                        try
                        {
                            await Task.Delay((int)WebsocketConnectionLogic.TimeBetweenPings * 1000,   // seconds → ms
                                _cancellationTokenSource.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                }
                catch (IOException)
                {
                    Log.Debug("Connection closed.");
                }
            },
            _cancellationTokenSource.Token);
    }
}
