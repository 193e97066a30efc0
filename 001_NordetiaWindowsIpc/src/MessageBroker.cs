/*
 * Reads and writes PipeMessage text over a pipe stream as UTF-8: WaitForMessage builds one pipe
 * message from repeated 256-byte reads and parses it, and WriteMessage sends one.
 */
using System.IO.Pipes;
using System.Text;

namespace Nordetia.Windows.Ipc
{
    public class MessageBroker
    {
        private PipeStream pipeStream;

        private const int BUF_SIZE = 256;
        private byte[] buffer = new byte[BUF_SIZE];
        private char[] chars = new char[BUF_SIZE];
        private int numBytes = 0;
        private StringBuilder textData = new StringBuilder();
        private Decoder decoder = Encoding.UTF8.GetDecoder();

        public MessageBroker(PipeStream stream)
        {
            pipeStream = stream;
        }

        public PipeMessage WaitForMessage()
        {
            // The decoder carries incomplete UTF-8 sequences from one read to the next, so a
            // character split across chunks still decodes; resetting it drops anything left over
            // from the previous message.
            decoder.Reset();
            textData.Clear();

            do
            {
                pipeStream.ReadMode = PipeTransmissionMode.Message;
                numBytes = pipeStream.Read(buffer);
                if (numBytes > 0)
                {
                    // Counting first is safe because only GetChars advances the decoder state.
                    int decodedChars = decoder.GetCharCount(buffer, 0, numBytes);
                    decoder.GetChars(buffer, 0, numBytes, chars, 0);
                    textData.Append(chars, 0, decodedChars);
                }
            }
            while (numBytes > 0 && !pipeStream.IsMessageComplete);
            // After a zero-byte read, any partial text is dropped and null is returned.
            if (numBytes > 0)
                return PipeMessage.FromString(textData.ToString());
            else
                return null;
        }

        public void WriteMessage(PipeMessage message)
        {
            byte[] buf = Encoding.UTF8.GetBytes(message.ToString());
            pipeStream.Write(buf);
            pipeStream.Flush();
        }
    }
}
