/*
 * Runs TcpServerTool and TcpClientTool over loopback: a message each way, restarting a server on
 * the same port, and closing a client repeatedly before reconnecting. Each tool reports received
 * data through its EventHandler field. Messages turns the first Message event into a task the test
 * can await with a timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Utils.TcpTools;
using Xunit;

namespace EscLink.Tests
{
    public class TcpToolsTests
    {
        static ushort FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ushort port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// TrySetResult keeps only the first message and ignores later ones.
        /// RunContinuationsAsynchronously stops the awaiting test from resuming on the tool's
        /// receive thread inside the handler.
        /// </summary>
        static TaskCompletionSource<string> Messages(out TcpUtils.DelegateTcpEventHandler handler)
        {
            var got = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            handler = m => { if (m.Event == TcpUtils.TcpEvent.Message) got.TrySetResult(Encoding.UTF8.GetString(m.Message.ToArray())); };
            return got;
        }

        [Fact]
        public async Task ServerAndClientExchangeAMessageEachWay()
        {
            ushort port = FreePort();
            var server = new TcpUtils.TcpServerTool();
            var client = new TcpUtils.TcpClientTool();
            // The out argument writes straight into the public EventHandler field, before Start or
            // Connect, so no early message is missed.
            var atServer = Messages(out server.EventHandler);
            var atClient = Messages(out client.EventHandler);

            Assert.True(server.Start("127.0.0.1", port));
            try
            {
                Assert.True(client.Connect("127.0.0.1", port));
                // Send returns the byte count; "hello" is 5 bytes in UTF-8.
                Assert.Equal(5, client.Send("hello"));
                Assert.Equal("hello", await atServer.Task.WaitAsync(TimeSpan.FromSeconds(5)));

                // Single also asserts the server holds exactly one connection.
                Assert.Equal(3, server.Send(server.Clients.Single(), "ack"));
                Assert.Equal("ack", await atClient.Task.WaitAsync(TimeSpan.FromSeconds(5)));
                client.Close();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task RestartedServerReceives()
        {
            ushort port = FreePort();
            var server = new TcpUtils.TcpServerTool();
            Assert.True(server.Start("127.0.0.1", port));
            server.Stop();
            // A second Start on the same port must succeed, so Stop has to release the listening
            // socket.
            Assert.True(server.Start("127.0.0.1", port));
            try
            {
                // The handler is set only after the restart, so the server must use whatever
                // handler is set when data arrives.
                var atServer = Messages(out server.EventHandler);
                using var peer = new TcpClient("127.0.0.1", port);
                peer.GetStream().Write(Encoding.UTF8.GetBytes("hello"));
                Assert.Equal("hello", await atServer.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task ClosedClientConnectsAgainAndReceives()
        {
            // A plain TcpListener on port 0 acts as the peer, with no FreePort race.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            var client = new TcpUtils.TcpClientTool();
            // Close before any Connect must not throw.
            client.Close();
            try
            {
                Assert.True(client.Connect("127.0.0.1", port));
                (await listener.AcceptTcpClientAsync()).Dispose();
                client.Close();
                // A second Close in a row must also be harmless.
                client.Close();

                var atClient = Messages(out client.EventHandler);
                // The same client object must connect again after being closed, and receive on the
                // new connection.
                Assert.True(client.Connect("127.0.0.1", port));
                using var peer = await listener.AcceptTcpClientAsync();
                peer.GetStream().Write(Encoding.UTF8.GetBytes("again"));
                Assert.Equal("again", await atClient.Task.WaitAsync(TimeSpan.FromSeconds(5)));
                client.Close();
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
