using System.Diagnostics;
using System.IO.Compression;

namespace Programs.Tests;

// Runs a built program as its user would, in a folder of its own, with the service stand-in's state kept in dir/services.
public abstract class Run : IDisposable
{
    /// <summary>
    /// Each test instance gets its own fresh folder; Dispose deletes it with everything the program
    /// left there.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("programs-tests-").FullName;

    /// <summary>
    /// The folder is created on every read, so tests can write service state files without creating
    /// it first.
    /// </summary>
    protected string Services => Directory.CreateDirectory(Path.Combine(Dir, "services")).FullName;

    protected (int Code, string Out) Program(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true };
        psi.ArgumentList.Add(dll);
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        // This is the same folder Services points at, so the state a test writes there is the
        // state the program sees.
        psi.Environment["AGENT_SERVICES_DIR"] = Path.Combine(Dir, "services");
        using var process = Process.Start(psi)!;
        // Reading starts before the wait, so a child that fills the output pipe cannot block on it
        // while the test waits for its exit.
        var output = process.StandardOutput.ReadToEndAsync(); // ends when the program and all it started are done
        Assert.True(process.WaitForExit(30_000) && output.Wait(30_000), "timed out");
        return (process.ExitCode, output.Result);
    }

    protected static void Zip(string path, params string[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            // Each entry holds "new " plus its own name, so tests can tell which zip an installed
            // file came from.
            writer.Write("new " + entry);
        }
    }

    /// <summary>
    /// This deletes recursively, since the programs leave subfolders and files behind.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, true);
}
