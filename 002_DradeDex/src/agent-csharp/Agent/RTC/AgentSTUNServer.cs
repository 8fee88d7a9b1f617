using SIPSorcery.Net;
using System;
using System.Net.Sockets;
using System.Threading;


namespace RTC
{
    public static class AgentSTUNServer
    {
        private static STUNServer stunServer;
        private static STUNListener primarySTUNListener;
        private static STUNListener secondarySTUNListener;
        private static EventHandler logCallback;
        private static readonly Lock _stateLock = new();
        private static bool _stunServerEnabled = false;

        private static void EnableLogger()
        {
            stunServer.STUNPrimaryRequestInTraceEvent += (localEndPoint, fromEndPoint, stunMessage) => { logCallback?.Invoke($"pri recv {localEndPoint}<-{fromEndPoint}: {stunMessage}", EventArgs.Empty); };
            stunServer.STUNSecondaryRequestInTraceEvent += (localEndPoint, fromEndPoint, stunMessage) => { logCallback?.Invoke($"sec recv {localEndPoint}<-{fromEndPoint}: {stunMessage}", EventArgs.Empty); };
            stunServer.STUNPrimaryResponseOutTraceEvent += (localEndPoint, fromEndPoint, stunMessage) => { logCallback?.Invoke($"pri send {localEndPoint}->{fromEndPoint}: {stunMessage}", EventArgs.Empty); };
            stunServer.STUNSecondaryResponseOutTraceEvent += (localEndPoint, fromEndPoint, stunMessage) => { logCallback?.Invoke($"sec send {localEndPoint}->{fromEndPoint}: {stunMessage}", EventArgs.Empty); };
        }

        /// <summary>
        /// Stops the internal STUN server AND releases its UDP listen sockets.
        /// Callers must invoke this on app exit since stunServer is a static
        /// that otherwise keeps the port bound for the entire app domain.
        /// </summary>
        public static void Stop()
        {
            using (_stateLock.EnterScope())
            {
                StopLocked();
            }
        }

        /// <summary>
        /// Caller must hold _stateLock. Kept private so external callers can't
        /// accidentally bypass the scope.
        /// </summary>
        private static void StopLocked()
        {
            try
            {
                if (stunServer != null)
                {
                    logCallback?.Invoke("Stop internal STUN Server", EventArgs.Empty);
                    primarySTUNListener?.Close();
                    secondarySTUNListener?.Close();
                    stunServer.Stop();
                    stunServer = null;
                }
                primarySTUNListener = null;
                secondarySTUNListener = null;
            }
            catch (Exception excp)
            {
                logCallback?.Invoke("Exception AgentSTUNServer Stop. " + excp.Message, EventArgs.Empty);
            }
            _stunServerEnabled = false;
        }

        private static bool IsValidPort(int port) => port >= 1 && port <= 65535;

        private static int _port1;
        private static int _port2;
    }
}
