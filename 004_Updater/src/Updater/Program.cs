/*
 * Acts as an updater for an agent: it needs at least one argument, stops the "Agent" service if it
 * exists and can stop, then installs either plugin zips or the newest application zip. Installing
 * is skipped on 64-bit Windows 7 or older. Afterwards it always restarts the agent, as the service
 * when the second argument is "-service" or as Agent.exe otherwise, and restarts the tray app if
 * one was killed. Each step logs through Log, whose accumulated text is written to update_log.txt
 * at the end, with a uniquely named file as fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using System.Linq;
using System.Threading;

namespace Updater;

internal class Program
{
    /// <summary>
    /// Starts null, which string concatenation treats as empty.
    /// </summary>
    private static string _log;
    /// <summary>
    /// Set by InstallUpdate when a running tray process was killed, so Main starts it again
    /// afterwards.
    /// </summary>
    private static bool _startTray = false;
    private static bool _service = false;
    /// <summary>
    /// Cache for AppPath; an empty string means not yet computed.
    /// </summary>
    private static string _apppath = "";

    private static readonly string Ds = Path.DirectorySeparatorChar.ToString();
    private static readonly string Dsa = Path.AltDirectorySeparatorChar.ToString();

    private static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("You cannot call this executable directly");
            Environment.Exit(0);
        }

        try
        {
            // Any second argument other than "-service" restarts the agent as a plain process.
            if (args.Length > 1)
                _service = args[1] == "-service";

            if (Helper.ServiceExists("Agent"))
            {
                var service = new ServiceController("Agent");
                // A service that cannot accept a stop, such as one already stopped, is left as is.
                if (service.CanStop)
                    Helper.StopServiceAndWaitForExit("Agent");
            }

            var isWindows7 = IsWindows7OrBelow();
            var is64 = Environment.Is64BitOperatingSystem;

            // 32-bit systems of any version and 64-bit systems newer than Windows 7 proceed; for
            // example 64-bit version 6.1 takes the else branch, while 6.2 installs.
            if (!isWindows7 || !is64)
            {
                // Any other first argument installs nothing but still restarts the agent below.
                switch (args[0])
                {
                    case "-plugins":
                        InstallPlugins();
                        break;
                    case "-32":
                    case "-64":
                        InstallUpdate();
                        break;
                }
            }
            else
            {
                Console.WriteLine("Cannot update - need newer Operating System (64 bit)");
            }
        }
        catch (Exception ex)
        {
            Log("Error: " + ex.Message);
        }

        // Reached even when installing failed, because the exception above is logged and
        // swallowed.
        if (_service)
        {
            Log("Starting Service");
            StartService();
        }
        else
        {
            Log("Starting " + ExePath + "Agent.exe");
            try
            {
                Process.Start(ExePath + "Agent.exe");
            }
            catch (Exception ex)
            {
                Log("Error: " + ex.Message);
            }
        }

        if (_startTray && !_service)
        {
            Log("Start tray app");
            try
            {
                Process.Start(ExePath + "AgentTray.exe");
            }
            catch (Exception ex)
            {
                Log("Error: " + ex.Message);
            }
        }
        try
        {
            // If this write fails, a GUID-suffixed name is tried, and a second failure is ignored.
            File.WriteAllText(ExePath + "update_log.txt", _log);
        }
        catch
        {
            try
            {
                File.WriteAllText(ExePath + "update_log_" + Guid.NewGuid() + ".txt", _log);
            }
            catch { }
        }
    }

    /// <summary>
    /// Errors from starting or from the 60-second wait are logged, not thrown, so Main still writes
    /// the log.
    /// </summary>
    public static void StartService(string serviceName = "Agent", int timeoutMilliseconds = 60* 1000)
    {
        var service = new ServiceController(serviceName);
        try
        {
            var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }
        catch (Exception ex)
        {
            Log("Error: " + ex.Message);
        }
    }

    private static bool IsWindows7OrBelow()
    {
        var os = Environment.OSVersion;
        var ver = os.Version;
        // Windows 7 is NT 6.1, so major below 6, or 6.0 and 6.1, count as old; non-NT platforms
        // return false.
        if (os.Platform == PlatformID.Win32NT)
        {
            if (ver.Major < 6)
                return true;
            if ((ver.Major == 6) && (ver.Minor <= 1))
                return true;
        }

        return false;
    }

    private static void InstallUpdate()
    {
        try
        {
            // Each tray process found sets _startTray before being killed; any failure ends the
            // loop and is ignored.
            foreach (var proc in Process.GetProcessesByName("AgentTray"))
            {
                _startTray = true;
                proc.Kill();
                proc.WaitForExit();
                proc.Dispose();
            }
        }
        catch (Exception) { }

        try
        {
            foreach (var proc in Process.GetProcessesByName("turnserver"))
            {
                proc.Kill();
                proc.WaitForExit();
                proc.Dispose();
            }
        }
        catch (Exception) { }

        var fName = "";
        // With no zip, fName stays empty, so File.Exists is asked about the folder path, returns
        // false and "not found" is logged.
        var zips = new DirectoryInfo(AppPath).GetFiles("*.zip").ToList();
        if (zips.Count > 0)
            fName = zips.OrderByDescending(p => p.CreationTime).First().Name;

        string path = AppPath;

        if (File.Exists(path + fName))
        {
            Log("Unzipping " + path + fName);
            try
            {
                Unzip(path, fName);
                Log("Deleting zip file");
                try
                {
                    // Reached only after a complete extraction, since Unzip rethrows on a file it
                    // cannot write.
                    File.Delete(path + fName);
                }
                catch (Exception ex)
                {
                    Log("Error: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Log("Error: " + ex.Message);
            }
        }
        else
            Log("Update " + path + fName + " not found");
    }

    private static string AppPath
    {
        get
        {
            if (_apppath != "") 
                return _apppath;

            _apppath = ExePath;
            Log("ExePath: " + ExePath);

            // Normalised to the primary separator with a trailing one, so callers append file
            // names directly.
            _apppath = _apppath.Replace(Dsa, Ds);

            if (!_apppath.EndsWith(Ds))
                _apppath += Ds;

            // The first read also changes the process working directory.
            Directory.SetCurrentDirectory(_apppath);

            return _apppath;
        }

    }

    private static string ExePath
    {
        get
        {
            return AppContext.BaseDirectory;
        }
    }

    private static void Unzip(string path, string name)
    {
        using (var archive = ZipFile.OpenRead(Path.Combine(path, name)))
        {
            // The trailing separator stops the prefix check from accepting a sibling folder, such
            // as "app2" for base "app".
            var basePath = Path.GetFullPath(path);
            if (!basePath.EndsWith(Ds) && !basePath.EndsWith(Dsa))
                basePath += Ds;

            foreach (var entry in archive.Entries)
            {
                var destinationPath = Path.GetFullPath(Path.Combine(path, entry.FullName));
                // Entries whose resolved path leaves the target folder, for instance names using
                // "..", are skipped.
                if (!destinationPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    Log("Error: entry " + entry.FullName + " is outside " + basePath);
                    continue;
                }

                var directoryPath = Path.GetDirectoryName(destinationPath);
                if (directoryPath != null)
                {
                    Directory.CreateDirectory(directoryPath);

                    // i only advances in the catch, so success breaks at once, while five failures
                    // one second apart rethrow.
                    for (var i = 0; i < 5;)
                    {
                        try
                        {
                            // Entries with zero compressed length, such as directory entries, are
                            // not written but are still logged as extracted.
                            if (entry.CompressedLength > 0)
                                entry.ExtractToFile(destinationPath, true);

                            Log("Message: extracted " + destinationPath);
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log("Error: " + destinationPath + " : " + ex.Message);
                            // File is likely locked, retry after a delay
                            i++;
                            Thread.Sleep(1000);
                            if (i == 5)
                            {
                                Log("Giving up on: " + destinationPath);
                                throw; // the zip is kept, so the update can be retried
                            }
                        }
                    }
                }
                else
                {
                    Log("Error: directory " + destinationPath + " is null");
                }
            }
        }
    }

    private static void InstallPlugins()
    {
        Log("Checking for plugin updates");
        var path = AppPath;
        var plugin_path = path + "Plugins";

        Log("Looking in " + plugin_path);
        // Each subfolder is one plugin; a missing Plugins folder throws, which Main logs.
        var plugins = Directory.GetDirectories(plugin_path);
        foreach (var plugin in plugins)
        {
            Log("Checking: " + plugin);
            // Newest first, so the first zip seen is the one that gets installed.
            var updates = Directory.GetFiles(plugin, "*.zip").OrderByDescending(f => File.GetCreationTime(f));
            foreach (var update in updates)
            {
                if (!File.Exists(update))
                    continue; // deleted with the other files when the newest zip was installed
                Log("Found: " + update);
                var zi = new FileInfo(update);
                var zdir = zi.Directory.FullName;
                // delete any other files
                var di = zi.Directory;
                if (di != null)
                {
                    // Older zips are deleted here too.
                    foreach (var fi in di.GetFiles())
                    {
                        if (fi.FullName != zi.FullName)
                        {
                            try
                            {
                                Log("Deleting " + fi.Name);
                                fi.Delete();
                            }
                            catch (Exception ex)
                            {
                                Log("Error deleting file " + fi.Name + ": " + ex.Message);
                            }
                        }
                    }
                }

                Log("Unzipping " + zi.Name + " to " + zdir);
                try
                {
                    Unzip(zdir, zi.Name);
                    Log("Deleting " + update);
                    // A failed delete lands in the catch and is reported as an install error.
                    File.Delete(update);
                }
                catch (Exception ex)
                {
                    Log("Error installing plugin zip: " + ex.Message);
                }
            }
        }
    }

    private static void Log(string txt)
    {
        // Console output is skipped when redirected, but the text is still kept for the log file.
        if (!Console.IsOutputRedirected)
            Console.WriteLine(txt);
        _log = _log  + txt + Environment.NewLine;
    }
}
