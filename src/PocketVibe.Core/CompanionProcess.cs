/*
 * Runs the companion server executable as a child process and sends it one JSON start line. It
 * then reads the child's stdout line by line. Lines with a "method" are requests, answered over
 * stdin by the registered handlers. All other lines are status, applied to Status. A one-second
 * timer asks the recovery policy whether to relaunch or kill the child, and the read loop reports
 * unexpected exits to that policy. The gate lock guards process, Status, Failure and recovery,
 * while Changed is raised outside it.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PocketVibe.Core;

public sealed class CompanionProcess(string? path = null) : IDisposable
{
    private readonly string path = path ?? Path.Combine(AppContext.BaseDirectory, "PocketVibe.Server.exe");
    private readonly object gate = new();
    private readonly CompanionRecovery recovery = new();
    /// <summary>
    /// Handlers are keyed by method name. Registering a method again replaces its earlier handler.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement, object>> handlers = [];
    private Timer? timer;
    private Process? process;
    private string? startLine;

    public ConnectionStatus Status { get; } = new();
    public string? Failure { get; private set; }
    public event Action? Changed;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// The whole incoming message, not just a part of it, is deserialized to T with the shared
    /// options. The handler's result becomes the reply line.
    /// </summary>
    public void Answer<T>(string method, Func<T, object> handler) => handlers[method] = request => handler(request.Deserialize<T>(UpdateJson.Options)!)!;

    public void Start(Configuration configuration, string directory)
    {
        lock (gate)
        {
            // End detaches the old child before it exits. Its read loop then finds it is no longer
            // current and reports no failure.
            End();
            // The start line is kept so every relaunch from Check sends the same configuration and
            // directory.
            startLine = JsonSerializer.Serialize(new { configuration, directory }, UpdateJson.Options);
            recovery.Enable(Now);
            // If the first launch throws, recovery is stopped so the timer does not retry, and the
            // error reaches the caller.
            try { Launch(); }
            catch { recovery.Stop(); throw; }
            // The timer is created once and reused by later Start calls.
            timer ??= new(_ => Check(), null, 1000, 1000);
        }
        Changed?.Invoke();
    }

    private void Launch()
    {
        var started = Process.Start(new ProcessStartInfo(path) { RedirectStandardInput = true, RedirectStandardOutput = true, CreateNoWindow = true })
            ?? throw new InvalidOperationException("The background connection could not start.");
        process = started;
        // The start line is written before reading begins, so it is the first line the child
        // receives.
        started.StandardInput.WriteLine(startLine);
        // Each launch gets its own read loop, bound to that Process instance.
        Task.Run(() => Read(started));
    }

    private void Read(Process started)
    {
        try
        {
            while (started.StandardOutput.ReadLine() is { } line)
            {
                try
                {
                    // A line that is not valid JSON throws JsonException and is skipped, and the
                    // loop goes on.
                    var message = JsonDocument.Parse(line).RootElement;
                    if (message.TryGetProperty("method", out var method))
                    {
                        // A method with no handler gets no reply. Handler errors other than
                        // IOException are answered with ok false, the request id as text (null if
                        // absent) and the error message. An IOException from a closed stdin falls
                        // through to the outer catch and ends the loop.
                        if (handlers.TryGetValue(method.GetString() ?? "", out var handler))
                            try { started.StandardInput.WriteLine(JsonSerializer.Serialize(handler(message), UpdateJson.Options)); }
                            catch (Exception error) when (error is not IOException)
                            {
                                var reply = new { id = message.TryGetProperty("id", out var id) ? id.ToString() : null, ok = false, error = error.Message };
                                started.StandardInput.WriteLine(JsonSerializer.Serialize(reply, UpdateJson.Options));
                            }
                        continue;
                    }
                    lock (gate)
                    {
                        // Status from a child that is no longer current ends this loop, so it
                        // never overwrites Status.
                        if (process != started) break;
                        Status.Apply(message);
                        Failure = null;
                        // Each accepted status line tells recovery the child is alive and clears
                        // any earlier failure.
                        recovery.Heartbeat(Now);
                    }
                    Changed?.Invoke();
                }
                catch (JsonException) { }
            }
        }
        catch (IOException) { }
        bool unexpected;
        lock (gate)
        {
            // Only the exit of the current child counts as unexpected. Children replaced by Start
            // or Stop were already detached by End.
            unexpected = process == started;
            if (unexpected)
            {
                process = null;
                recovery.Exited(Now);
                Failure = "The background connection stopped. Pocket Vibe is restarting it.";
            }
        }
        started.Dispose();
        if (unexpected) Changed?.Invoke();
    }

    private void Check()
    {
        lock (gate)
            switch (recovery.Check(Now))
            {
                // Started is recorded before launching. A launch that throws is reported as an
                // exit so the policy can try again later.
                case CompanionRecoveryAction.Start:
                    recovery.Started(Now);
                    try { Launch(); }
                    catch (Exception) { recovery.Exited(Now); }
                    break;
                // Killing the current child's process tree ends its output. Its read loop then
                // reports the exit as unexpected.
                case CompanionRecoveryAction.Terminate:
                    // Kill throws InvalidOperationException when the process has already exited,
                    // and that case is ignored.
                    try { process?.Kill(true); }
                    catch (InvalidOperationException) { }
                    break;
            }
    }

    /// <summary>
    /// Called with gate held. The process is detached before it is killed so Read treats the exit
    /// as expected.
    /// </summary>
    private void End()
    {
        var ending = process;
        process = null;
        try { ending?.Kill(true); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Recovery is stopped first so the timer cannot relaunch the child that End is about to kill.
    /// </summary>
    public void Stop()
    {
        lock (gate)
        {
            recovery.Stop();
            End();
            Status.Stop();
            Failure = null;
        }
        Changed?.Invoke();
    }

    public void ForgetPhone(Guid id)
    {
        lock (gate) Status.ForgetPhone(id);
        Changed?.Invoke();
    }

    /// <summary>
    /// Stop runs before the timer is disposed, so no relaunch follows the kill.
    /// </summary>
    public void Dispose()
    {
        Stop();
        timer?.Dispose();
    }
}
