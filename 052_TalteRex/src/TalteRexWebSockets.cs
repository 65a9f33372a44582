/*
 * Echoes every websocket frame back to the sender until the client starts a close. It then
 * completes the close handshake with the client's status and description and returns true. Frames
 * are read into one 4 KiB buffer, so a larger message comes back in several pieces, with each
 * piece's EndOfMessage flag passed through.
 */
using System.Net.WebSockets;

namespace TalteRex
{
    public class TalteRexWebSockets
    {
        public static async Task<bool> EchoWebSocket(HttpContext context, WebSocket webSocket)
        {
            var buffer = new byte[1024 * 4];
            var receiveResult = await webSocket.ReceiveAsync(
                new ArraySegment<byte>(buffer), CancellationToken.None);

            while (!receiveResult.CloseStatus.HasValue)
            {
                await webSocket.SendAsync(
                    new ArraySegment<byte>(buffer, 0, receiveResult.Count),
                    receiveResult.MessageType,
                    receiveResult.EndOfMessage,
                    CancellationToken.None);

                receiveResult = await webSocket.ReceiveAsync(
                    new ArraySegment<byte>(buffer), CancellationToken.None);
            }

            await webSocket.CloseAsync(
                receiveResult.CloseStatus.Value,
                receiveResult.CloseStatusDescription,
                CancellationToken.None);

            return true;
        }
    }
}
