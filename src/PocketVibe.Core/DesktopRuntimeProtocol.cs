using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PocketVibe.Core;

public static class DesktopRuntimeProtocol
{
    /// <summary>
    /// 8 MiB (8,388,608 bytes) per request line and 32 MiB per reassembled response message.
    /// </summary>
    public const int RequestLimit = 8 * 1_048_576;
    public const int ResponseLimit = 32 * 1_048_576;

    /// <summary>
    /// Help, version and startup-config flags mark a one-shot run, so such launches are not treated
    /// as the server.
    /// </summary>
    public static bool IsDesktopServer(string[] args, string originator)
        => originator == "Codex Desktop" && args.Contains("app-server") && !args.Any(arg => arg is "--help" or "-h" or "--version" or "--print-startup-config");

    /// <summary>
    /// The full path is trimmed of a trailing separator and upper-cased before hashing, so
    /// "C:\Home\" and "c:\home" give the same 64-character hex name.
    /// </summary>
    public static string PipeName(string home, string user)
        => "pocket-vibe-desktop-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(user + "\n" + Path.TrimEndingDirectorySeparator(Path.GetFullPath(home)).ToUpperInvariant())));

    public static string[] SharedArguments(string[] args, string token)
    {
        // Any existing transport flag would clash with those appended below, so it is refused
        // rather than merged.
        if (args.Any(arg => arg is "--listen" or "--ws-auth" or "--ws-token-sha256" || arg.StartsWith("--listen=", StringComparison.Ordinal) || arg.StartsWith("--ws-", StringComparison.Ordinal))) throw new InvalidOperationException("A custom desktop transport is already configured.");
        var output = new List<string>(args.Where(arg => arg != "--stdio"));
        // Port 0 lets the system choose a free port, and only the SHA-256 of the token appears on
        // the command line.
        output.AddRange(["--listen", "ws://127.0.0.1:0", "--ws-auth", "capability-token", "--ws-token-sha256", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token)))]);
        return output.ToArray();
    }

    public static Uri? ListeningAddress(string line)
    {
        var match = Regex.Match(line, @"\A\s*listening on: (ws://127\.0\.0\.1:[0-9]{1,5})\s*\z", RegexOptions.CultureInvariant);
        // Ports outside 1 to 65535, such as 0, yield null.
        return match.Success && Uri.TryCreate(match.Groups[1].Value, UriKind.Absolute, out var uri) && uri.Port is > 0 and <= 65535 ? uri : null;
    }

    /// <summary>
    /// Blank values never conflict; any other value conflicts unless, once trimmed, it equals the
    /// launcher ignoring case.
    /// </summary>
    public static bool LauncherConflict(string launcher, params string[] values) => values.Any(value => !string.IsNullOrWhiteSpace(value) && !string.Equals(value.Trim(), launcher, StringComparison.OrdinalIgnoreCase));

    public static async IAsyncEnumerable<byte[]> Lines(Stream input, int limit, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel)
    {
        var buffer = new byte[64 * 1024];
        using var line = new MemoryStream();
        for (;;)
        {
            var read = await input.ReadAsync(buffer, cancel);
            if (read <= 0)
            {
                // End of stream is clean only when no partial line is buffered.
                if (line.Length > 0) throw new InvalidDataException("The desktop frame ended before its delimiter.");
                yield break;
            }
            var start = 0;
            for (var index = 0; index < read; index++)
            {
                if (buffer[index] != 10) continue;
                Append(buffer.AsSpan(start, index - start));
                // ToArray returns a copy, so clearing the buffer next does not alter the yielded
                // frame.
                yield return line.ToArray();
                line.SetLength(0);
                start = index + 1;
            }
            // Bytes after the last newline carry over to the next read.
            Append(buffer.AsSpan(start, read - start));
        }

        void Append(ReadOnlySpan<byte> bytes)
        {
            // The newline is not counted: with a limit of 10 and 6 bytes buffered, appending 5
            // more throws.
            if (line.Length + bytes.Length > limit) throw new InvalidDataException("The desktop frame is too large.");
            line.Write(bytes);
        }
    }

    public static async Task ToWebSocket(Stream input, System.Net.WebSockets.WebSocket socket, CancellationToken cancel)
    {
        await foreach (var bytes in Lines(input, RequestLimit, cancel))
        {
            // Parsing only validates that the line is a JSON object; the original bytes are sent
            // unchanged.
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid desktop request.");
            await socket.SendAsync(bytes.AsMemory(), System.Net.WebSockets.WebSocketMessageType.Text, true, cancel);
        }
    }

    public static async Task FromWebSocket(System.Net.WebSockets.WebSocket socket, Stream output, CancellationToken cancel)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        for (;;)
        {
            var received = await socket.ReceiveAsync(buffer.AsMemory(), cancel);
            if (received.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) return;
            if (received.MessageType != System.Net.WebSockets.WebSocketMessageType.Text || message.Length + received.Count > ResponseLimit) throw new InvalidDataException("Invalid desktop response frame.");
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;
            // GetBuffer may include spare capacity, so the span is cut to Length.
            using var document = JsonDocument.Parse(message.GetBuffer().AsMemory(0, (int)message.Length));
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid desktop response.");
            // Re-serializing writes the object compactly with newlines inside strings escaped, so
            // the added newline is the only delimiter.
            await output.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(document.RootElement), cancel);
            await output.WriteAsync(new byte[] { 10 }, cancel);
            await output.FlushAsync(cancel);
            message.SetLength(0);
        }
    }
}
