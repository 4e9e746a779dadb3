/*
 * Listens on a socket supplied by a subclass and hands each accepted connection to
 * OnConnectionOpen subscribers as a SocketCommunication. Start creates the listener and then runs
 * a background loop that accepts while _running is true. By default the loop stops after the first
 * accepted connection. Otherwise it keeps accepting, and after a socket error it recreates the
 * listener. Dispose clears _running and closes the socket, which ends the loop.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Ssl.Server
{
    /// <summary>
    /// Class used to listen incoming local connections.
    /// </summary>
    public abstract class SocketListener : ICommunicationServer
    {
        private readonly string _name;
        /// <summary>
        /// When true, the accept loop ends after the first connection is handed off.
        /// </summary>
        private readonly bool _quitOnConnectionLost;
        private Socket _listenerSocket;
        private bool _running;

        protected SocketListener(string name, bool quitOnConnectionLost = true)
        {
            _name = name;
            _quitOnConnectionLost = quitOnConnectionLost;
        }

        /// <inheritdoc />
        public event ConnectionOpenDelegate OnConnectionOpen;

        /// <inheritdoc />
        public virtual void Dispose()
        {
            Log.Debug(LogExtensions.CreateCallerLog(_name, "Disposing"));

            // Cleared before the socket is closed, so a SocketException from the pending accept is
            // seen as shutdown and the loop exits instead of recreating the listener.
            _running = false;
            _listenerSocket?.Dispose();
        }
        
        /// <summary>
        /// Starts listening and accepting for incoming connections.
        /// </summary>
        public void Start()
        {
            // The listener must exist before the loop starts. If creating it fails, the exception
            // reaches the caller and no loop is started.
            StartNewListener();
            StartAcceptTask();
        }

        private void StartAcceptTask()
        {
            _running = true;
            Task.Run(async () =>
            {
                while (_running)
                {
                    try
                    {
                        if (_listenerSocket == null)
                        {
                            continue;
                        }
                        
                        var incomingSocket = await _listenerSocket!.AcceptAsync();
                        // Subscribers run on the accept task, so the next accept waits until they
                        // return.
                        NotifyOnConnectionOpen(new SocketCommunication(incomingSocket, _name));
                        if (_quitOnConnectionLost)
                        {
                            _running = false;
                            break;
                        }
                    }
                    catch (SocketException e)
                    {
                        if (!_running)
                            continue; // asynchronously listener was disposed
                        
                        Log.Warn(LogExtensions.CreateCallerLog(_name, $"Listener stopped working unexpectedly: '{e.Message}'."));
                        // Replaces the failed socket, and the loop goes on to accept again. If
                        // recreation fails, its IOException leaves the loop and ends the
                        // background task.
                        StartNewListener();
                    }
                }
            });
        }
        
        private void StartNewListener()
        {
            try
            {
                Log.Debug(LogExtensions.CreateCallerLog(_name, "Prepare listening."));
                // Create new socket listener
                _listenerSocket = CreateListenerSocket();
                // Requests the largest possible backlog of pending connections; the operating
                // system may cap it.
                _listenerSocket.Listen(Int32.MaxValue);

                Log.Info(LogExtensions.CreateCallerLog(_name, $"Started listening on '{_listenerSocket.LocalEndPoint}'."));
            }
            catch (SocketException e)
            {
                Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Couldn't start listening due to '{e.Message}'."));
                // Socket errors are logged and rethrown as a generic IOException, while other
                // errors keep their original type.
                throw new IOException("Couldn't start listening socket.");
            }
            catch(Exception e)
            {
                Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Error during listener start: '{e.Message}'."));
                throw;
            }
        }

        /// <summary>
        /// Creates a listener socket for a client.
        /// </summary>
        protected abstract Socket CreateListenerSocket();

        private void NotifyOnConnectionOpen(ICommunication socket)
        {
            OnConnectionOpen?.Invoke(socket);
        }
    }
}
