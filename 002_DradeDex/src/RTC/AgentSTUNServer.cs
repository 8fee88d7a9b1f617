/*
 * Runs one process-wide STUN server on two UDP ports on all local addresses, with all of its state
 * in static fields guarded by a single lock. Start checks the ports, keeps a server already
 * running on the same pair, and otherwise tears down the old server and wires two new listeners
 * into the server's primary and secondary handlers. StopLocked is the shared teardown behind
 * Start, its failure path and Stop, and must only run with the lock held.
 */
using SIPSorcery.Net;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace RTC
{
    public static class AgentSTUNServer
    {
        private static STUNServer stunServer;
        private static STUNListener primarySTUNListener;
        private static STUNListener secondarySTUNListener;
        /// <summary>
        /// Replaced on every Start call, even one that fails port validation, and read when each
        /// trace event fires, so earlier handlers also report to the newest callback.
        /// </summary>
        private static EventHandler logCallback;
        private static readonly Lock _stateLock = new();
        private static bool _stunServerEnabled = false;

        private static void EnableLogger()
        {
            // EnableLogger runs once per newly built server, so each server instance gets exactly
            // one handler per trace event.
            stunServer.STUNPrimaryRequestInTraceEvent += (localEndPoint, fromEndPoint, stunMessage) => { logCallback?.Invoke($"pri recv {localEndPoint}<-{fromEndPoint}: {stunMessage}", EventArgs.Empty); };
            stunServer.STUNSecondaryRequestInTraceEvent += (localEndPoint, fromEndPoint, stunMessage) => { logCallback?.Invoke($"sec recv {localEndPoint}<-{fromEndPoint}: {stunMessage}", EventArgs.Empty); };
            stunServer.STUNPrimaryResponseOutTraceEvent += (localEndPoint, fromEndPoint, stunMessage) => { logCallback?.Invoke($"pri send {localEndPoint}->{fromEndPoint}: {stunMessage}", EventArgs.Empty); };
            stunServer.STUNSecondaryResponseOutTraceEvent += (localEndPoint, fromEndPoint, stunMessage) => { logCallback?.Invoke($"sec send {localEndPoint}->{fromEndPoint}: {stunMessage}", EventArgs.Empty); };
        }

        /// <summary>
        /// Starts the internal STUN server on the two UDP ports, or keeps it
        /// running when it already listens on them.
        /// </summary>
        public static bool Start(int port1, int port2, EventHandler log)
        {
            using (_stateLock.EnterScope())
            {
                logCallback = log;
                if (!IsValidPort(port1) || !IsValidPort(port2))
                {
                    logCallback?.Invoke($"Invalid internal STUN Server ports {port1}, {port2}", EventArgs.Empty);
                    return false;
                }
                // Calling Start(3478, 3479) twice keeps the first server and its sockets; only the
                // log callback changes.
                if (_stunServerEnabled && port1 == _port1 && port2 == _port2)
                    return true;

                // A server on other ports is closed first so its sockets are released before new
                // ones are bound.
                StopLocked();
                try
                {
                    var primaryEndPoint = new IPEndPoint(IPAddress.Any, port1);
                    var secondaryEndPoint = new IPEndPoint(IPAddress.Any, port2);
                    primarySTUNListener = new STUNListener(primaryEndPoint);
                    secondarySTUNListener = new STUNListener(secondaryEndPoint);
                    stunServer = new STUNServer(primaryEndPoint, primarySTUNListener.Send, secondaryEndPoint, secondarySTUNListener.Send);
                    primarySTUNListener.MessageReceived += stunServer.STUNPrimaryReceived;
                    secondarySTUNListener.MessageReceived += stunServer.STUNSecondaryReceived;
                    EnableLogger();
                }
                catch (SocketException excp)
                {
                    logCallback?.Invoke("Exception AgentSTUNServer Start. " + excp.Message, EventArgs.Empty);
                    // If binding the second port throws, the first listener is open but no server
                    // exists yet, and StopLocked only closes listeners when a server exists, so it
                    // is closed here.
                    primarySTUNListener?.Close();
                    StopLocked();
                    return false;
                }
                // Ports are recorded only after both binds succeed, so the early-return check
                // compares against live sockets.
                _port1 = port1;
                _port2 = port2;
                _stunServerEnabled = true;
                logCallback?.Invoke("Start internal STUN Server", EventArgs.Empty);
                return true;
            }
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
            // Cleared even when closing threw, so the next Start rebuilds instead of returning
            // early.
            _stunServerEnabled = false;
        }

        /// <summary>
        /// Port 0 is rejected along with anything above 65535.
        /// </summary>
        private static bool IsValidPort(int port) => port >= 1 && port <= 65535;

        /// <summary>
        /// Only meaningful while _stunServerEnabled is true; StopLocked leaves the old values in
        /// place.
        /// </summary>
        private static int _port1;
        private static int _port2;
    }
}
