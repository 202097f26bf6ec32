/*
 * Runs commands as background tasks, at most four at once, and keeps their interleaved stdout and
 * stderr in memory for paged reads. Start launches a process through the injected launcher and
 * hands it to Monitor, which pumps both streams, enforces the timeout and records the final state.
 * All task state sits in one dictionary behind a single lock. Start, List, Get and the end of
 * Monitor prune finished tasks through Cleanup. Stop and DisposeAsync kill processes and set a
 * reason, which becomes the final state.
 */
using System.Text;

namespace McpBridge.Core;

public interface IProcessLauncher { IRunningProcess Start(string command, string cwd); }
public interface IRunningProcess : IDisposable
{
    StreamReader Stdout { get; }
    StreamReader Stderr { get; }
    Task<int> Exit { get; }
    void Kill();
}

/// <summary>
/// The diagnostic callback receives the task id, then either its final state or the word "started".
/// </summary>
public sealed class TaskManager(IProcessLauncher launcher, Action<string, string>? diagnostic = null) : IAsyncDisposable
{
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> tasks = new();
    /// <summary>
    /// Set by DisposeAsync; once true, Start rejects new tasks.
    /// </summary>
    private bool closing;

    public TaskInfo Start(string command, string cwd, int timeoutSeconds = 600)
    {
        cwd = FileService.Absolute(cwd);
        if (!Directory.Exists(cwd)) throw new DirectoryNotFoundException("cwd_missing");
        // The timeout must be between 1 second and 86400 seconds (24 hours).
        if (string.IsNullOrWhiteSpace(command) || command.Length > 8000 || timeoutSeconds is < 1 or > 86400) throw new ArgumentException("invalid_command_or_timeout");
        lock (gate)
        {
            if (closing) throw new InvalidOperationException("connector_closing");
            Cleanup();
            // Only running tasks count toward the limit, so tasks that failed to start do not.
            if (tasks.Values.Count(t => t.State == "running") >= 4) throw new InvalidOperationException("four_task_limit");
            var entry = new Entry();
            tasks.Add(entry.Id, entry);
            // On a launcher failure, the entry stays listed as start_failed with a Finished time,
            // so Cleanup expires it like any finished task. Its Completion stays already complete,
            // so disposal does not wait on it.
            try { entry.Process = launcher.Start(command, cwd); }
            catch (Exception e)
            {
                entry.State = "start_failed";
                entry.Error = e.GetType().Name;
                entry.Finished = DateTime.UtcNow;
                diagnostic?.Invoke(entry.Id, entry.State);
                Cleanup();
                return entry.Info();
            }
            entry.Completion = Monitor(entry, timeoutSeconds);
            diagnostic?.Invoke(entry.Id, "started");
            return entry.Info();
        }
    }

    private async Task Pump(Entry entry, StreamReader reader, string channel)
    {
        var buffer = new char[2048]; int read;
        // Each read yields a chunk of at most 2048 characters, which gets the entry's next cursor.
        while ((read = await reader.ReadAsync(buffer)) > 0)
        {
            var text = new string(buffer, 0, read);
            lock (gate)
            {
                entry.Output.Enqueue(new(entry.Next++, channel, text));
                entry.Bytes += Encoding.UTF8.GetByteCount(text);
                while (entry.Bytes > 16 * 1024 * 1024 && entry.Output.TryDequeue(out var old)) entry.Bytes -= Encoding.UTF8.GetByteCount(old.Text);
                // Global cap of 64 MiB across tasks. Finished tasks lose chunks before running
                // ones, and older tasks before newer ones. For example, if finished task A and
                // running task B both hold output, A's oldest chunk goes first.
                while (tasks.Values.Sum(t => t.Bytes) > 64 * 1024 * 1024)
                {
                    var candidate = tasks.Values.Where(t => t.Output.Count > 0).OrderBy(t => t.State == "running").ThenBy(t => t.Created).First();
                    candidate.Bytes -= Encoding.UTF8.GetByteCount(candidate.Output.Dequeue().Text);
                }
            }
        }
    }

    private async Task Monitor(Entry entry, int timeout)
    {
        var process = entry.Process!;
        var stdout = Pump(entry, process.Stdout, "stdout");
        var stderr = Pump(entry, process.Stderr, "stderr");
        using var stopTimeout = new CancellationTokenSource();
        try
        {
            try
            {
                var waitOrTimeout = Task.WhenAny(process.Exit, Task.Delay(TimeSpan.FromSeconds(timeout), stopTimeout.Token));
                // If the delay wins, the task is marked timed_out unless a stop already set a
                // reason.
                if (await waitOrTimeout != process.Exit)
                    lock (gate) { entry.Reason ??= "timed_out"; process.Kill(); }
                var code = await process.Exit;
                lock (gate) entry.ExitCode = code;
                stopTimeout.Cancel();
                process.Kill();
                // Waits up to 5 seconds for both pumps to drain. A TimeoutException here lands in
                // the catch, which marks the state unknown.
                await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(5));
                // A set reason overrides the exit code, so a stopped task reports stopped even if
                // it exited with 0.
                lock (gate) { entry.ExitCode = code; entry.State = entry.Reason ?? (code == 0 ? "succeeded" : "failed"); }
            }
            catch (Exception e)
            {
                try
                {
                    process.Kill();
                }
                catch { }

                lock (gate)
                {
                    entry.State = "unknown";
                    entry.Error = e.GetType().Name;
                }
            }
        }
        finally
        {
            // Clearing Process stops later Stop calls from touching the disposed process. Setting
            // Finished makes the entry eligible for Cleanup.
            stopTimeout.Cancel();
            process.Dispose();
            try { await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
            lock (gate) { entry.Process = null; entry.Finished = DateTime.UtcNow; diagnostic?.Invoke(entry.Id, entry.State); Cleanup(); }
        }
    }

