/*
 * Turns a byte connection into a newline-delimited text message channel. Reads collect decoded
 * UTF-8 text until a newline arrives and then return the text before it, keeping the rest for
 * later reads. Sends encode the message as UTF-8 without adding a newline.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
	public class TextLineStreamToMessageCommunication : ITextMessageCommunication
	{
		private readonly ICommunication _communication;
		private string _textBuffer;
		/// <summary>
		/// A single stateful decoder carries a UTF-8 character that is split across two segments
		/// into the next segment, instead of producing replacement characters.
		/// </summary>
		private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

		public TextLineStreamToMessageCommunication(ICommunication communication)
		{
			_communication = communication;
			_textBuffer = String.Empty;
		}

		public void SendMessage(string message)
		{
			var bytes = Encoding.UTF8.GetBytes(message);
			_communication.Send(bytes);
		}
		
		public async Task SendMessageAsync(string message)
		{
			var bytes = Encoding.UTF8.GetBytes(message);
			await _communication.SendAsync(bytes).ConfigureAwait(false);
		}
		
		public async Task<string> ReadMessageAsync()
		{
			// Reads more segments only while no complete line is buffered, so a segment that holds
			// several lines serves several calls without further reads.
			while (_textBuffer.IndexOf('\n') == -1)
			{
				var segment = await _communication.ReadAsync();
				var chars = new char[_decoder.GetCharCount(segment, 0, segment.Length)];
				_decoder.GetChars(segment, 0, segment.Length, chars, 0);
				_textBuffer += new string(chars);
			}
			return CommandFromBuffer();
		}

		private string CommandFromBuffer()
		{
			// Example: a buffer "ab\ncd" returns "ab" and keeps "cd"; a buffer "\nx" returns an
			// empty string.
			int iTextFromIndex = _textBuffer.IndexOf('\n');
			string textFrom = _textBuffer.Substring(0, iTextFromIndex);
			_textBuffer = _textBuffer.Substring(iTextFromIndex + 1);
			return textFrom;
		}

		public void Dispose()
		{
			_communication.Dispose();
		}
	}
}
