/*
 * Tests TALBEREL's TCPServer in two modes. With Start(port, true), each text line a client sends
 * raises OnCommandReceived with the client's id and stream. With Start(port, false), a client
 * speaks a byte protocol that is relayed to a connected controller, optionally behind a password.
 * Client retries until the server accepts. Receive reads an exact byte count. ClosedByServer
 * checks whether the server has closed the socket. Dispose stops the server and disconnects the
 * controller.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using Talberel = TALBEREL.TALBEREL;

namespace Tests
{
    public class TCPServerTests : IDisposable
    {
        private readonly int port = StandIn.FreePort();
        private readonly Talberel talberel = new Talberel();

        public void Dispose()
        {
            talberel.TCPServer.Stop();
            talberel.Disconnect();
        }

        private TcpClient Client()
        {
            // Tries up to 51 times, 100 ms apart, because the server may not be listening yet; the
            // last failure is rethrown.
            for (int i = 0; ; i++)
                try
                {
                    var client = new TcpClient("127.0.0.1", port);
                    // Reads fail after 5 s instead of hanging the test.
                    client.ReceiveTimeout = 5000;
                    return client;
                }
                catch (SocketException)
                {
                    if (i == 50)
                        throw;
                    Thread.Sleep(100);
                }
        }

        private static void Send(TcpClient client, params byte[] data)
        {
            client.GetStream().Write(data, 0, data.Length);
        }

        private static byte[] Receive(TcpClient client, int count)
        {
            var data = new byte[count];
            // A single Read may return fewer bytes than asked, so it loops until count bytes have
            // arrived. A zero-length read means the connection closed and fails the test.
            for (int read = 0; read < count; )
            {
                int n = client.GetStream().Read(data, read, count - read);
                Assert.True(n > 0, "closed by the server");
                read += n;
            }
            return data;
        }

        private static bool ClosedByServer(TcpClient client)
        {
            // A zero-byte read or an IOException both count as closed.
            try { return client.GetStream().Read(new byte[16], 0, 16) == 0; }
            catch (System.IO.IOException) { return true; }
        }

        [Fact]
        public void EventModeRaisesEachLine()
        {
            var lines = new BlockingCollection<string>();
            var connections = new BlockingCollection<int>();
            var server = talberel.TCPServer;
            server.OnConnection += (stream, id) => connections.Add(id);
            server.OnCommandReceived += (line, stream, id) =>
            {
                lines.Add(id + ":" + line);
                stream.Write(Encoding.ASCII.GetBytes("ok\n"), 0, 3);
            };
            server.Start(port, true);

            using (var first = Client())
            {
                Assert.True(connections.TryTake(out int firstId, 5000));
                var second = Client();
                Assert.True(connections.TryTake(out int secondId, 5000));
                // The backspace removes the x, so the handler receives "forward", prefixed here
                // with the client's id.
                Send(first, Encoding.ASCII.GetBytes("forwarx\bd\n"));
                Assert.True(lines.TryTake(out string line, 5000));
                Assert.Equal(firstId + ":forward", line);
                // The bytes 32 and 8 arrive before the handler's "ok\n", five bytes in all.
                Assert.Equal(new byte[] { 32, 8, (byte)'o', (byte)'k', 10 }, Receive(first, 5));

                var clients = server.GetConnectedClients();
                Assert.Equal(2, clients.Length);
                Assert.Equal("127.0.0.1", clients[0].Address);
                // The first entry is the first client; its Port is that client's local port.
                Assert.Equal(((System.Net.IPEndPoint)first.Client.LocalEndPoint).Port, clients[0].Port);

                // Closes only the second client; DisconnectClients then closes the first.
                server.CloseClientById(secondId);
                Assert.True(ClosedByServer(second));
                second.Close();
                server.DisconnectClients();
                Assert.True(ClosedByServer(first));
            }
            server.Stop();
            Assert.False(server.IsRunning);
            // After Stop, nothing accepts on the port, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Fact]
        public void ProtocolModeRelaysToTheController()
        {
            int boardPort = StandIn.FreePort();
            using (var board = new StandIn("Controller.exe", boardPort + " adc=0,9 distance=30"))
            {
                talberel.Connect("127.0.0.1", boardPort);
                talberel.TCPServer.Start(port, false);
                using (var client = Client())
                {
                    Send(client, (byte)'U');
                    // The byte 'U' is answered with REQUIRED_FIRMWARE times ten, as a byte.
                    Assert.Equal((byte)(Talberel.REQUIRED_FIRMWARE * 10), Receive(client, 1)[0]);
                    // A batch of commands in one write. The five reply bytes include 9 and 30, the
                    // adc and distance values the board was started with. The board lines follow
                    // in the order shown below.
                    Send(client, 160 + 3, 90, 100 + 4, 140 + 4, 181, 212, 5, 11, 1, 2, 190 + 5, 3, 2, 0x70, 1, 35, 3);
                    Assert.Equal(new byte[] { 1, 9, 30, 0, 2 }, Receive(client, 5));
                    board.Expect("servo D3 position 90");
                    board.Expect("digital D4 high");
                    board.Expect("HC-SR04 D2 echo D5 read 30");
                    board.Expect("encoder 1 set 2");
                    board.Expect("serial D5 38400 baud 70-01");
                    board.Expect("BV4113 forward");
                }
            }
        }

        [Fact]
        public void ProtocolModeChecksThePassword()
        {
            // The password is set before Start, so every client must send it first.
            talberel.TCPServer.TCPPassword = "secret";
            talberel.TCPServer.Start(port, false);
            using (var client = Client())
            {
                Send(client, Encoding.ASCII.GetBytes("wrong"));
                // A wrong password makes the server close the connection.
                Assert.True(ClosedByServer(client));
            }
            using (var client = Client())
            {
                Send(client, Encoding.ASCII.GetBytes("secret"));
                Thread.Sleep(300);
                Send(client, (byte)'U');
                // After the right password, 'U' gets the same firmware reply as with no password
                // set.
                Assert.Equal((byte)(Talberel.REQUIRED_FIRMWARE * 10), Receive(client, 1)[0]);
            }
        }
    }
}
