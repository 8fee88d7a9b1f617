// Stand-in for the Agent server's HTTP API (a host program that can't be had here): the program.
//   dotnet run --project stubs/AgentServer [-- --port N --username U --password P --relay-secret S --relay-connection ID]
// Each option may also come from the environment: AGENT_PORT, AGENT_USERNAME, AGENT_PASSWORD,
// AGENT_RELAY_SECRET, AGENT_RELAY_CONNECTION. Port 8090 and connection "conn-1" unless told otherwise.
namespace AgentServer;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        string? Option(string name, string env)
        {
            var i = Array.IndexOf(args, "--" + name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env);
        }

        var portText = Option("port", "AGENT_PORT");
        if (!int.TryParse(portText ?? "8090", out var port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine($"Not a port: {portText}");
            return 2;
        }

        using var host = AgentServerHost.Start(port, Option("username", "AGENT_USERNAME"), Option("password", "AGENT_PASSWORD"),
            Option("relay-secret", "AGENT_RELAY_SECRET"), Option("relay-connection", "AGENT_RELAY_CONNECTION") ?? AgentServerHost.DefaultConnectionId);
        Console.WriteLine($"Agent stand-in listening on {host.BaseUrl} (relay connection id {host.ConnectionId}). Ctrl+C stops it.");

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
        return 0;
    }
}
