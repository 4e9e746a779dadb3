/*
 * Extension methods that wrap an ITextMessageCommunication in a CommunicationTextLineStream,
 * optionally with a name used in its trace logs. The returned stream owns the communication and
 * disposes it on Close.
 */
using System.IO;

using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
	public static class CommunicationExtensions
	{
		public static System.IO.Stream AsStream(this ITextMessageCommunication communication)
		{
			return new CommunicationTextLineStream(communication);
		}

		public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string debugName)
		{
			return new CommunicationTextLineStream(communication, debugName);
		}
	}
}
