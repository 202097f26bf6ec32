/*
 * Runs real PowerShell commands through run_command, then follows them with get_task and
 * stop_task, checking states, exit codes and each output channel. One test bypasses the MCP client
 * and posts raw JSON-RPC to check how the server answers a wrong token, a foreign origin or host,
 * and a quiesced server.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace McpBridge.Tests;

public sealed class TaskTests : BridgeTest
{
    /// <summary>
    /// Chunks of one channel are joined in order and trimmed, so trailing line breaks and the way
    /// output was split into chunks don't matter.
    /// </summary>
    private static string Output(JsonElement page, string channel) =>
        string.Concat(page.GetProperty("chunks").EnumerateArray().Where(c => c.GetProperty("channel").GetString() == channel).Select(c => c.GetProperty("text").GetString())).Trim();

    [Fact]
    public async Task RunCommandThenGetTaskGivesOutputStateAndExitCode()
    {
        // The command prints its working directory, which must be Root, writes oops to stderr and
        // exits with 3, which the task reports as failed.
        var id = await Run("(Get-Location).Path; [Console]::Error.WriteLine('oops'); exit 3");
        var page = await Finished(id);
        Assert.Equal("failed", State(page));
        Assert.Equal(3, page.GetProperty("task").GetProperty("exit_code").GetInt32());
        Assert.Equal(Root, Output(page, "stdout"));
        Assert.Equal("oops", Output(page, "stderr"));
        // get_task with no id lists the tasks, and this one must be among them.
        Assert.Contains((await Call("get_task")).EnumerateArray(), t => t.GetProperty("id").GetString() == id);
        // A PowerShell error reaches stderr as text, not as serialized CLIXML.
        var error = Output(await Finished(await Run("Write-Error oops")), "stderr");
        Assert.Contains("oops", error);
        Assert.DoesNotContain("CLIXML", error);
    }

    [Fact]
    public async Task StopTaskEndsALongCommandAsStopped()
    {
        var id = await Run("Start-Sleep 60");
        Assert.True((await Call("stop_task", ("id", id))).GetProperty("stopping").GetBoolean());
        Assert.Equal("stopped", State(await Finished(id)));
    }

    [Fact]
    public async Task WrongHostTokenOrOriginAndQuiescedServerAreRefused()
    {
        using var http = new HttpClient();
        async Task<HttpStatusCode> Post(string token, string? origin = null, string? host = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Server.Url) { Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""", Encoding.UTF8, "application/json") };
            request.Headers.Add("Authorization", "Bearer " + token);
            // Streamable HTTP requests must accept both JSON and an event stream.
            request.Headers.Add("Accept", "application/json, text/event-stream");
            if (origin is not null) request.Headers.Add("Origin", origin);
            if (host is not null) request.Headers.Host = host;
            return (await http.SendAsync(request)).StatusCode;
        }
        Assert.Equal(HttpStatusCode.OK, await Post(Token, $"http://127.0.0.1:{Server.Port}"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Post("wrong"));
        Assert.Equal(HttpStatusCode.Forbidden, await Post(Token, "http://example.com"));
        Assert.Equal(HttpStatusCode.Forbidden, await Post(Token, host: $"localhost:{Server.Port}"));
        Server.Quiesce();
        Assert.Equal(HttpStatusCode.ServiceUnavailable, await Post(Token));
    }

    [Fact]
    public async Task RunCommandRefusesMissingCwdOutOfRangeTimeoutAndAFifthRunningTask()
    {
        Assert.Equal("cwd_missing", await Error("run_command", ("command", "exit 0"), ("cwd", Path.Combine(Root, "missing"))));
        Assert.Equal("invalid_command_or_timeout", await Error("run_command", ("command", "exit 0"), ("cwd", Root), ("timeout_seconds", 86401)));
        // Four sleeping commands fill the limit, so a fifth run is refused while they run.
        for (int i = 0; i < 4; i++) await Run("Start-Sleep 60");
        Assert.Equal("four_task_limit", await Error("run_command", ("command", "exit 0"), ("cwd", Root)));
    }

    [Fact]
    public async Task TimeoutEndsInTimedOut()
    {
        // A one-second timeout ends the sixty-second sleep early.
        Assert.Equal("timed_out", State(await Finished(await Run("Start-Sleep 60", timeoutSeconds: 1))));
    }

    [Fact]
    public async Task GetTaskRefusesACursorAheadOfOutputAndAnUnknownId()
    {
        var id = await Run("exit 0");
        Assert.Equal("succeeded", State(await Finished(id)));
        // exit 0 prints nothing, so a cursor of 1000 lies ahead of all output.
        Assert.Equal("cursor_ahead_of_output", await Error("get_task", ("id", id), ("cursor", 1000)));
        Assert.Equal("task_missing_or_expired", await Error("get_task", ("id", "missing")));
    }
}
