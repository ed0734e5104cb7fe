using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Started programs share the group port and the machine; the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One started program (start/), driven by typed lines as a player would type them.</summary>
sealed class StartedGame : IDisposable
{
    readonly Process _process;
    readonly StringBuilder _output = new();
    int _read;

    internal string Data { get; }

    internal StartedGame(string data = null)
    {
        Data = data ?? Directory.CreateTempSubdirectory("tlj").FullName;
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Start.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        start.Environment["TLJ_DATA"] = Data;
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Until("== MainMenu ==");
    }

    /// <summary>Types the lines and returns what was printed since the last call: each line ends in one
    /// screen print, a "== scene ==" block or "(unverändert)".</summary>
    internal string Type(params string[] lines)
    {
        int Prints() { lock (_output) return Regex.Matches(_output.ToString(_read, _output.Length - _read), @"^(== .* ==|\(unverändert\))$", RegexOptions.Multiline).Count; }
        foreach (var line in lines) _process.StandardInput.WriteLine(line);
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (Prints() < lines.Length && !_process.HasExited && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Thread.Sleep(100);
        return Take();
    }

    /// <summary>Waits up to the given seconds for a text and returns the output up to then.</summary>
    internal string Until(string text, double seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            lock (_output) if (_output.ToString(_read, _output.Length - _read).Contains(text)) return Take();
            Thread.Sleep(50);
        }
        throw new TimeoutException($"'{text}' did not appear:\n{Take()}");
    }

    string Take()
    {
        lock (_output)
        {
            var text = _output.ToString(_read, _output.Length - _read);
            _read = _output.Length;
            return text;
        }
    }

    internal bool Exited(int milliseconds = 5000) => _process.WaitForExit(milliseconds);

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
