/*
 * Base class for the end-to-end tests. Each test gets a fresh temporary root, a task manager that
 * runs real PowerShell, a server on a free port and an MCP client that sends the bearer token.
 * Call and Error send one tool call, assert whether it failed, and return the parsed JSON or the
 * error code. Run and Finished start a command in the root and wait for it to finish.
 */
using System.Diagnostics;
using System.Text.Json;
using McpBridge.Core;
using McpBridge.Server;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace McpBridge.Tests;

// Each test starts its own server as Program joins it, and speaks MCP to it over HTTP.
public abstract class BridgeTest : IAsyncLifetime
{
    protected const string Token = "test-token";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("bridge").FullName;
    protected BridgeServer Server = null!;
    private TaskManager tasks = null!;
    private McpClient client = null!;

    public async Task InitializeAsync()
    {
        tasks = new TaskManager(new PowerShellLauncher());
        Server = await BridgeServer.StartAsync(0, Token, new FileService(), tasks);
        client = await McpClient.CreateAsync(new HttpClientTransport(new() { Endpoint = new(Server.Url), TransportMode = HttpTransportMode.StreamableHttp, AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + Token } }));
    }

    public async Task DisposeAsync()
    {
        await client.DisposeAsync();
        // Tasks are disposed before the server, and the folder is deleted only after both.
        await tasks.DisposeAsync();
        await Server.DisposeAsync();
        Directory.Delete(Root, true);
    }

    private async Task<(bool Error, string Text)> Send(string tool, (string Name, object? Value)[] arguments)
    {
        var result = await client.CallToolAsync(tool, arguments.ToDictionary(a => a.Name, a => a.Value));
        // A tool result must hold exactly one text block, which Single enforces; IsError is
        // nullable, so only true counts as an error.
        return (result.IsError == true, ((TextContentBlock)result.Content.Single()).Text);
    }

    protected async Task<JsonElement> Call(string tool, params (string Name, object? Value)[] arguments)
    {
        var (error, text) = await Send(tool, arguments);
        Assert.False(error, text);
        return JsonDocument.Parse(text).RootElement;
    }

    protected async Task<string> Error(string tool, params (string Name, object? Value)[] arguments)
    {
        var (error, text) = await Send(tool, arguments);
        Assert.True(error, text);
        return text;
    }

    protected async Task<string> Run(string command, int timeoutSeconds = 600) =>
        (await Call("run_command", ("command", command), ("cwd", Root), ("timeout_seconds", timeoutSeconds))).GetProperty("id").GetString()!;

    protected static string State(JsonElement page) => page.GetProperty("task").GetProperty("state").GetString()!;

    // Polls get_task until the task has left the running state, for at most 30 seconds.
    protected async Task<JsonElement> Finished(string id)
    {
        for (var clock = Stopwatch.StartNew(); ; await Task.Delay(200))
        {
            var page = await Call("get_task", ("id", id));
            // Past 30 seconds the last page is returned even if the task is still running, so the
            // caller's state check fails instead of hanging.
            if (State(page) != "running" || clock.Elapsed > TimeSpan.FromSeconds(30)) return page;
        }
    }
}
