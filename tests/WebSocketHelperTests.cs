/*
 * Checks the WebSocket helper extensions over a real loopback TCP pair: a message sent in several
 * frames must come back whole from ReadFullMessageData, SendData must arrive as one complete
 * binary message, and reads after the peer closes yield a null array.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Utilities.Common.WebSockets;
using Xunit;

namespace Tests
{
    public class WebSocketHelperTests
    {
        [Fact]
        public async Task WholeMessagesCrossALoopbackSocketPair()
        {
            // Bounds the whole test to ten seconds, so a stalled send or receive fails it instead
            // of hanging.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            CancellationToken token = timeout.Token;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, token);
            using TcpClient accepted = await listener.AcceptTcpClientAsync(token);
            listener.Stop();
            using WebSocket server = WebSocket.CreateFromStream(accepted.GetStream(), true, null, TimeSpan.Zero);
            using WebSocket caller = WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.Zero);

            byte[] message = Encoding.UTF8.GetBytes(new string('x', 5000) + "end");
            // The 5003 bytes go out as frames of 1000, 1000, 1000, 1000, 1000 and 3, and only the
            // last sets EndOfMessage, when offset + count reaches 5003.
            for (int offset = 0; offset < message.Length; offset += 1000)
            {
                int count = Math.Min(1000, message.Length - offset);
                await caller.SendAsync(new ArraySegment<byte>(message, offset, count), WebSocketMessageType.Binary, offset + count == message.Length, token);
            }
            Assert.Equal(message, (await server.ReadFullMessageData(token, 256)).ToArray());

            await server.SendData(new byte[] { 1, 2, 3 }, token);
            var buffer = new byte[16];
            WebSocketReceiveResult received = await caller.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            Assert.Equal((WebSocketMessageType.Binary, true, 3), (received.MessageType, received.EndOfMessage, received.Count));
            Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Take(3));

            // Closing the caller's output sends a close frame to the server.
            await caller.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, token);
            Assert.Null((await server.ReadFullMessageData(token)).Array);
            // A second read after the close must also return a null array, not throw.
            Assert.Null((await server.ReadFullMessageData(token)).Array);
        }
    }
}
