/*
 * Contract for sending and receiving whole text messages asynchronously; it is disposable.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces;

public interface ITextMessageCommunication : IDisposable
{
	Task SendMessageAsync(string message);
	Task<string> ReadMessageAsync();
}
