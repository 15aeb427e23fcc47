using System.Text.Json;

namespace welretec.Models;

/// <summary>소켓 이벤트 (eventType + data 구조)</summary>
public class SocketEvent
{
    public string EventType { get; set; } = "";
    /// <summary>
    /// The payload is kept as raw JSON and is interpreted according to EventType.
    /// </summary>
    public JsonElement? Data { get; set; }
}
