/*
 * Starts or stops the Windows service named Agent according to the first argument, then polls
 * until it reports Running or Stopped. Exit code 0 covers success and a missing or unknown
 * command; exit code 1 follows any exception, including a timed-out wait, after printing its
 * message.
 */
using System;

namespace AgentController
{
    internal class Program
    {
        /// <summary>
        /// Shared with WaitForStatus, which refreshes and reads it, so Main must assign it before
        /// any wait.
        /// </summary>
        internal static System.ServiceProcess.ServiceController service;
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("You cannot call this executable directly");
                Environment.Exit(0);
            }
            
            service = new System.ServiceProcess.ServiceController("Agent");
            
            try
            {
                switch (args[0])
                {
                    // start the windows service called agent
                    case "start":
                        service.Start();
                        WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, 10);
                        break;
                    case "stop":
                        service.Stop();
                        WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, 10);
                        break;
                    default:
                        Console.WriteLine("Unknown command: " + args[0]);
                        Environment.Exit(0);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (" + args[0] + "): " + ex.Message);
                Environment.Exit(1);
            }

            Environment.Exit(0);
        }

        private static void WaitForStatus(System.ServiceProcess.ServiceControllerStatus desiredStatus, int timeoutSeconds)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Polling every 500 ms gives about 20 checks in 10 seconds before the TimeoutException
            // reaches Main's catch.
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(timeoutSeconds))
            {
                // Without Refresh, Status would keep returning the cached value.
                service.Refresh();
                if (service.Status == desiredStatus) return;
                System.Threading.Thread.Sleep(500);
            }
            throw new TimeoutException("Service " + service.ServiceName + " did not reach " + desiredStatus + " within " + timeoutSeconds + " seconds.");
        }
    }
}
