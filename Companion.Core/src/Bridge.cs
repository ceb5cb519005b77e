/*
 * Connects a game running on this machine, which talks over loopback UDP, to a relay room over a
 * WebSocket. Connect validates the relay URL, sends the Hello as JSON, checks the Welcome reply,
 * queues a start frame and only then launches three loops that share the `life` token. UdpLoop
 * accepts the game's own frames and keeps just the latest in a one-slot channel. SendLoop forwards
 * that frame or a ping every two seconds, and ReceiveLoop applies roster updates and passes other
 * players' frames back to the game. When any loop ends, Run cancels `life`, which stops the other
 * two.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace ZeldaCompanion;

/// <summary>
/// Sent to the relay as JSON by Connect; SharedCombat and Name are also kept on the bridge for
/// later reads.
/// </summary>
public sealed record Hello(string Action, string Code, string Name, string Build, string Assets, string Settings, bool ShareTools, bool SharedCombat = false);
public sealed record RoomPlayer(int Slot, string Name);
public sealed class Bridge : IAsyncDisposable
{
    private readonly ClientWebSocket ws = new();
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, which Port reports so the game knows where to
    /// send.
    /// </summary>
    private readonly UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource life = new();
    /// <summary>
    /// Capacity 1 with DropOldest keeps only the newest local frame, so a slow relay link skips
    /// stale frames instead of building a backlog.
    /// </summary>
    private readonly Channel<byte[]> queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly Action<string> log;
    /// <summary>
    /// Frames that arrive before the game's endpoint is known: index 0 holds the start frame, and
    /// each peer frame goes in at its slot byte, replacing any older one.
    /// </summary>
    private readonly byte[][] waiting = new byte[9][];
    /// <summary>
    /// First 26 bytes of each peer's latest frame, keyed by slot, read by Activity.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte[]> locations = new();
    private Task[] tasks = [];
    private IPEndPoint? game;
    private byte[]? localLocation;
    private int disposed;
    public int Port => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    public Welcome Welcome { get; private set; } = new("", 0, "coop-alpha");
    /// <summary>
    /// OR-ing with 1 forces the low bit, so the token is never 0, and a frame whose token bytes are
    /// zeroed can never match it.
    /// </summary>
    public uint Token { get; } = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4)) | 1;
    public string PlayerName { get; private set; } = "Player";
    public long Sent { get; private set; }
    public long Received { get; private set; }
    public bool IsConnected => !life.IsCancellationRequested && ws.State == WebSocketState.Open;
    public long LastPeerFrame { get; private set; }
    public bool SharedCombat { get; private set; }
    private RoomPlayer[] players = [];
    public RoomPlayer[] Players => Volatile.Read(ref players);
    /// <summary>
    /// Compares a peer's stored location bytes with this player's latest ones: with no peer frame
    /// yet the result is "Entering game", byte 12 equal to 0 gives "Menu / transition", and any
    /// difference at bytes 14, 17, 18, 20 or 21 gives a world/indoor label.
    /// </summary>
    public string Activity(RoomPlayer player)
    {
        if (player.Slot == Welcome.Slot) return "You";
        if (!locations.TryGetValue(player.Slot, out var r)) return "Entering game";
        if (r[12] == 0) return "Menu / transition";
        var own = Volatile.Read(ref localLocation);
        return own == null || r[14] != own[14] || r[17] != own[17] || r[18] != own[18] || r[20] != own[20] || r[21] != own[21] ? (r[17] == 0 ? "Light" : "Dark") + " world · " + (r[14] == 0 ? "outdoors" : "indoors") : "Same area";
    }
    public event Action<byte[]>? LocalFrame;
    public Bridge(Action<string>? logger = null) => log = logger ?? Console.WriteLine;

    public async Task Connect(string relayUrl, Hello hello, CancellationToken ct = default)
    {
        // Rejects anything other than an absolute ws/wss URL, and also rejects URLs that carry
        // user info or a query string.
        if (!Uri.TryCreate(relayUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss") || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query))
            throw new ArgumentException("Use ws://host:24816/room or wss://host/room.");
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);
        ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(10);
        // One 10-second limit covers the connect, the Hello send and the Welcome read together.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await ws.ConnectAsync(uri, timeout.Token);
        await Protocol.SendJson(ws, hello, timeout.Token);
        var message = await Protocol.ReadAsync(ws, timeout.Token) ?? throw new IOException(ws.CloseStatusDescription ?? "Relay refused the room.");
        if (message.Type != WebSocketMessageType.Text) throw new InvalidDataException("Invalid relay reply.");
        Welcome = JsonSerializer.Deserialize<Welcome>(message.Bytes) ?? throw new InvalidDataException("Missing welcome.");
        // The Welcome is only accepted if its slot is in range, its code is exactly 16 hex digits,
        // its mode matches and its state and world pass validation.
        if (Welcome.Slot is < 1 or > Protocol.MaxPlayers || Welcome.Code.Length != 16 || !Welcome.Code.All(Uri.IsHexDigit) || Welcome.Mode != "coop-alpha" || !Protocol.ValidState(Welcome.State ?? []) || !Protocol.ValidWorld(Welcome.World ?? [])) throw new InvalidDataException("Unsupported relay reply.");
        players = Welcome.Players ?? [];
        SharedCombat = hello.SharedCombat;
        PlayerName = hello.Name;
        // Start frame layout: the "Z3N2" marker at offset 0, the value 1 as a little-endian uint32
        // at offset 8, then state and world at their offsets. It is held in waiting[0] so it
        // reaches the game first.
        var start = new byte[Protocol.Size];
        "Z3N2"u8.CopyTo(start);
        Welcome.State.CopyTo(start, Protocol.StateOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(start.AsSpan(8), 1);
        waiting[0] = start;
        Welcome.World.CopyTo(start, Protocol.WorldOffset);
        tasks = [Run(UdpLoop), Run(SendLoop), Run(ReceiveLoop)];
        log($"Connected as player {Welcome.Slot} ({Protocol.ColorName(Welcome.Slot)}). Room supports eight players.");
    }

    private async Task Run(Func<Task> action)
    {
        // Only the listed exception types are logged, and only while not shutting down. Because of
        // the finally block, any loop that ends for any reason cancels the other two.
        try { await action(); }
        catch (Exception e) when (e is OperationCanceledException or SocketException or WebSocketException or IOException or ObjectDisposedException or InvalidDataException)
        {
            if (!life.IsCancellationRequested) log("Online connection ended: " + e.Message);
        }
        finally { life.Cancel(); }
    }
    private async Task UdpLoop()
    {
        var window = Environment.TickCount64; var rate = 0;
        while (!life.IsCancellationRequested)
        {
            var received = await udp.ReceiveAsync(life.Token);
            var b = received.Buffer;
            // A packet is dropped unless it comes from loopback, passes validation, carries this
            // bridge's Token at bytes 4–7 and names this player's slot at byte 13.
            if (!IPAddress.IsLoopback(received.RemoteEndPoint.Address) || !Protocol.Valid(b, true) || BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)) != Token || b[13] != Welcome.Slot) continue;
            if (game != null && !received.RemoteEndPoint.Equals(game)) continue;
            // Counts accepted packets per 1000 ms window; from the 41st packet in a window onward,
            // packets are dropped until the window resets.
            var now = Environment.TickCount64; if (now - window >= 1000) { window = now; rate = 0; }
            if (++rate > 40) continue; // ignore a runaway sender instead of faulting the relay
            // The first accepted sender becomes the only game endpoint, and any frames held in
            // waiting are flushed to it in index order, start frame first.
            if (game == null)
            {
                game = received.RemoteEndPoint;
                for (var i = 0; i < waiting.Length; i++)
                {
                    var pending = Interlocked.Exchange(ref waiting[i], null);
                    if (pending != null) await SendToGame(pending);
                }
            }
            // Clears the token before the frame leaves the machine; SendToGame writes it back on
            // the way in.
            b.AsSpan(4, 4).Clear();
            // The range operator copies the first 26 bytes into a new array, so Activity keeps its
            // own snapshot.
            Volatile.Write(ref localLocation, b[..26]);
            LocalFrame?.Invoke(b);
            queue.Writer.TryWrite(b);
        }
    }
    private async Task SendLoop()
    {
        while (!life.IsCancellationRequested)
        {
            // If no frame arrives within 2 seconds, the wait times out and a "ping" text is sent
            // instead. Sent counts only frames.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(life.Token); timeout.CancelAfter(2000);
            try { await queue.Reader.WaitToReadAsync(timeout.Token); } catch (OperationCanceledException) when (!life.IsCancellationRequested) { }
            if (queue.Reader.TryRead(out var frame)) { await ws.SendAsync(Protocol.Pack(frame).AsMemory(), WebSocketMessageType.Binary, true, life.Token); Sent++; }
            else await ws.SendAsync("ping"u8.ToArray().AsMemory(), WebSocketMessageType.Text, true, life.Token);
        }
    }
    private async Task ReceiveLoop()
    {
        while (!life.IsCancellationRequested)
        {
            // A null read means the socket closed. The loop returns normally, and Run still
            // cancels the other loops.
            var m = await Protocol.ReadAsync(ws, life.Token); if (m == null) { log("Peer relay disconnected. Game can continue solo in its private profile."); return; }
            if (m.Value.Type == WebSocketMessageType.Text)
            {
                var roster = JsonSerializer.Deserialize<Roster>(m.Value.Bytes);
                // A text message must be a roster with at most MaxPlayers entries, in-range unique
                // slots and valid names; otherwise the exception ends the connection.
                if (roster?.Type != "roster" || roster.Players.Length > Protocol.MaxPlayers || roster.Players.Any(p => p.Slot is < 1 or > Protocol.MaxPlayers || !Protocol.ValidName(p.Name)) || roster.Players.Select(p => p.Slot).Distinct().Count() != roster.Players.Length)
                    throw new InvalidDataException("Invalid room roster.");
                Volatile.Write(ref players, roster.Players);
                continue;
            }
            var f = Protocol.Unpack(m.Value.Bytes);
            // A binary frame must pass validation and must not claim this player's slot.
            if (m.Value.Type != WebSocketMessageType.Binary || !Protocol.Valid(f, false) || f[13] == Welcome.Slot) throw new IOException("Invalid relay player frame.");
            // The post-increment makes this log appear only for the first peer frame.
            if (Received++ == 0) log($"Other player is sending game frames (player {f[13]}).");
            locations[f[13]] = f[..26];
            LastPeerFrame = Environment.TickCount64;
            // Before the game is known, only the newest frame per peer slot is kept for the flush
            // in UdpLoop.
            if (game != null) await SendToGame(f); else Interlocked.Exchange(ref waiting[f[13]], f);
        }
    }
    private async Task SendToGame(byte[] b)
    {
        // Writes the token the game expects into bytes 4–7 before sending.
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), Token);
        await udp.SendAsync(b, game!, life.Token);
    }
    public async ValueTask DisposeAsync()
    {
        // The exchange makes only the first call run the shutdown.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Disposing the UDP client and aborting the socket unblocks pending receives so the loops
        // can finish.
        life.Cancel(); queue.Writer.TryComplete(); udp.Dispose(); ws.Abort();
        try { await Task.WhenAll(tasks); } catch { }
        // Disposed only after the loops end, since they still use the socket and the token.
        ws.Dispose(); life.Dispose();
    }
}
