namespace AgentMcp.Core.Model;

/// <summary>One tile's provenance: when it was taken and from which source file.</summary>
public sealed record TimelineTile(DateTimeOffset Time, string Filename, bool Ok);

/// <summary>A composed timeline grid plus the legend needed to index into it.</summary>
public sealed record TimelineSheet(
    DateTimeOffset From,
    DateTimeOffset To,
    byte[] Jpeg,
    IReadOnlyList<TimelineTile> Tiles);
