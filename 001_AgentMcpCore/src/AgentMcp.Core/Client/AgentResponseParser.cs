using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentMcp.Core.Client;

/// <summary>
/// Turns whatever Agent answered with into something we can act on without throwing.
///
/// <para>Agent's error conventions are inconsistent rather than loud: an unrecognised
/// command can still come back as HTTP 200 with an error payload, so classification
/// has to happen on the body.</para>
/// </summary>
public static class AgentResponseParser
{
    public static AgentResult<JsonNode?> Parse(byte[] raw, string what)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(raw);
        }
        catch (JsonException)
        {
            // Only the first 120 bytes go into the message. A multi-byte character cut at that
            // boundary decodes to a replacement character rather than throwing.
            var text = Encoding.UTF8.GetString(raw, 0, Math.Min(raw.Length, 120));
            return AgentResult<JsonNode?>.Error("Agent returned a non-JSON response: " + text.Trim());
        }

        return Interpret(node, what);
    }

    public static AgentResult<JsonNode?> Parse(string raw, string what)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(raw);
        }
        catch (JsonException)
        {
            // This uses the same 120-character cap as the byte overload, so both paths report
            // alike.
            return AgentResult<JsonNode?>.Error("Agent returned a non-JSON response: " + raw.Substring(0, Math.Min(raw.Length, 120)).Trim());
        }

        return Interpret(node, what);
    }

    private static AgentResult<JsonNode?> Interpret(JsonNode? node, string what)
    {
        // A body of the JSON literal null parses to a null node and lands here.
        if (node is null)
        {
            return AgentResult<JsonNode?>.Error("Agent returned an empty response.");
        }

        if (node is JsonObject obj)
        {
            // Two shapes are recognised: a "Command not found" status, and an
            // error object with at most an accompanying message. A caller reading only
            // `data` would otherwise see "nothing" with no way to tell that anything
            // went wrong. So inspect both rather than assuming the reply is ours.
            if (obj["status"] is JsonValue statusProp
                && statusProp.TryGetValue<string>(out var status)
                && status.Equals("Command not found", StringComparison.OrdinalIgnoreCase))
            {
                return AgentResult<JsonNode?>.NotSupported($"'{what}' is unknown to this Agent");
            }

            // Count <= 2 limits this to "error" plus at most one other property. A larger object
            // that happens to carry an error field is passed through as Ok data.
            if (obj["error"] is JsonValue errorProp && obj.Count <= 2)
            {
                // A non-string code such as 42 is reported as its raw JSON text, "42".
                var text = errorProp.TryGetValue<string>(out var s)
                    ? s
                    : errorProp.ToJsonString();
                // A blank error string falls through and the reply is returned as Ok.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Prefer a human message when one accompanies the code.
                    if (obj["message"] is JsonValue msgProp && msgProp.TryGetValue<string>(out var m) && !string.IsNullOrWhiteSpace(m))
                    {
                        text = text + ": " + m;
                    }
                    return AgentResult<JsonNode?>.Error(text);
                }
            }
        }

        return AgentResult<JsonNode?>.Ok(node);
    }

    /// <summary>
    /// Pulls a base64-encoded JPEG out of the <c>jpeg</c> property of an Agent reply.
    /// Returns an error result when the Agent gave us nothing to show.
    /// </summary>
    public static AgentResult<byte[]> ExtractJpeg(AgentResult<JsonNode?> r)
    {
        if (!r.IsOk)
        {
            // The failure status, message and LastSeen carry over unchanged.
            return r.Cast<byte[]>();
        }

        string? b64 = null;
        // Only a top-level string "jpeg" counts. A null Value, or a missing, null or non-string
        // property, ends in the no-image error.
        if (r.Value?["jpeg"] is JsonValue direct && direct.TryGetValue<string>(out var d))
        {
            b64 = d;
        }

        if (string.IsNullOrEmpty(b64))
        {
            return AgentResult<byte[]>.Error("Agent returned no image data.");
        }

        try
        {
            return AgentResult<byte[]>.Ok(Convert.FromBase64String(b64));
        }
        catch (FormatException)
        {
            return AgentResult<byte[]>.Error("Agent returned malformed image data.");
        }
    }
}
