using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Dormerio.Helper
{
    /// <summary>
    /// Class for named pipe communication
    /// </summary>
    public class NamedPipe
    {
        /// <summary>
        /// The server pipe stream
        /// </summary>
        private NamedPipeServerStream serverPipe;

        /// <summary>
        /// The stream writer object
        /// </summary>
        private StreamWriter streamWriter;

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedPipe"/> class
        /// </summary>
        /// <param name="pipeName">Pipe identifier as string</param>
        public NamedPipe(string pipeName)
        {
            serverPipe = new NamedPipeServerStream(pipeName);
            // Blocks the calling thread until a client connects; on the UI thread the window stops
            // responding until then.
            serverPipe.WaitForConnection();
            // UTF-16, so the client has to read the pipe as Unicode.
            streamWriter = new StreamWriter(serverPipe, Encoding.Unicode);
        }

        /// <summary>
        /// Write a message to the stream
        /// </summary>
        /// <param name="message">Message to write</param>
        /// <param name="closePipe">Flag to indicate to close the stream</param>
        public void WriteLine(string message, bool closePipe = false)
        {
            streamWriter.WriteLine(message);
            // Flushing each line lets the client see progress at once instead of when the buffer
            // fills.
            streamWriter.Flush();
            if (closePipe)
            {
                // Message to the bundle application to quit
                streamWriter.WriteLine("QUIT");
                streamWriter.Flush();
                // After this, WriteLine throws ObjectDisposedException, so closePipe may be true
                // only on the last message.
                streamWriter.Close();
                serverPipe.Close();
            }
        }

        /// <summary>
        /// Close the stream writer object and connection of the servie.
        /// </summary>
        public void Close()
        {
            streamWriter.Close();
            serverPipe.Close();
        }
    }
}
