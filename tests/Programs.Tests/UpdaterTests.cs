/*
 * Runs the built Updater from a temp folder that holds a copy of itself, its dependencies and
 * Agent.exe. The tests then check which zip it extracts, what it deletes or keeps, what it prints
 * and what it writes to update_log.txt in that folder. Each zip entry holds the text 'new ' plus
 * its own name, so extracted content shows which zip it came from. With -service, the Agent state
 * in the services folder moves to Running and nothing is printed.
 */
namespace Programs.Tests;

public class UpdaterTests : Run
{
    public UpdaterTests()
    {
        // the Updater installs into its own folder and starts the Agent.exe beside it
        foreach (var file in new[] { "Updater.dll", "Updater.deps.json", "Updater.runtimeconfig.json", "Agent.exe",
                     "System.Configuration.ConfigurationManager.dll", "System.Diagnostics.EventLog.dll", "System.Security.Cryptography.ProtectedData.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Dir, file));
    }

    private string Updater(params string[] args)
    {
        var (code, output) = Program(Path.Combine(Dir, "Updater.dll"), args);
        // Every case, refusals included, exits with 0, so the tests judge only the output and the
        // log.
        Assert.Equal(0, code);
        return output;
    }

    private string Log => File.ReadAllText(Path.Combine(Dir, "update_log.txt"));

    private string Text(string path) => File.ReadAllText(Path.Combine(Dir, path));

    [Fact]
    public void Installs_the_newest_update_and_starts_Agent()
    {
        Zip(Path.Combine(Dir, "old.zip"), "version.txt");
        Thread.Sleep(100); // creation times tell the zips apart
        Zip(Path.Combine(Dir, "new.zip"), "version.txt", "www/index.html");

        var output = Updater("-64");

        Assert.Equal("Agent started in " + Dir, output.Trim());
        Assert.Equal("new www/index.html", Text("www/index.html"));
        // The installed zip is deleted while the older one is left alone.
        Assert.False(File.Exists(Path.Combine(Dir, "new.zip")));
        Assert.True(File.Exists(Path.Combine(Dir, "old.zip")));
        Assert.Contains("Starting " + Dir + "/Agent.exe", Log);
    }

    [Fact]
    public void Starts_the_Agent_service_after_an_update()
    {
        File.WriteAllText(Path.Combine(Services, "Agent"), "Stopped"); // a running one is stopped through advapi32, Windows' own
        Zip(Path.Combine(Dir, "update.zip"), "version.txt");

        var output = Updater("-64", "-service");

        Assert.Equal("", output);
        Assert.Equal("new version.txt", Text("version.txt"));
        Assert.Equal("Running", File.ReadAllText(Path.Combine(Services, "Agent")));
        Assert.Contains("Starting Service", Log);
        Assert.DoesNotContain("Error", Log); // a service left running refuses the start
    }

    [Fact]
    public void Replaces_each_plugin_with_its_zip()
    {
        File.WriteAllText(Path.Combine(Services, "Agent"), "Stopped");
        Directory.CreateDirectory(Path.Combine(Dir, "Plugins", "Gates"));
        File.WriteAllText(Path.Combine(Dir, "Plugins", "Gates", "old.dll"), "old");
        Zip(Path.Combine(Dir, "Plugins", "Gates", "previous.zip"), "Previous.dll");
        Thread.Sleep(100); // the newest zip is the one installed
        Zip(Path.Combine(Dir, "Plugins", "Gates", "gates.zip"), "Gates.dll");

        Updater("-plugins", "-service");

        // Only the new DLL remains: old.dll and both zips are gone from the plugin folder.
        Assert.Equal(["Gates.dll"], Directory.GetFiles(Path.Combine(Dir, "Plugins", "Gates")).Select(Path.GetFileName));
        Assert.Equal("new Gates.dll", Text("Plugins/Gates/Gates.dll"));
        Assert.Equal("Running", File.ReadAllText(Path.Combine(Services, "Agent")));
    }

    [Fact]
    public void Keeps_the_update_zip_when_a_file_cannot_be_replaced()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "version.txt")); // in the way of the zip's file
        Zip(Path.Combine(Dir, "update.zip"), "version.txt");

        Updater("-64");

        // After a failed extraction update.zip stays, unlike after a successful one.
        Assert.True(File.Exists(Path.Combine(Dir, "update.zip")));
        Assert.Contains("Giving up on: " + Dir + "/version.txt", Log);
    }

    [Fact]
    public void Refuses_without_an_argument()
    {
        Zip(Path.Combine(Dir, "update.zip"), "version.txt");

        Assert.Equal("You cannot call this executable directly", Updater().Trim());
        // The refusal comes before any extraction, so the zip stays.
        Assert.True(File.Exists(Path.Combine(Dir, "update.zip")));
    }

    [Fact]
    public void Keeps_zip_entries_inside_its_folder()
    {
        Zip(Path.Combine(Dir, "update.zip"), "../escaped.txt", "version.txt");

        Updater("-64");

        // The entry that would land outside Dir is skipped, yet the other entries are still
        // extracted.
        Assert.False(File.Exists(Path.Combine(Dir, "..", "escaped.txt")));
        Assert.Equal("new version.txt", Text("version.txt"));
        Assert.Contains("Error: entry ../escaped.txt is outside", Log);
    }

    [Theory]
    [InlineData("-64", "Update " + "{0}/ not found")]
    [InlineData("-plugins", "Error: Could not find a part of the path '{0}/Plugins'")]
    public void Logs_what_is_missing_and_still_starts_Agent(string option, string logged)
    {
        var output = Updater(option);

        // Dir is formatted into the expected line, so a missing update reads 'Update <Dir>/ not
        // found'.
        Assert.Contains(string.Format(logged, Dir), Log);
        Assert.Equal("Agent started in " + Dir, output.Trim());
    }
}
