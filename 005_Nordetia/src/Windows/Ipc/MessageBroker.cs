using System.IO.Pipes;
using System.Linq;
using System.Text;

namespace Nordetia.Windows.Ipc
{
	/// <summary>
	/// Reads and writes framed PipeMessage text over one pipe stream. The byte and char buffers are
	/// reused on every read, so an instance serves only one reader at a time.
	/// </summary>
	public class MessageBroker
	{
		private PipeStream _stream;

		// Read buffers.
		private byte[] _bytes;

		private char[] _buffer;


		// Read data counter.
		private int _charCount;

		// Message accumulator.
		private StringBuilder _msgText;

		// Decoder for UTF-8 encoding.
		private Decoder _decoder;

		public MessageBroker(PipeStream stream)
		{
			_bytes = new byte[256];
			_buffer = new char[256];
			_msgText = new StringBuilder();
			_decoder = Encoding.UTF8.GetDecoder();
			_stream = stream;
		}

		/// <summary>
		/// Blocks until a full message arrives. Returns null when a read yields zero bytes, which
		/// the loop takes as the other end having closed.
		/// </summary>
		public PipeMessage WaitForMessage()
		{
			// Reset decoder state.
			_decoder.Reset();

			_msgText.Clear();

			// Text longer than 256 bytes takes several reads. The loop stops once
			// IsMessageComplete reports the end of the current message.
			do
			{
				// Read from the pipe and check how many bytes were read.
				_stream.ReadMode = PipeTransmissionMode.Message;
				_charCount = _stream.Read(_bytes, 0, _bytes.Length);

				// If we didn't read anything, assume the server pipe client has terminated its connection.
				if (_charCount > 0)
				{
					// Get the actual decoded char count, in case we are still reading.
					int actualCharCount = _decoder.GetCharCount(_bytes, 0, _charCount);

					// Now get the actual decoded chars.
					_decoder.GetChars(_bytes, 0, _charCount, _buffer, 0, false);

					// Append what we read to our accumulator.
					_msgText.Append(_buffer, 0, actualCharCount);
				}
			} while (_charCount > 0 && !_stream.IsMessageComplete);

			if (_charCount > 0)
			{
				return PipeMessage.FromString(_msgText.ToString());
			}
			else
			{
				return null;
			}
		}

		public void WriteMessage(PipeMessage message)
		{
			// Sending the framed text in a single Write keeps it as one pipe message when the pipe
			// is in message mode.
			var byteArr = Encoding.UTF8.GetBytes(message.ToString());
			_stream.Write(byteArr, 0, byteArr.Length);
			_stream.Flush();
		}
	}
}
