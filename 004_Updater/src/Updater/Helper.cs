/*
 * Provides helpers for checking whether a TCP port can be bound, whether a named service is
 * installed, and stopping a service while blocking until its hosting process exits. The stop path
 * reads the service's process details natively and refuses shared, system-hosted or unknown
 * processes. It then starts a watcher thread before sending the stop. The caller sleeps on a
 * shared lock object until the watcher sets an exited flag.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace Updater;

public static class Helper
{
    private const int SC_STATUS_PROCESS_INFO = 0;
    private const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
    private const int SERVICE_RUNS_IN_SYSTEM_PROCESS = 0x00000001;

    [DllImport("advapi32", EntryPoint = "QueryServiceStatusEx")]
    private static extern bool QueryServiceStatusEx(
        IntPtr hService,
        int InfoLevel,
        ref SERVICE_STATUS_PROCESS lpBuffer,
        int cbBufSize,
        out int pcbBytesNeeded);

    /// <summary>
    /// Returns the port actually bound, so passing 0 yields one chosen by the system; any bind
    /// failure, such as the port being in use, gives -1.
    /// </summary>
    public static int tryPort(int port)
    {
        var tcpListener = new TcpListener(IPAddress.Any, port);
        try
        {
            tcpListener.Start();
            port = ((IPEndPoint) tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            return port;
        }
        catch
        {
            return -1;
        }
    }

    public static void StopServiceAndWaitForExit(string serviceName)
    {
        using (var serviceController = new ServiceController(serviceName))
        {
            var status = new SERVICE_STATUS_PROCESS();

            if (!QueryServiceStatusEx(serviceController.ServiceHandle.DangerousGetHandle(),
                SC_STATUS_PROCESS_INFO,
                ref status,
                Marshal.SizeOf(status),
                out _))
                throw new Exception("Couldn't obtain service process information.");

            // Only a process hosting this one service is waited on, since a shared host keeps
            // running after this service stops.
            if (status.dwServiceType != SERVICE_WIN32_OWN_PROCESS)
                throw new Exception(
                    "Can't wait for the service's hosting process to exit because there may be multiple services in the process (dwServiceType is not SERVICE_WIN32_OWN_PROCESS");

            if ((status.dwServiceFlags & SERVICE_RUNS_IN_SYSTEM_PROCESS) != 0)
                throw new Exception(
                    "Can't wait for the service's hosting process to exit because the hosting process is a critical system process that will not exit (SERVICE_RUNS_IN_SYSTEM_PROCESS flag set)");

            if (status.dwProcessId == 0)
                throw new Exception(
                    "Can't wait for the service's hosting process to exit because the process ID is not known.");

            using (var process = Process.GetProcessById(status.dwProcessId))
            {
                var data = new ProcessWaitForExitData();
                data.Process = process;
                // The Process handle is taken and the watcher started before Stop, so the wait
                // targets the process that hosted the service even if it exits quickly.
                var thread = new Thread(ProcessWaitForExitThreadProc)
                    {IsBackground = Thread.CurrentThread.IsBackground};
                thread.Start(data);

                serviceController.Stop();

                lock (data.Sync)
                {
                    // The loop re-checks the flag after each wakeup; because HasExited is set
                    // under the same lock, a pulse sent before this wait begins is not lost.
                    while (!data.HasExited)
                        Monitor.Wait(data.Sync);
                }
            }
        }
    }

    private static void ProcessWaitForExitThreadProc(object state)
    {
        var data = (ProcessWaitForExitData) state;
        try
        {
            data.Process.WaitForExit();
        }
        catch
        {
            // ignored
        }
        finally
        {
            // Set in finally so the caller is released even if WaitForExit throws; otherwise
            // StopServiceAndWaitForExit would block forever.
            lock (data.Sync)
            {
                data.HasExited = true;
                Monitor.PulseAll(data.Sync);
            }
        }
    }

    public static bool ServiceExists(string serviceName)
    {
        // Compares ServiceName ordinally and case-sensitively, not the display name.
        return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(serviceName));
    }

    private class ProcessWaitForExitData
    {
        public Process Process;
        public object Sync = new();
        public volatile bool HasExited;
    }

    /// <summary>
    /// Nine 4-byte fields in native order; Marshal.SizeOf of this struct is passed as the buffer
    /// size.
    /// </summary>
    private struct SERVICE_STATUS_PROCESS
    {
        public int dwServiceType;
        public int dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
        public int dwProcessId;
        public int dwServiceFlags;
    }
}
