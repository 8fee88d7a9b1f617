using System.Text;
using AgentMcp.Core.Client;
using AgentMcp.Core.Model;

namespace AgentMcp.Tests;

/// <summary>The library's own rules that every tool rests on: event ids, reply parsing, result wording.</summary>
public class LibraryTests
{
    [Fact]
    public void EventIdRoundTrips()
    {
        var id = EventIdCodec.Encode(2, 3, "3_2026-12-09_10-12-33.mp4");
        Assert.True(EventIdCodec.TryParse(id, out var ot, out var oid, out var fn));
        Assert.Equal((2, 3, "3_2026-12-09_10-12-33.mp4"), (ot, oid, fn));
    }

    [Theory]
    [InlineData("2:1:../secret.mp4")]
    [InlineData("2:1:a/b.mp4")]
    [InlineData("2:1")]
    [InlineData("x:1:a.mp4")]
    [InlineData("2:1: ")]
    public void EventIdRefusesTraversalAndMissingParts(string id)
        => Assert.False(EventIdCodec.TryParse(id, out _, out _, out _));

    [Fact]
    public void ParserSortsRepliesByShape()
    {
        var notJson = AgentResponseParser.Parse("<html>Server Error</html>", "getstatus");
        Assert.Equal(AgentStatus.Error, notJson.Status);
        Assert.Contains("non-JSON", notJson.Message);

        Assert.Equal(AgentStatus.NotSupported, AgentResponseParser.Parse("{\"status\":\"Command not found\"}", "frob").Status);

        var err = AgentResponseParser.Parse(Encoding.UTF8.GetBytes("{\"error\":\"bad id\",\"message\":\"no such rule\"}"), "deleterule");
        Assert.Equal((AgentStatus.Error, "bad id: no such rule"), (err.Status, err.Message));

        // An object with more than an error and a message is a real answer that carries an error field.
        Assert.True(AgentResponseParser.Parse("{\"error\":\"\",\"a\":1,\"b\":2}", "x").IsOk);
    }

    [Fact]
    public void JpegIsTakenFromTheReply()
    {
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 };
        var ok = AgentResponseParser.ExtractJpeg(AgentResponseParser.Parse("{\"jpeg\":\"" + Convert.ToBase64String(jpeg) + "\"}", "getimage"));
        Assert.Equal(jpeg, ok.Value);
        Assert.Equal("Agent returned no image data.", AgentResponseParser.ExtractJpeg(AgentResponseParser.Parse("{}", "getimage")).Message);
        Assert.Equal("Agent returned malformed image data.", AgentResponseParser.ExtractJpeg(AgentResponseParser.Parse("{\"jpeg\":\"@@\"}", "getimage")).Message);
    }

    [Fact]
    public void DescribeNamesEachStatus()
    {
        var seen = new DateTimeOffset(2026, 12, 9, 8, 0, 0, TimeSpan.Zero);
        Assert.Equal("Server 'local' is offline and has not been seen since this MCP server started.",
            AgentResult<int>.Offline(null).Describe("local"));
        Assert.Equal($"Server 'local' is offline, last seen {seen.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}.",
            AgentResult<int>.Offline(seen).Describe("local"));
        Assert.Equal("Not available on this Agent version: sheets", AgentResult<int>.NotSupported("sheets").Describe("local"));
        Assert.Equal("Agent error: boom", AgentResult<int>.Error("boom").Describe("local"));
        Assert.Equal("OK", AgentResult<int>.Ok(1).Describe("local"));
    }
}
