/*
 * Contracts for a raw byte connection and for a server that raises OnConnectionOpen with each
 * newly opened connection as an ICommunication.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces;

public delegate void ConnectionOpenDelegate(ICommunication client);

public interface ICommunication : IDisposable
{
	void Send(byte[] data);
	Task SendAsync(byte[] data);

	byte[] Read(int extraTimeout = 0);
	Task<byte[]> ReadAsync();
	Task ConnectAsync(string ipAddress = null);
}

public interface ICommunicationServer : IDisposable
{
	void Start();
	event ConnectionOpenDelegate OnConnectionOpen;
}
