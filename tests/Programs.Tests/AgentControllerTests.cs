/*
 * Runs the built AgentController as its own process and checks how each command moves the Agent
 * service's state, kept as text in services/Agent under the folder passed through
 * AGENT_SERVICES_DIR.
 */
namespace Programs.Tests;

public class AgentControllerTests : Run
{
    private static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "AgentController.dll");

    private string AgentState
    {
        get => File.ReadAllText(Path.Combine(Services, "Agent"));
        set => File.WriteAllText(Path.Combine(Services, "Agent"), value);
    }

    [Theory]
    [InlineData("start", "Stopped", "Running")]
    [InlineData("stop", "Running", "Stopped")]
    public void Command_moves_the_Agent_service(string command, string before, string after)
    {
        AgentState = before;

        var (code, output) = Program(Dll, command);

        // Success means exit code 0 and nothing printed.
        Assert.Equal((0, ""), (code, output));
        Assert.Equal(after, AgentState);
    }

    [Theory]
    [InlineData("You cannot call this executable directly")]
    [InlineData("Unknown command: restart", "restart")]
    public void Refuses_without_a_known_command(string refusal, params string[] args)
    {
        AgentState = "Stopped";

        var (code, output) = Program(Dll, args);

        // Refusals still exit with 0; only a missing service returns 1.
        Assert.Equal((0, refusal), (code, output.Trim()));
        Assert.Equal("Stopped", AgentState);
    }

    [Fact]
    public void Fails_when_there_is_no_Agent_service()
    {
        // No Agent file is written first, so the service does not exist.
        var (code, output) = Program(Dll, "start");

        Assert.Equal(1, code);
        Assert.StartsWith("Error (start): ", output);
    }
}
