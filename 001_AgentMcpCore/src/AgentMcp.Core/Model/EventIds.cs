using System.Globalization;

namespace AgentMcp.Core.Model;

/// <summary>
/// The composite event identifier we hand to clients.
///
/// <para>Agent's event clips live at <c>video?oid=&lt;object&gt;&amp;ot=&lt;objtype&gt;&amp;fn=&lt;file&gt;</c> and both
/// object-relative endpoints key off all three, so a bare file name is not
/// enough. We fold them into one opaque token so the public contract stays a single
/// <c>eventId</c>.</para>
///
/// <para>Colon separated rather than a delimiter the file name could collide with.</para>
/// </summary>
public static class EventIdCodec
{
    /// <summary>
    /// For example, Encode(2, 5, "clip.mp4") gives "2:5:clip.mp4"; object type comes first.
    /// </summary>
    public static string Encode(int ot, int oid, string filename) => $"{ot}:{oid}:{filename}";

    public static bool TryParse(string? id, out int ot, out int oid, out string filename)
    {
        // The outs are reset up front, so every false return leaves 0, 0 and an empty name.
        ot = 0;
        oid = 0;
        filename = string.Empty;
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        // `:` never appears in a file name, so two splits are unambiguous.
        var parts = id.Split(':', 3);
        if (parts.Length != 3)
        {
            return false;
        }

        // Integer style accepts a sign and surrounding whitespace, so "-1" and " 2" parse.
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out ot) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out oid))
        {
            return false;
        }

        filename = parts[2].Trim();

        // Defensive even though we round-trip our own encoding: a traversal sequence in
        // a file name would walk outside the camera's clip directory.
        if (filename.Length == 0 || filename.Contains('/') || filename.Contains('\\') || filename.Contains(".."))
        {
            return false;
        }

        return true;
    }
}
