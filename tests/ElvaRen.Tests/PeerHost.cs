using System.Diagnostics;

namespace ElvaRen.Tests;

/// <summary>
/// A second host for the test run: a network namespace joined to this machine by a veth pair,
/// so the agent sees a caller that isn't on loopback. Nothing leaves the machine.
/// </summary>
public sealed class PeerHost : IDisposable
{
    private readonly string _name = $"elvaren-{Environment.ProcessId}";
    private readonly string _link = $"er{Environment.ProcessId % 100000}";

    /// <summary>This machine's end of the link, where the agent is reached from the peer.</summary>
    public const string AgentAddress = "10.251.77.1";
    public const string PeerAddress = "10.251.77.2";

    public PeerHost()
    {
        Sh($"ip netns add {_name}");
        Sh($"ip link add {_link}a type veth peer name {_link}b netns {_name}");
        Sh($"ip addr add {AgentAddress}/30 dev {_link}a && ip link set {_link}a up");
        Sh($"ip netns exec {_name} sh -c 'ip addr add {PeerAddress}/30 dev {_link}b && ip link set {_link}b up && ip link set lo up'");
    }

    /// <summary>An HTTP request made from the peer; returns the status and the body.</summary>
    public (int Status, string Body) Request(string method, string url, string? json = null, string? apiKey = null)
    {
        var args = $"-s -m 10 -o - -w '\\n%{{http_code}}' -X {method}";
        if (json is not null) args += $" -H 'Content-Type: application/json' -d '{json}'";
        if (apiKey is not null) args += $" -H 'X-Api-Key: {apiKey}'";
        var output = Sh($"ip netns exec {_name} curl {args} {url}").TrimEnd();
        var split = output.LastIndexOf('\n');
        return (int.Parse(output[(split + 1)..]), split < 0 ? "" : output[..split]);
    }

    private static string Sh(string command)
    {
        using var process = Process.Start(new ProcessStartInfo("sh", ["-c", command]) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public void Dispose() => Sh($"ip netns del {_name}; ip link del {_link}a 2>/dev/null; true");
}
