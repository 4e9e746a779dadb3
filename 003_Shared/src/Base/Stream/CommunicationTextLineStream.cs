/*
 * Presents a message-based text channel as a byte Stream. Each read fetches one message, appends a
 * newline and encodes it as UTF-8. It returns no more than the caller's count and keeps any rest
 * in _readBuffer for the following reads. Each write decodes the given bytes as UTF-8 and sends
 * them as one message. Seek, Length, Position and SetLength are unsupported, and Close disposes
 * the wrapped communication.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Microsoft;

using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
	public class CommunicationTextLineStream : System.IO.Stream, IDisposableObservable
	{
		private readonly ITextMessageCommunication _textCommunication;
		private readonly string _debugName;
		/// <summary>
		/// Bytes of the current message not yet handed out; an empty array means the next read
		/// fetches a new message.
		/// </summary>
		private byte[] _readBuffer;

		public CommunicationTextLineStream(ITextMessageCommunication textCommunication,
			string debugName = "stream")
		{
			_textCommunication = textCommunication;
			_debugName = debugName;
			CanRead = true;
			CanWrite = true;
			_readBuffer = Array.Empty<byte>();
		}

		public override bool CanRead { get; }
		public override bool CanWrite { get; }
		public override bool CanSeek { get; }
		public override long Length => throw ThrowDisposedOr(new NotSupportedException());

		public override long Position
		{
			get => throw ThrowDisposedOr(new NotSupportedException());
			set => throw ThrowDisposedOr(new NotSupportedException());
		}

		public bool IsDisposed { get; private set; }

		/// <summary>
		/// IsDisposed is set before the communication is disposed, so later calls to the
		/// unsupported members report disposal rather than NotSupportedException.
		/// </summary>
		public override void Close()
		{
			IsDisposed = true;
			_textCommunication.Dispose();
			base.Close();
		}

		public override void Flush()
		{
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Blocks the calling thread on ReadAsync and passes CancellationToken.None.
			return ReadAsync(buffer, offset, count, CancellationToken.None)
				.ConfigureAwait(false).GetAwaiter().GetResult();
		}

		public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			var encoding = new System.Text.UTF8Encoding();
			string? message;
			// A leftover tail is returned on its own, without fetching a new message, so one read
			// never mixes bytes of two messages. Example: with count 4 and message "hello", the
			// first read returns "hell" and the second returns the remaining "o\n" (2 bytes).
			if (_readBuffer.Length == 0)
			{
				message = await _textCommunication.ReadMessageAsync();
				// Adds the newline that ends each message for line-reading consumers; a null
				// message yields just "\n".
				message += "\n";
			}
			else
			{
				int copied = Math.Min(count, _readBuffer.Length);
				Array.Copy(_readBuffer, 0, buffer, offset, copied);
				byte[] remaining = new byte[_readBuffer.Length - copied];
				Array.Copy(_readBuffer, copied, remaining, 0, remaining.Length);
				_readBuffer = remaining;
				return copied;
			}

			byte[] target = new byte[count];
			int written = TransformMessage(target, count, message, encoding);
			Array.Copy(target, 0, buffer, offset, written);
			return written;
		}

		private int TransformMessage(byte[] buffer, int count, string? message, System.Text.UTF8Encoding encoding)
		{
			Debug.Log.Trace(_debugName + " received '" + message + "'");
			int bufferSize = count;

			// The cheap worst-case size test runs first, and the exact UTF-8 byte count is
			// computed only when it fails. A message that fits is encoded straight into the
			// buffer, and no leftover is kept.
			if (encoding.GetMaxByteCount(message.Length) <= bufferSize || encoding.GetByteCount(message) <= bufferSize)
			{
				_readBuffer = Array.Empty<byte>();
				return encoding.GetBytes(message, 0, message.Length, buffer, 0);
			}

			// Too large: the first count bytes are returned now and the rest becomes the leftover.
			// The cut may fall inside a multi-byte UTF-8 character, which the byte stream allows.
			byte[] readBytes = encoding.GetBytes(message);
			Array.Copy(readBytes, buffer, count);
			int availableBytesInBuffer = readBytes.Length - count;
			byte[] leftOverBuffer = new byte[availableBytesInBuffer];
			Array.Copy(readBytes, count, leftOverBuffer, 0, availableBytesInBuffer);
			_readBuffer = leftOverBuffer;
			Array.Copy(readBytes, buffer, count);
			return count;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			string message = System.Text.Encoding.UTF8.GetString(buffer, offset, count);
			Debug.Log.Trace(_debugName + " writing '" + message + "'");
			// Runs the send on the thread pool and blocks until it finishes; a failure is rethrown
			// as the original exception by GetAwaiter().GetResult().
			Task.Run(() => _textCommunication.SendMessageAsync(message)).GetAwaiter().GetResult();
		}

		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			string message = System.Text.Encoding.UTF8.GetString(buffer, offset, count);
			Debug.Log.Trace(_debugName + " writing '" + message + "'");
			await _textCommunication.SendMessageAsync(message);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw ThrowDisposedOr(new NotSupportedException());
		}

		public override void SetLength(long value)
		{
			throw ThrowDisposedOr(new NotSupportedException());
		}

		/// <summary>
		/// Verify.NotDisposed throws ObjectDisposedException when IsDisposed is true; otherwise the
		/// given exception is thrown. The method never returns, and its Exception return type only
		/// lets callers write it after throw.
		/// </summary>
		private Exception ThrowDisposedOr(Exception ex)
		{
			Verify.NotDisposed(this);
			throw ex;
		}
	}
}
