using System.ComponentModel;
using System.Diagnostics;

namespace SyveTix.Core;

/// <summary>
/// Runs a process without a shell. Arguments are passed only through
/// <see cref="ProcessStartInfo.ArgumentList"/>, never concatenated into one string.
/// Output is capped at <see cref="MaxOutput"/> and the timeout is always enforced.
/// </summary>
public static class ProcessRunner
{
    /// <summary>No matter how noisy the child is, we never hold more than this.</summary>
    public const int MaxOutput = 64 * 1024;

    public sealed record Result(string Output, bool Ok, bool TimedOut);

    /// <summary>
    /// Runs <paramref name="fileName"/> with <paramref name="args"/>, streams its output, and
    /// guarantees it cannot outlive <paramref name="timeout"/> or the caller's token.
    /// </summary>
    public static async Task<Result> RunAsync(
        string fileName,
        IEnumerable<string> args,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // Each item becomes one argument, so spaces or quotes inside an item never split it.
        foreach (var a in args) psi.ArgumentList.Add(a); // quoting is the platform's problem
        using var p = new Process { StartInfo = psi };

        var sb = new System.Text.StringBuilder();
        // Output and error lines arrive on separate threads, so every touch of sb goes through
        // this lock.
        var gate = new object();
        p.OutputDataReceived += (_, e) => Append(e.Data);
        p.ErrorDataReceived += (_, e) => Append(e.Data);

        try
        {
            // A missing or unstartable file comes back as a failed Result with the exception
            // message, not as a thrown exception.
            p.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return new Result(ex.Message, Ok: false, TimedOut: false);
        }

        p.StandardInput.Close();           // never let a child wait for input forever
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The caller's token and the timeout share one deadline. Either one firing is reported as
        // TimedOut.
        cts.CancelAfter(timeout);

        var timedOut = false;
        try
        {
            await p.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The deadline (or the caller) fired while the child is still running.
            timedOut = true;
            // The child can exit between the deadline and the kill. Kill then throws
            // InvalidOperationException, which is ignored.
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }
        // Only the normal path waits for the streams to drain. On timeout the output is discarded
        // anyway.
        if (!timedOut) p.WaitForExit(); // make sure the async streams are flushed

        string output;
        // Handlers may still be appending after a kill, so the read takes the same lock.
        lock (gate) output = sb.ToString().TrimEnd();
        return timedOut
            ? new Result($"Timed out after {timeout.TotalSeconds:0}s", Ok: false, TimedOut: true)
            : new Result(output, Ok: p.ExitCode == 0, TimedOut: false);

        void Append(string? line)
        {
            if (line is null) return;
            lock (gate)
            {
                // Lines are cut at the cap, and the newline is added only while room remains, so
                // sb never holds more than MaxOutput chars. With 65,530 held, a 10-char line keeps
                // 6 chars and no newline.
                if (sb.Length >= MaxOutput) return;
                sb.Append(line.AsSpan(0, Math.Min(line.Length, MaxOutput - sb.Length)));
                if (sb.Length < MaxOutput) sb.Append('\n');
            }
        }
    }
}
