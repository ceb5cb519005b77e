/*
 * Hosts a WebSocket relay on ASP.NET Core: /health returns a fixed text line, and /room accepts
 * sockets only after checking headers and connection limits. Connection counts are kept per remote
 * address and in total, under one lock, and released when the socket handler ends. Each Peer
 * coalesces outgoing messages by key and wakes its sender through a one-slot channel. Rooms group
 * peers with shared state buffers. The records at the end describe a treasure shuffle: its
 * options, a reproducible recipe and per-chest changes.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZeldaCompanion;

#region Relay
public sealed partial class Relay : IAsyncDisposable
{
    public string ListenUrl => app.Urls.First();

    private readonly WebApplication app;
    private readonly Action<string> log;
    /// <summary>
    /// Guards the per-address counts and the total count, which are read and changed together.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string,Room> rooms = new();
    private readonly Dictionary<string,int> connections = new();
    private int connectionCount;

    public Relay(string bindUrl, Action<string>? logger = null)
    {
        log = logger ?? Console.WriteLine;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(bindUrl);
        app = builder.Build();
        // Pings clients every 10 seconds and drops the socket if no reply arrives within another
        // 10.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(10), KeepAliveTimeout = TimeSpan.FromSeconds(10) });
        app.MapGet("/health", () => Results.Text("Zelda companion coop alpha 2"));
        app.Map("/room", Handle);
    }

    public async Task Start(CancellationToken ct = default)
    {
        await app.StartAsync(ct);
        log("Relay listening. Up to eight players per room.");
    }

    /// <summary>
    /// The roster is ordered by slot, so every peer sees the same list order.
    /// </summary>
    static RoomPlayer[] Players(Room room) => room.Peers.OrderBy(p => p.Slot).Select(p => new RoomPlayer(p.Slot,p.Name)).ToArray();
    static void BroadcastRoster(Room room)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(new Roster("roster",Players(room)));
        // Key 0 means a newer roster replaces one not yet sent, and it goes out as text.
        foreach(var p in room.Peers)p.Put(0,data,WebSocketMessageType.Text);
    }

    async Task Handle(HttpContext ctx)
    {
        // Requests that are not WebSocket upgrades, or that carry an Origin header, get 400.
        if(!ctx.WebSockets.IsWebSocketRequest || ctx.Request.Headers.Origin.Count>0){ctx.Response.StatusCode=400;return;}
        var ip=ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        lock(gate){
            var count=connections.GetValueOrDefault(ip);
            // A 17th socket from one address is refused: at that point count is 16.
            if(count>=16 || connectionCount>=128){ctx.Response.StatusCode=429;return;}
            connections[ip]=count+1;
            connectionCount++;
        }
        try { await HandleSocket(ctx); }
        finally{lock(gate){connectionCount--;var count=connections[ip]-1;if(count==0)connections.Remove(ip);else connections[ip]=count;}}
    }

    /// <summary>
    /// Requires exactly 64 hex digits in either case; null fails.
    /// </summary>
    static bool ValidHash(string? s) => s?.Length==64 && s.All(Uri.IsHexDigit);

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync(TimeSpan.FromSeconds(3));
        await app.DisposeAsync();
    }

    sealed class Peer(WebSocket socket,int slot,string name)
    {
        public readonly WebSocket Socket=socket;
        public readonly int Slot=slot;
        public readonly string Name=name;
        /// <summary>
        /// Setting the low bit keeps the epoch odd, so it is never zero.
        /// </summary>
        public readonly uint Epoch=BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4))|1;
        private readonly object gate=new();
        private readonly Dictionary<int,(byte[],WebSocketMessageType)> latest=new();
        /// <summary>
        /// With capacity one and TryWrite, many Puts before a read leave a single pending wake-up.
        /// </summary>
        public readonly Channel<bool> Pulse=Channel.CreateBounded<bool>(1);
        /// <summary>
        /// A later Put with the same key overwrites an unsent one, so only the newest message per
        /// key is kept.
        /// </summary>
        public void Put(int key,byte[] data,WebSocketMessageType type=WebSocketMessageType.Binary){lock(gate)latest[key]=(data,type);Pulse.Writer.TryWrite(true);}
        /// <summary>
        /// Returns pending messages in key order and empties the buffer.
        /// </summary>
        public (byte[],WebSocketMessageType)[] Drain(){lock(gate){var r=latest.OrderBy(x=>x.Key).Select(x=>x.Value).ToArray();latest.Clear();return r;}}
    }

    sealed class Room(Hello hello)
    {
        public readonly Hello Hello=hello;
        public readonly List<Peer> Peers=new();
        public readonly byte[] State=new byte[Protocol.StateSize];
        public readonly byte[] World=new byte[Protocol.WorldSize];
    }
}
#endregion

#region Treasure Shuffle records
public sealed record ShuffleOptions(string Style = "Balanced", bool HeartPieces = false);
public sealed record ShuffleRecipe(int Version, string Seed, ShuffleOptions Options, string BaseHash, string Id, string OutputHash);
public sealed record ShuffleChest(int Index, int Room, int Slot, bool Big, byte Before, byte After);
public sealed record ShuffleResult(byte[] Assets, ShuffleRecipe Recipe, ShuffleChest[] Chests)
{
    public int Eligible => Chests.Length;
    public int Changed => Chests.Count(c => c.Before != c.After);
}
#endregion
