/*
 * Starts a tunnel helper process that exposes a loopback relay at a public trycloudflare address,
 * and returns the matching wss room URL. Start checks the helper's SHA-256 and the local URL,
 * writes an empty config, removes tunnel-related environment variables and launches the process.
 * Pump reads the process's output streams, resolves `address` with the first public URL it sees
 * and logs ERR/WRN lines. WatchExit fails `address` if the helper exits early. Start then polls
 * /health until the expected text comes back. The `life` token stops the pumps and the exit
 * watcher, and DisposeAsync kills the whole process tree.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZeldaCompanion;

// Runs a bundled, SHA256-verified Cloudflare tunnel helper. No account or port forwarding needed.
public sealed class InternetTunnel(string executable, string workDirectory, Action<string> log) : IAsyncDisposable
{
    /// <summary>
    /// Compared with Convert.ToHexString output, which is uppercase, so this constant must stay
    /// uppercase.
    /// </summary>
    const string ExpectedSha = "F096265EC2FCBE9BB6E2D64268DB167CED3FCBB83D894BDB9E2FCDB26F2EA7E2";
    readonly CancellationTokenSource life = new();
    /// <summary>
    /// Asynchronous continuations keep Start's follow-up work off the pump thread that calls
    /// TrySetResult.
    /// </summary>
    readonly TaskCompletionSource<string> address = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly List<Task> pumps = [];
    Process? process;
    public string? RelayUrl { get; private set; }
    public bool Running => process is { HasExited: false };
    public async Task<string> Start(string localHttp, CancellationToken cancel = default)
    {
        if (!File.Exists(executable)) throw new IOException("The bundled Internet helper is missing. Extract the complete release ZIP again.");
        if (Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(executable, cancel))) != ExpectedSha)
            throw new IOException("Internet helper verification failed. Use the verified helper from the clean release.");
        if (!Uri.TryCreate(localHttp, UriKind.Absolute, out var local) || !local.IsLoopback || local.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("The Internet helper can expose only this launcher's loopback relay.");
        Directory.CreateDirectory(workDirectory);
        var config = Path.Combine(workDirectory, "empty-config.yml");
        // An empty YAML mapping, so the helper reads no settings from an existing config file.
        await File.WriteAllTextAsync(config, "{}\n", cancel);
        var start = new ProcessStartInfo(executable) { WorkingDirectory = workDirectory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in new[] { "tunnel", "--config", config, "--no-autoupdate", "--protocol", "http2", "--metrics", "127.0.0.1:0", "--url", localHttp }) start.ArgumentList.Add(a);
        // Avoid accidental personal-token/config pickup from the ambient environment.
        foreach (var key in start.Environment.Keys.Where(k => k.StartsWith("TUNNEL_", StringComparison.OrdinalIgnoreCase) || k is "NO_AUTOUPDATE" or "NO_TLS_VERIFY").ToArray()) start.Environment.Remove(key);
        process = Process.Start(start) ?? throw new IOException("Could not start the Internet helper.");
        // Closes the helper's stdin right away, since nothing is ever written to it.
        process.StandardInput.Close();
        pumps.Add(Pump(process.StandardOutput)); pumps.Add(Pump(process.StandardError)); _ = WatchExit(process);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel, life.Token);
        // One 90-second limit covers both waiting for the address and the health polling. Caller
        // cancellation or disposal also ends it.
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        try
        {
            var https = await address.Task.WaitAsync(timeout.Token);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            for (; ; )
            {
                timeout.Token.ThrowIfCancellationRequested();
                if (!Running) throw new IOException("Internet helper stopped. Check Activity, then create a new room.");
                // Only an exact match on the trimmed body counts as ready. Failed requests are
                // retried every 700 ms until the overall limit fires.
                try { if ((await http.GetStringAsync(https + "/health", timeout.Token)).Trim() == "Zelda companion coop alpha 2") break; }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { if (timeout.IsCancellationRequested) throw; }
                await Task.Delay(700, timeout.Token);
            }
            RelayUrl = "wss://" + new Uri(https).Host + "/room";
            log("Internet relay verified through Cloudflare. No port forwarding required.");
            return RelayUrl;
        }
        catch (OperationCanceledException)
        {
            // Every cancellation, including a caller's, is reported with this timeout message. An
            // early exit surfaces instead as the IOException set by WatchExit.
            throw new IOException("Internet hosting did not become reachable within 90 seconds. Check your connection, then try a new room. Activity contains helper errors.");
        }
    }
    async Task Pump(StreamReader reader)
    {
        try
        {
            while (await reader.ReadLineAsync(life.Token) is { } line)
            {
                // Only the first matching address is used, because later TrySetResult calls have
                // no effect.
                var match = Regex.Match(line, @"https://[a-z0-9-]+\.trycloudflare\.com\b");
                if (match.Success) address.TrySetResult(match.Value);
                if (line.Contains(" ERR ") || line.Contains(" WRN "))
                {
                    // Masks URLs and cuts the line to 400 characters before logging.
                    var text = Regex.Replace(line, @"https?://\S+", "[address]");
                    log("Internet helper: " + text[..Math.Min(text.Length, 400)]);
                }
            }
        }
        catch (OperationCanceledException) { } catch (IOException) { }
    }
    async Task WatchExit(Process child)
    {
        // An exit after `life` is cancelled comes from disposal and is not reported.
        try { await child.WaitForExitAsync(life.Token); if (!life.IsCancellationRequested) { address.TrySetException(new IOException("The Internet helper exited. Check Activity and retry hosting.")); log("Internet helper stopped; create a new room to reconnect."); } }
        catch (OperationCanceledException) { }
    }
    public async ValueTask DisposeAsync()
    {
        life.Cancel();
        // Kill(true) also ends child processes of the helper.
        if (process is { HasExited: false }) { process.Kill(true); await process.WaitForExitAsync(); }
        try { await Task.WhenAll(pumps); } catch { }
        process?.Dispose(); process = null; life.Dispose();
    }
}
