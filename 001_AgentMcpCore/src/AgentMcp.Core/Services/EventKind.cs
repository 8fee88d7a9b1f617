namespace AgentMcp.Core.Services;

/// <summary>Which Agent event log a trigger or subscription reports.</summary>
public enum EventKind
{
    /// <summary>Every event, Alert and AIAlert alike.</summary>
    All = 0,
    /// <summary>Category=Alert — playback, connection, source events.</summary>
    Alert = 1,
    /// <summary>Category=AIAlert — detections, SIR, crowds, human counts...</summary>
    AiAlert = 2,
}
