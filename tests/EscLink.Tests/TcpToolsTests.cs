using System.Net;
using System.Net.Sockets;
using System.Text;
using Utils.TcpTools;
using Xunit;

namespace EscLink.Tests
{
    public class TcpToolsTests
    {
        [Fact]
        public async Task ServerAndClientExchangeAMessageEachWay()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ushort port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var server = new TcpUtils.TcpServerTool();
            var client = new TcpUtils.TcpClientTool();
            var atServer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var atClient = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.EventHandler = m => { if (m.Event == TcpUtils.TcpEvent.Message) atServer.TrySetResult(Encoding.UTF8.GetString(m.Message.ToArray())); };
            client.EventHandler = m => { if (m.Event == TcpUtils.TcpEvent.Message) atClient.TrySetResult(Encoding.UTF8.GetString(m.Message.ToArray())); };

            Assert.True(server.Start("127.0.0.1", port));
            try
            {
                Assert.True(client.Connect("127.0.0.1", port));
                Assert.Equal(5, client.Send("hello"));
                Assert.Equal("hello", await atServer.Task.WaitAsync(TimeSpan.FromSeconds(5)));

                Assert.Equal(3, server.Send(server.Clients.Single(), "ack"));
                Assert.Equal("ack", await atClient.Task.WaitAsync(TimeSpan.FromSeconds(5)));
                client.Close();
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
