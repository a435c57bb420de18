/*
 * The pipe job: the client started as a user starts it serves --namedPipe, answers text commands
 * and JSON API requests in the program's length-prefixed frames, refuses a second instance on the
 * same pipe and ends on "exit".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Unity.Licensing.Ipc;
using Xunit;

namespace Unity.Licensing.Tests
{
    /// <summary>
    /// Checks the client's pipe service from both ends. One test calls the response framing
    /// directly on a memory stream through a handler that does nothing else. The other launches the
    /// built client executable as its own process on a fresh pipe name and talks to it through the
    /// shared frame reader and writer. It also confirms that a second launch on the same pipe, made
    /// in-process through the fixture, is refused.
    /// </summary>
    [Collection("Client")]
    public class NamedPipeTests
    {
        readonly StandInFixture m_Client;

        public NamedPipeTests(StandInFixture client)
        {
            m_Client = client;
        }

        /// <summary>
        /// The empty overrides let the base class's SendResponse framing run on a plain stream,
        /// with no pipe or request handling.
        /// </summary>
        class SliceHandler : Unity.Licensing.Client.PipeHandler
        {
            public SliceHandler(Stream stream) : base(stream)
            {
            }

            protected override void OnDisconnect()
            {
            }

            public override void HandleRequest(byte[] messageBytes)
            {
            }
        }

        [Fact]
        public void SendResponse_FramesTheBytesFromTheOffset()
        {
            var stream = new MemoryStream();
            var handler = new SliceHandler(stream);
            handler.SendResponse(new byte[] { 1, 2, 3, 4 }, 1, 2);
            handler.SendResponse(new byte[] { 1, 2, 3, 4 }, 3);
            // Each frame is a four-byte little-endian length followed by the payload. Offset 1
            // with count 2 yields 2,0,0,0 then 2,3. Offset 3 with no count yields 1,0,0,0 then the
            // single remaining byte, 4.
            Assert.Equal(new byte[] { 2, 0, 0, 0, 2, 3, 1, 0, 0, 0, 4 }, stream.ToArray());
        }

        [Fact]
        public void NamedPipe_AnswersCommandsAndApiRequestsUntilExit()
        {
            // A unique name keeps each run from meeting a server already listening on the pipe.
            var pipe = "licensing-client-test-" + Guid.NewGuid().ToString("N");
            using var server = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Unity.Licensing.Client"), $"--namedPipe {pipe} --disable-auto-shutdown")
            {
                RedirectStandardOutput = true, UseShellExecute = false
            });
            try
            {
                using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
                {
                    // Waits up to 60 seconds, giving the freshly started process time to open the
                    // pipe.
                    client.Connect(60000);
                    var replies = new IpcMessageReader(client, false).GetMessages().GetEnumerator();
                    var writer = new IpcMessageWriter(client, false);
                    // Sends one frame and takes exactly one reply frame. The enumerator is shared,
                    // so replies are consumed strictly in the order of the questions.
                    string Ask(string message)
                    {
                        var bytes = IpcConst.ByteEncoding.GetBytes(message);
                        writer.WriteMessage(bytes, 0, bytes.Length);
                        Assert.True(replies.MoveNext());
                        return IpcConst.ByteEncoding.GetString(replies.Current);
                    }

                    Assert.Contains("features list", Ask("help"));
                    Assert.Equal("transient", Ask("health"));
                    Assert.Contains("refused by the licensing server", Ask("activate org"));
                    Assert.Contains("\"ResponseCode\":200", Ask("{\"MessageType\":\"HandshakeRequest\",\"ProtocolVersion\":\"1\"}"));
                    Assert.Contains("\"Entitlements\":[]", Ask("{\"MessageType\":\"EntitlementsRequest\",\"EntitlementIds\":[\"x\"]}"));
                    Assert.Contains("\"ResponseCode\":415", Ask("{not json"));
                    Assert.Contains("\"ResponseCode\":501", Ask("{\"MessageType\":\"Unknown\"}"));
                    // Runs while the first server still holds the pipe, inside this test process
                    // with the fixture's configuration.
                    Assert.Contains("Another instance of Unity.Licensing.Client is running.", m_Client.Run("--namedPipe", pipe));
                    Assert.Equal("Received request to exit", Ask("exit"));
                }

                // The exit command ends the server. The pipe is already disposed before the test
                // waits up to 30 seconds.
                Assert.True(server.WaitForExit(30000));
            }
            finally
            {
                // Kills the whole process tree if an assertion failed before exit, so no server
                // outlives the test.
                if (!server.HasExited)
                    server.Kill(true);
            }
        }
    }
}
