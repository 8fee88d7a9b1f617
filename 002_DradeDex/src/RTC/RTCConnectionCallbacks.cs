/*
 * Bundles the handlers a connection raises for text and binary messages, ICE candidates and state
 * changes, answers and closing.
 */
using System;

namespace RTC;

public record RTCConnectionCallbacks(
    Action<string, string> OnDataMessage,
    Action<string, ReadOnlySpan<byte>> OnBinaryMessage,
    Action<string, int, string> OnIceCandidate,
    Action<uint> OnIceConnectionChange,
    Action<string> OnSuccessAnswer,
    Action OnClosed,
    EventHandler OnIceComplete
);
