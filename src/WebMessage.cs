/*
 * JSON message model: an action name plus an untyped payload under lowercase keys.
 */
using System.Text.Json.Serialization;

namespace VoiceChat.Client;

public class WebMessage
{
    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;
    
    [JsonPropertyName("data")]
    public object? Data { get; set; }
}
