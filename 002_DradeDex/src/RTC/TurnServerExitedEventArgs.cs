/*
 * Immutable event data carrying a TURN server's exit code and an optional restart delay.
 */
using System;

namespace RTC
{
    public sealed class TurnServerExitedEventArgs : EventArgs
    {
        public TurnServerExitedEventArgs(int exitCode, TimeSpan? restartIn)
        {
            ExitCode = exitCode;
            RestartIn = restartIn;
        }

        public int ExitCode { get; }

        public TimeSpan? RestartIn { get; }
    }
}
