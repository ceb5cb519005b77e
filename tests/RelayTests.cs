using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Tests;

/// <summary>
/// The relay's rooms through real Bridge clients, on ASP.NET Core 10 (net10.0) and on the
/// ASP.NET Core 2.3 stand-in (net48).
/// </summary>
public sealed class RelayTests : IAsyncLifetime
{
    static readonly string Hash = new('A', 64), OtherHash = new('B', 64);
    readonly Relay relay = new("http://127.0.0.1:0", _ => { });
    readonly List<Bridge> bridges = [];
    string Room => relay.ListenUrl.Replace("http://", "ws://") + "/room";

    public Task InitializeAsync() => relay.Start();

    public async Task DisposeAsync()
    {
        foreach (var bridge in bridges) await bridge.DisposeAsync();
        await relay.DisposeAsync();
    }

    static Hello Hello(string action = "create", string code = "", string name = "Alice", bool tools = true, string assets = "", string build = Protocol.Build, bool combat = false) =>
        new(action, code, name, build, assets == "" ? Hash : assets, Hash, tools, combat);

    async Task<Bridge> Connect(Hello hello)
    {
        var bridge = new Bridge(_ => { });
        bridges.Add(bridge);
        await bridge.Connect(Room, hello);
        return bridge;
    }

    /// <summary>
    /// A frame from the bridge's game: valid, with the bridge's token and slot.
    /// </summary>
    internal static byte[] GameFrame(Bridge bridge)
    {
        var frame = new byte[Protocol.Size];
        "Z3N2"u8.CopyTo(frame);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), bridge.Token);
        frame[12] = 1; frame[13] = (byte)bridge.Welcome.Slot;
        return frame;
    }

    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task TwoPlayersShareARoomAndSeeEachOthersFrames()
    {
        var host = await Connect(Hello());
        var guest = await Connect(Hello("join", host.Welcome.Code, "Bob"));
        Assert.Equal(2, guest.Welcome.Slot);
        await Until(() => host.Players.Length == 2 && guest.Players.Length == 2);
        Assert.Equal(["Alice", "Bob"], host.Players.Select(p => p.Name));

        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await game.SendAsync(GameFrame(host), Protocol.Size, new IPEndPoint(IPAddress.Loopback, host.Port));
        await Until(() => guest.Received > 0);
        Assert.NotEqual("Entering game", guest.Activity(host.Players[0]));
    }

    [Fact]
    public async Task RefusesMismatchedOrInvalidPlayers()
    {
        var host = await Connect(Hello());
        var code = host.Welcome.Code;
        async Task<string> Refusal(Hello hello) => (await Assert.ThrowsAsync<IOException>(() => Connect(hello))).Message;

        Assert.Contains(Protocol.Build, await Refusal(Hello(build: "coop-alpha-1")));
        Assert.Contains("name", await Refusal(Hello(name: " Bad ")));
        Assert.Contains("hash", await Refusal(Hello(assets: "not-a-hash")));
        Assert.Contains("action", await Refusal(Hello(action: "watch")));
        Assert.Equal("Room not found.", await Refusal(Hello("join", "0000000000000000", "Bob")));
        Assert.Contains("Game data", await Refusal(Hello("join", code, "Bob", assets: OtherHash)));
        Assert.Contains("Sharing", await Refusal(Hello("join", code, "Bob", tools: false)));
        Assert.Contains("Sharing", await Refusal(Hello("join", code, "Bob", combat: true)));
        for (var i = 2; i <= Protocol.MaxPlayers; i++) await Connect(Hello("join", code, "Player " + i));
        Assert.Contains("eight players", await Refusal(Hello("join", code, "Ninth")));
    }

    [Fact]
    public async Task RoomPathNeedsAPlainUpgradeAndHealthAnswers()
    {
        using var http = new HttpClient();
        var address = relay.ListenUrl;
        Assert.Equal("Zelda companion coop alpha 2", await http.GetStringAsync(address + "/health"));
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(address + "/room")).StatusCode);
        var upgrade = new HttpRequestMessage(HttpMethod.Get, address + "/room");
        upgrade.Headers.Add("Connection", "Upgrade"); upgrade.Headers.Add("Upgrade", "websocket");
        upgrade.Headers.Add("Sec-WebSocket-Version", "13"); upgrade.Headers.Add("Sec-WebSocket-Key", "dGhlIHNhbXBsZSBub25jZQ==");
        upgrade.Headers.Add("Origin", "http://example.invalid");
        Assert.Equal(HttpStatusCode.BadRequest, (await http.SendAsync(upgrade)).StatusCode);
    }

    [Fact]
    public async Task EmptyRoomIsRemoved()
    {
        var host = await Connect(Hello());
        await host.DisposeAsync();
        IOException? refused = null;
        for (var i = 0; i < 50 && refused == null; i++)
        {
            try { await Connect(Hello("join", host.Welcome.Code, "Bob")); await Task.Delay(100); }
            catch (IOException e) { refused = e; }
        }
        Assert.Equal("Room not found.", refused?.Message);
    }

    [Fact]
    public async Task SharedProgressIsMergedAndCombatClearedWithoutTheBeta()
    {
        var host = await Connect(Hello());
        var guest = await Connect(Hello("join", host.Welcome.Code, "Bob"));
        using var guestGame = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await guestGame.SendAsync(GameFrame(guest), Protocol.Size, new IPEndPoint(IPAddress.Loopback, guest.Port));

        var frame = GameFrame(host);
        frame[Protocol.StateOffset + 4] = 0x02;
        frame[Protocol.FightOffset] = 8;
        using var hostGame = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await hostGame.SendAsync(frame, Protocol.Size, new IPEndPoint(IPAddress.Loopback, host.Port));

        byte[]? fromHost = null, roomFrame = null;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (fromHost == null || roomFrame == null)
        {
            var received = (await guestGame.ReceiveAsync().WaitAsync(timeout.Token)).Buffer;
            if (received[13] == host.Welcome.Slot) fromHost = received;
            else if (received[13] == 0 && received[Protocol.StateOffset + 4] == 0x02) roomFrame = received;
        }
        Assert.Equal("Alice", Protocol.FrameName(fromHost));
        Assert.Equal(0, fromHost[Protocol.FightOffset]);
        var late = await Connect(Hello("join", host.Welcome.Code, "Cleo"));
        Assert.Equal(0x02, late.Welcome.State![4]);
    }
#if NET

    [Fact]
    public async Task RelayServerStopsOnAStopSignal()
    {
        using var server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "RelayServer.dll"), "--bind", "http://127.0.0.1:0"]) { RedirectStandardOutput = true })!;
        Assert.StartsWith("Relay listening", await server.StandardOutput.ReadLineAsync());
        await Process.Start("kill", ["-TERM", server.Id.ToString()])!.WaitForExitAsync();
        Assert.True(server.WaitForExit(10_000));
    }
#endif
}
