/*
 * Extension methods that read one complete WebSocket message into a byte segment and send a byte
 * array as a single binary message. Both return early when the socket is not open.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities.Common.WebSockets
{
    public static class WebSocketHelper
    {
        #region Methods

        public static async Task<ArraySegment<byte>> ReadFullMessageData(this WebSocket socket, CancellationToken token, Int32 bufferSize = 4096)
        {
            // A default segment (null Array) signals that no message was read, which callers must
            // tell apart from a valid empty message.
            if (socket.State != WebSocketState.Open)
            {
                return default(ArraySegment<byte>);
            }

            ArraySegment<byte> resultData = new ArraySegment<byte>(Array.Empty<byte>());
            // The pool may rent a buffer larger than bufferSize, and the segment spans the whole
            // array, so each receive can fill up to the rented length.
            Byte[] buffer = ArrayPool<Byte>.Shared.Rent(bufferSize);
            try
            {
                WebSocketReceiveResult? socketResult;
                do
                {
                    ArraySegment<Byte> bufferSegment = new ArraySegment<Byte>(buffer);
                    socketResult = await socket.ReceiveAsync(bufferSegment, token)
                        .ConfigureAwait(false);
                    // The socket leaves Open after, for example, a close frame, and the partial
                    // data gathered so far is then dropped.
                    if (socket.State != WebSocketState.Open)
                    {
                        return default(ArraySegment<byte>);
                    }

                    // Each frame builds a fresh array and copies both parts into it. For example,
                    // three 4096-byte frames make arrays of 4096, 8192 and 12288 bytes.
                    Byte[] data = new Byte[resultData.Count + socketResult.Count];
                    Buffer.BlockCopy(resultData.Array, 0, data, 0, resultData.Count);
                    Buffer.BlockCopy(bufferSegment.Array, 0, data, resultData.Count, socketResult.Count);

                    resultData = new ArraySegment<Byte>(data);
                } while (socketResult?.EndOfMessage == false);
            }
            finally
            {
                ArrayPool<Byte>.Shared.Return(buffer);
            }

            return resultData;
        }

        public static Task SendData(this WebSocket socket, Byte[] data, CancellationToken token)
        {
            if (socket.State != WebSocketState.Open)
            {
                return Task.CompletedTask;
            }

            ArraySegment<Byte> bufferSegment = new ArraySegment<Byte>(data, 0, data.Length);

            // The whole array is sent as one binary message, with endOfMessage set to true.
            return socket.SendAsync(bufferSegment, WebSocketMessageType.Binary, true,
                token);
        }

        #endregion
    }
}
