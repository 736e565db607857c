using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BrasaVik.Core.IntranetSync;

/// <summary>JSON text frames for the intranet sync WebSocket: every message is an object with a <c>type</c>.</summary>
internal static class WebSocketSyncProtocol
{
    public static Task SendAsync(WebSocket ws, object message, CancellationToken ct) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, ct);

    public static Task SendErrorAsync(WebSocket ws, string message, CancellationToken ct) =>
        SendAsync(ws, new { type = "error", message }, ct);

    /// <summary>Reads one whole message; null when the peer closes.</summary>
    public static async Task<JsonDocument?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
    }
}
