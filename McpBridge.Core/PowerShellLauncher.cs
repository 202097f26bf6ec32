using System.Diagnostics;
using System.Text;

namespace McpBridge.Core;

/// <summary>
/// Runs a command in noninteractive PowerShell: Windows PowerShell on Windows, pwsh elsewhere.
/// </summary>
public sealed class PowerShellLauncher : IProcessLauncher
{
    public IRunningProcess Start(string command, string cwd)
    {
        var info = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
        {
            WorkingDirectory = cwd,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // The command travels as base64 of its UTF-16LE bytes, so no quoting can alter it. Output
        // format Text keeps errors plain on stderr; with an encoded command they would be CLIXML.
        foreach (var argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-OutputFormat", "Text", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(command)) }) info.ArgumentList.Add(argument);
        var process = Process.Start(info)!;
        process.StandardInput.Close();
        return new Running(process);
    }

    private sealed class Running(Process process) : IRunningProcess
    {
        public StreamReader Stdout => process.StandardOutput;
        public StreamReader Stderr => process.StandardError;
        public Task<int> Exit { get; } = Wait(process);

        private static async Task<int> Wait(Process process)
        {
            await process.WaitForExitAsync();
            return process.ExitCode;
        }

        // The whole tree goes, so the task's child processes stop too. A process that has
        // already exited, or been disposed, has nothing left to kill.
        public void Kill()
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        }

        public void Dispose() => process.Dispose();
    }
}
