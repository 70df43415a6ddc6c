/*
 * Runs a NamedPipe server on a background task and reads it with a client stream in UTF-16. A line
 * written with closePipe set arrives first, followed by QUIT.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Dormerio.Helper;
using Xunit;

namespace Dormerio.Tests
{
    public class NamedPipeTests
    {
        [Fact]
        public void LineWrittenIsReadBackFollowedByQuitOnClose()
        {
            var name = "dormerio-test-" + Guid.NewGuid().ToString("N");
            var server = Task.Run(() =>
            {
                var pipe = new NamedPipe(name);
                pipe.WriteLine("50", closePipe: true);
            });
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.In))
            {
                // The client waits up to ten seconds for the server task to create the pipe.
                client.Connect(10000);
                using (var reader = new StreamReader(client, Encoding.Unicode))
                {
                    Assert.Equal("50", reader.ReadLine());
                    Assert.Equal("QUIT", reader.ReadLine());
                }
            }
            // The server task must finish within ten seconds once the client has read both lines.
            Assert.True(server.Wait(10000));
        }
    }
}
