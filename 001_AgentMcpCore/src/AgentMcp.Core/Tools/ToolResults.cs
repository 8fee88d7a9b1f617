using System.Text.Json;
using System.Text.Json.Serialization;

using AgentMcp.Core.Client;

using ModelContextProtocol.Protocol;

namespace AgentMcp.Core.Tools;

/// <summary>
/// Builders for the CallToolResult payloads every tool returns. Keeps individual tools free of protocol-shape boilerplate.
/// </summary>
internal static class ToolResults
{
    private static readonly JsonSerializerOptions Compact = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    /// Plain-text result.
    /// </summary>
    public static CallToolResult Text(string text) => new()
    {
        Content = [new TextContentBlock { Text = text }],
    };

    /// <summary>
    /// JSON result rendered as text (agent-authored content can carry JSON-ish text and a text block is the least surprising carrier).
    /// </summary>
    public static CallToolResult Json<T>(T value) => Text(JsonText(value));

    /// <summary>
    /// Serialises a value to compact snake_case JSON text.
    /// </summary>
    public static string JsonText<T>(T value) => JsonSerializer.Serialize(value, Compact);

    /// <summary>
    /// Failure result: IsError with a readable one-liner.
    /// </summary>
    public static CallToolResult Error(string message) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = message }],
    };

    /// <summary>
    /// Image + caption result.
    /// </summary>
    public static CallToolResult Image(byte[] jpeg, string caption)
    {
        // Data holds the Base64 text of the JPEG as UTF-8 bytes, not the raw JPEG bytes, so a
        // 30,000-byte image goes out as 40,000 bytes. The MIME type is always image/jpeg, so
        // callers must pass JPEG data. The caption block comes before the image.
        return new CallToolResult
        {
            Content =
            [
                new TextContentBlock { Text = caption },
                new ImageContentBlock
                {
                    Data = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(jpeg)),
                    MimeType = "image/jpeg",
                },
            ],
        };
    }

    /// <summary>
    /// A failed AgentResult as an MCP error result.
    /// </summary>
    public static CallToolResult Failure<T>(AgentResult<T> result, string serverName) => Error(result.Describe(serverName));

    /// <summary>
    /// Local-time ISO-8601 string. (We tell the agent the local timezone in our instructions, so local time avoids mental UTC conversion.)
    /// </summary>
    public static string LocalTime(DateTimeOffset utc) => utc.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz");
}