    public TaskInfo[] List()
    {
        lock (gate) { Cleanup(); return tasks.Values.OrderBy(t => t.Created).Select(t => t.Info()).ToArray(); }
    }

    public TaskPage Get(string id, long cursor = 0, int maxCharacters = 24000)
    {
        // Because chunks hold at most 2048 characters, the minimum page size always fits at least
        // one chunk.
        if (cursor < 0 || maxCharacters is < 2048 or > 32000) throw new ArgumentException("invalid_output_range");
        lock (gate)
        {
            Cleanup();
            var entry = Find(id);
            var first = entry.Output.TryPeek(out var f) ? f.Cursor : entry.Next;
            if (cursor > entry.Next) throw new ArgumentException("cursor_ahead_of_output");
            var chunks = new List<OutputChunk>();
            int chars = 0;
            // Example: retained cursors 5 to 9 and a requested cursor of 2 give next = 5, and
            // Dropped is true.
            long next = Math.Max(cursor, first);
            foreach (var chunk in entry.Output.Where(c => c.Cursor >= next))
            {
                if (chars + chunk.Text.Length > maxCharacters) break;
                chunks.Add(chunk); chars += chunk.Text.Length; next = chunk.Cursor + 1;
            }
            // Dropped: output before the requested cursor was already dropped. More: retained
            // output is left to fetch from the returned cursor.
            return new(entry.Info(), [.. chunks], next, first, cursor < first, next < entry.Next);
        }
    }

    public TaskInfo Stop(string id)
    {
        lock (gate)
        {
            var entry = Find(id);
            // Only the first stop of a running task kills it. If Kill throws, the reason is
            // cleared so a later Stop can retry. A timed-out task already has a reason, so Stop
            // leaves it alone.
            if (entry.State == "running" && entry.Process is not null && entry.Reason is null) { entry.Reason = "stopped"; try { entry.Process.Kill(); } catch { entry.Reason = null; throw; } }
            return entry.Info();
        }
    }

    private Entry Find(string id) => tasks.TryGetValue(id, out var e) ? e : throw new KeyNotFoundException("task_missing_or_expired");

    private void Cleanup()
    {
        // Running tasks are never removed. Example: with 103 finished tasks, extra is 3, so the
        // three that finished earliest go, plus any that finished over 24 hours ago.
        var old = tasks.Values.Where(t => t.Finished is not null).OrderBy(t => t.Finished).ToArray();
        int extra = Math.Max(0, old.Length - 100);
        foreach (var item in old.Where((t, i) => i < extra || (t.Finished is { } f && f < DateTime.UtcNow.AddHours(-24)))) tasks.Remove(item.Id);
    }

    public async ValueTask DisposeAsync()
    {
        Task[] completions;
        lock (gate)
        {
            closing = true;
            foreach (var entry in tasks.Values.Where(t => t.State == "running"))
            { entry.Reason ??= "stopped"; try { entry.Process?.Kill(); } catch (Exception e) { entry.Error = e.GetType().Name; } }
            completions = tasks.Values.Select(t => t.Completion).ToArray();
        }
        // Waits up to 8 seconds for every monitor; if they are not done by then, WaitAsync throws
        // a TimeoutException.
        await Task.WhenAll(completions).WaitAsync(TimeSpan.FromSeconds(8));
    }
    private sealed class Entry
    {
        public string Id = Guid.NewGuid().ToString("N"), State = "running";
        public string? Reason, Error;
        public int? ExitCode;
        public DateTime Created = DateTime.UtcNow;
        public DateTime? Finished;
        public IRunningProcess? Process;
        public Task Completion = Task.CompletedTask;
        public Queue<OutputChunk> Output = new();
        /// <summary>
        /// Cursor for the next chunk, so it is one past the newest chunk ever produced, including
        /// dropped ones.
        /// </summary>
        public long Next;
        /// <summary>
        /// UTF-8 byte size of the chunks still held in Output.
        /// </summary>
        public int Bytes;
        /// <summary>
        /// Stopping is true only while a stop or timeout has been requested and the process
        /// has not yet finished.
        /// </summary>
        public TaskInfo Info() => new(Id, State, ExitCode, Error, Created, Reason is not null && State == "running");
    }
}
