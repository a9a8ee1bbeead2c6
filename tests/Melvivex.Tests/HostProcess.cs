using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Melvivex.Tests;

/// <summary>
/// The example host (stubs/RhinoHost) run as a user would, with its data, inbox and settings in
/// folders of the test's own; lines go to its input and its output is read back in order.
/// </summary>
internal sealed class HostProcess : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = [];
    private int _next;

    public string Data { get; }
    public string Inbox { get; }

    public HostProcess(string? data = null, string? inbox = null, string? site = null)
    {
        Data = data ?? TestPackages.Folder();
        Inbox = inbox ?? TestPackages.Folder();
        string host = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory.Replace(
            Path.Combine("tests", "Melvivex.Tests"), Path.Combine("stubs", "RhinoHost")), "RhinoHost.dll"));
        ProcessStartInfo start = new("dotnet", [host])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment = { ["XDG_DATA_HOME"] = Data, ["MELVIVEX_PACKAGE_INBOX"] = Inbox, ["RHINOHOST_SITE"] = site },
        };
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add("stderr: " + e.Data); Monitor.PulseAll(_lines); } };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>The next output line, after the last one found, that matches pattern.</summary>
    public Match WaitFor(string pattern, int seconds = 30)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            while (true)
            {
                for (; _next < _lines.Count; _next++)
                {
                    Match match = Regex.Match(_lines[_next], pattern);
                    if (match.Success) { _next++; return match; }
                }
                if (DateTime.UtcNow >= end || !Monitor.Wait(_lines, end - DateTime.UtcNow))
                    Assert.Fail($"No output matched {pattern}:\n{string.Join("\n", _lines)}");
            }
        }
    }

    /// <summary>The number of the web view that navigated to a URL matching pattern.</summary>
    public int WebView(string pattern) => int.Parse(WaitFor(@"^\[web (\d+)\] " + pattern).Groups[1].Value);

    public void Quit()
    {
        Send("quit");
        Assert.True(_process.WaitForExit(30_000), "The host did not exit.");
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
