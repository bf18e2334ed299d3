using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ElvaRen.Tests;

/// <summary>POST /api/pair and the API key, from this PC and from a second host.</summary>
public sealed class PairingTests(PeerHost peer) : IClassFixture<PeerHost>
{
    private static string Config(string allowFrom = "", string monitor = "") => $$"""
        {
          // paired by the Fleet Monitor
          "Urls": "http://0.0.0.0:{PORT}",
          "ApiKey": "",
          "Pairing": { "AllowFrom": [ {{allowFrom}} ] },
          "Monitor": { {{monitor}} }
        }
        """;

    private static string FromPeer(string url) => url.Replace("127.0.0.1", PeerHost.AgentAddress);

    /// <summary>
    /// The pairing code from state.json. The agent's first tick makes it, after the first state.json
    /// (which has none) is written, so this waits for it.
    /// </summary>
    private static string PairingCode(Agent agent)
    {
        // State() can return null before state.json exists, so ?. keeps the wait from throwing.
        Agent.WaitFor(() => agent.State()?["pairingCode"] is not null);
        // The ! operators rely on the wait having already seen the key.
        return (string)agent.State()!["pairingCode"]!;
    }

    [Fact]
    public async Task ThisPc_PairsWithoutACode_AndOnlyTheCurrentKeyRotates()
    {
        using var agent = new Agent();
        var url = agent.StartConsole(Config());
        using var http = new HttpClient();

        // A request from the same machine, with no body and no key, pairs without a code.
        var paired = await http.PostAsync(url + "/api/pair", null);
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        var key = (string)(await paired.Content.ReadFromJsonAsync<JsonObject>())!["apiKey"]!;
        var config = File.ReadAllText(agent.ConfigPath);
        // The returned key must be written into config.json, and the comment line must survive the
        // rewrite.
        Assert.Contains($"\"ApiKey\": \"{key}\"", config);
        Assert.Contains("// paired by the Fleet Monitor", config);

        // Once paired, a second keyless pair request gets 409, and the API answers 401 without a
        // key.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync(url + "/api/pair", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(url + "/api/status")).StatusCode);

        // Sending the current key in X-Api-Key turns the pair call into a rotation that returns a
        // new key.
        using var rotate = new HttpRequestMessage(HttpMethod.Post, url + "/api/pair") { Headers = { { "X-Api-Key", key } } };
        var rotated = await http.SendAsync(rotate);
        Assert.Equal(HttpStatusCode.OK, rotated.StatusCode);
        var newKey = (string)(await rotated.Content.ReadFromJsonAsync<JsonObject>())!["apiKey"]!;
        Assert.NotEqual(key, newKey);

        using var status = new HttpRequestMessage(HttpMethod.Get, url + "/api/status") { Headers = { { "X-Api-Key", newKey } } };
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(status)).StatusCode);
        // After the rotation, the old key is refused with 401.
        Assert.Equal(401, peer.Request("GET", FromPeer(url) + "/api/status", apiKey: key).Status);
    }

    [Fact]
    public void AnotherHost_NeedsTheCode_AndFiveWrongCodesLockPairing()
    {
        using var agent = new Agent();
        var url = FromPeer(agent.StartConsole(Config()));

        // Before pairing, a remote caller gets 403 on the API, and a pair request without a code
        // gets 403 with code-required in the body.
        Assert.Equal(403, peer.Request("GET", url + "/api/status").Status);
        var (status, body) = peer.Request("POST", url + "/api/pair", "{}");
        Assert.Equal(403, status);
        Assert.Contains("code-required", body);

        var code = PairingCode(agent);
        // This wrong code always differs from the real one, so all five attempts fail.
        var wrong = code == "000000" ? "111111" : "000000";
        for (var i = 1; i <= 5; i++)
            Assert.Equal(403, peer.Request("POST", url + "/api/pair", $$"""{"code":"{{wrong}}"}""").Status);
        // After five failures, even the correct code gets 429, and the ApiKey in the file stays
        // empty.
        Assert.Equal(429, peer.Request("POST", url + "/api/pair", $$"""{"code":"{{code}}"}""").Status);
        Assert.Contains("\"ApiKey\": \"\"", File.ReadAllText(agent.ConfigPath));
    }

    [Fact]
    public void AnotherHost_PairsWithTheCodeWrittenWithADash()
    {
        using var agent = new Agent();
        var url = FromPeer(agent.StartConsole(Config()));
        var code = PairingCode(agent);

        // The split puts a dash after the third digit, so 123456 is sent as 123-456.
        var (status, body) = peer.Request("POST", url + "/api/pair", $$"""{"code":"{{code[..3]}}-{{code[3..]}}"}""");

        Assert.Equal(200, status);
        Assert.Contains((string)JsonNode.Parse(body)!["apiKey"]!, File.ReadAllText(agent.ConfigPath));
    }

    [Fact]
    public void AnAllowedAddress_PairsWithoutACode()
    {
        using var agent = new Agent();
        // An empty label holds the same text as the empty ApiKey, and must stay empty.
        var url = FromPeer(agent.StartConsole(Config($"\"{PeerHost.PeerAddress}\"",
            """ "VersionChecks": [ { "Name": "versions", "Targets": [ { "Label": "", "Path": "/etc/hostname" } ] } ] """)));

        // The peer's own address is in AllowFrom, so its pair request without a body succeeds with
        // no code.
        var (status, body) = peer.Request("POST", url + "/api/pair");

        Assert.Equal(200, status);
        var config = File.ReadAllText(agent.ConfigPath);
        Assert.Contains($"\"ApiKey\": \"{(string)JsonNode.Parse(body)!["apiKey"]!}\"", config);
        Assert.Contains("\"Label\": \"\"", config);
    }

    [Fact]
    public async Task Unpair_EmptiesTheKey_AndTheRunningAgentShowsTheNewCode()
    {
        using var agent = new Agent();
        var url = agent.StartConsole(Config());
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync(url + "/api/pair", null)).StatusCode);
        // Waiting until state.json shows paired makes sure the later change to the pairing code
        // comes from --unpair.
        Agent.WaitFor(() => (bool?)agent.State()?["paired"] == true);

        // A second invocation works on the same data folder while the console agent keeps running.
        var (exit, output, _) = agent.Run("--unpair", "--data-folder", agent.DataFolder);

        Assert.Equal(0, exit);
        // The printed code has two groups of three digits; joined, as in "Pairing code 123 456"
        // giving 123456, they must match the pairingCode the running agent writes.
        var code = System.Text.RegularExpressions.Regex.Match(output, @"Pairing code (\d{3}) (\d{3})");
        Assert.True(code.Success, output);
        Assert.Contains("\"ApiKey\": \"\"", File.ReadAllText(agent.ConfigPath));
        Agent.WaitFor(() => (string?)agent.State()?["pairingCode"] == code.Groups[1].Value + code.Groups[2].Value);
        Assert.Equal(code.Groups[1].Value + code.Groups[2].Value, (string?)agent.State()!["pairingCode"]);
    }
}
