using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        Thread.Sleep(30);
        return Take();
    }

    string _screen = "";

    /// <summary>Types a line and returns the last full screen printed so far.</summary>
    internal string Look(string line)
    {
        Type(line);
        return _screen;
    }

    /// <summary>Walks by the arrow shown beside a target ("Seilbär", "Seilmitte", or a badge pattern such as
    /// @"Power-up \w+"),
    /// until its distance reaches the given metres or it leaves the screen.</summary>
    internal void WalkTo(string target, int metres = 1)
    {
        Look("wait 0.1");
        for (int step = 0; step < 60; step++)
        {
            // Of several badges the nearest is taken.
            bool badge = target.StartsWith("Power-up");
            var seen = badge
                ? Regex.Matches(_screen, target + @" (.) (\d+) m").MinBy(m => int.Parse(m.Groups[^1].Value)) ?? Match.Empty
                : Regex.Match(_screen, target + @"\s+(\d+) m[\s\S]*Pfeil (.)");
            if (!seen.Success) return;
            var (arrow, distance) = badge ? (seen.Groups[^2].Value, int.Parse(seen.Groups[^1].Value))
                : (seen.Groups[2].Value, int.Parse(seen.Groups[1].Value));
            if (distance < metres) return;
            var keys = "↑w →d ↓s ←a ↗w+d ↘s+d ↙s+a ↖w+a".Split(' ').First(k => k.StartsWith(arrow))[1..];
            Look(FormattableString.Invariant($"hold {keys} {Math.Clamp((distance - 0.3) / 6, 0.05, 1):0.00}"));
        }
    }

    /// <summary>From the meadow: talks to a keeper to start a round and walks to the rope's middle.</summary>
    internal void StartRound()
    {
        WalkTo("Seilbär", 2);
        Type("press e", "press e", "wait 0.1");
        WalkTo("Seilmitte");
    }

    /// <summary>Waits for the rope's middle to come round to the angle, then jumps.</summary>
    internal void JumpAtRope(int degrees = 255)
    {
        for (int frame = 0; frame < 200; frame++)
        {
            var rope = Regex.Match(_screen, @"Seil (\d+)°");
            int ahead = rope.Success ? (degrees - int.Parse(rope.Groups[1].Value) + 368) % 360 : 0;
            if (rope.Success && ahead <= 16) break;
            // The rope turns at least 204° a second; far off, most of the way is skipped at once.
            Look(FormattableString.Invariant($"wait {Math.Max(0.02, ahead / 300.0):0.00}"));
        }
        Look("press space");
        Look("wait 1");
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
            int start = text.LastIndexOf("\n== ");
            if (start >= 0 || text.StartsWith("== ")) _screen = text[(start + 1)..];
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
