/*
 * Runs each WebSocket connection to the relay's room endpoint. A JSON hello must arrive within ten
 * seconds; it is either refused with a policy-violation close or, under the shared gate lock,
 * placed in a new or existing room before the welcome is sent. After that, Send is the peer's only
 * writer while Receive reads binary frames and stamps them with the sender's name and epoch.
 * Receive also merges shared progress into the room and queues the packed frame for every other
 * peer, plus a room frame under RoomKey when the merge changed anything. When the peer leaves, it
 * is removed under the same lock, an empty room is deleted, and the others get a fresh roster.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace ZeldaCompanion;

public sealed partial class Relay
{
    /// <summary>
    /// Room key for the room frame; keys 1 to 8 are the players' slots and 0 the roster.
    /// </summary>
    const int RoomKey = Protocol.MaxPlayers + 1;

    /// <summary>
    /// Every path ends with the socket disposed by the using below, and a peer joins a room only
    /// when no refusal text was produced.
    /// </summary>
    async Task HandleSocket(HttpContext ctx)
    {
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        // RequestAborted fires when the client drops the connection, ending the hello wait, the
        // receive loop and any close attempt.
        var ct = ctx.RequestAborted;
        Hello? hello = null;
        try
        {
            // The linked source adds a ten-second deadline on top of ct, so a client that connects
            // and stays silent is refused; the cancellation lands in the catch and leaves hello
            // null.
            using var first = CancellationTokenSource.CreateLinkedTokenSource(ct);
            first.CancelAfter(TimeSpan.FromSeconds(10));
            var message = await Protocol.ReadAsync(socket, first.Token);
            // A binary first message, a close, or JSON that fails to parse all leave hello null,
            // which becomes "Send a hello first."
            if (message is { Type: WebSocketMessageType.Text }) hello = JsonSerializer.Deserialize<Hello>(message.Value.Bytes);
        }
        catch (Exception e) when (e is OperationCanceledException or JsonException or InvalidDataException or WebSocketException) { }
        // The checks run in order and the first failure wins: a hello with a wrong build and a bad
        // name reports only the build. Null means accepted so far.
        var refusal = hello == null ? "Send a hello first."
            : hello.Build != Protocol.Build ? $"This relay runs {Protocol.Build}. Everyone needs the same launcher version."
            : !Protocol.ValidName(hello.Name) ? "Choose a name of 1 to 24 characters."
            : !ValidHash(hello.Assets) || !ValidHash(hello.Settings) ? "Invalid game data or settings hash."
            : hello.Action is not ("create" or "join") ? "Unknown room action."
            : null;
        // These stay null on every refusal; the refusal branch returns before the try, so the
        // finally below only ever sees an accepted peer.
        Room? room = null; Peer? peer = null; Welcome? welcome = null;
        if (refusal == null)
        {
            // gate guards the rooms map and every room's Peers, State and World; Receive's merge
            // and both roster broadcasts take the same lock.
            lock (gate)
            {
                string code;
                if (hello!.Action == "create")
                {
                    // Codes are redrawn until one is unused, so a create never lands in a running
                    // room.
                    do code = Protocol.NewCode(); while (rooms.ContainsKey(code));
                    // The creator's hello becomes the reference for every later join's matching
                    // checks; the creator passes them against itself.
                    room = rooms[code] = new Room(hello);
                    log($"Room {code} created by {hello.Name}.");
                }
                else if (!rooms.TryGetValue(code = hello.Code ?? "", out room)) refusal = "Room not found.";
                if (room != null)
                {
                    // The count check uses >=, so with eight peers present the ninth is refused
                    // before a slot search is attempted.
                    refusal = room.Hello.Assets != hello.Assets ? "Game data must match the room's: same ROM and same seed."
                        : room.Hello.Settings != hello.Settings ? "Gameplay settings must match the room's, including the look."
                        : room.Hello.ShareTools != hello.ShareTools || room.Hello.SharedCombat != hello.SharedCombat ? "Sharing choices (progress and combat beta) must match the room's."
                        : room.Peers.Count >= Protocol.MaxPlayers ? "This room already has eight players."
                        : null;
                    if (refusal == null)
                    {
                        // Takes the lowest free slot, for example peers in slots 1 and 3 give the
                        // newcomer 2; the count check above guarantees one exists, so First cannot
                        // throw.
                        var slot = Enumerable.Range(1, Protocol.MaxPlayers).First(s => room.Peers.All(p => p.Slot != s));
                        peer = new Peer(socket, slot, hello.Name);
                        room.Peers.Add(peer);
                        // State and World are copied while the lock is held, so a late joiner
                        // starts from the merged progress, and Players already includes the new
                        // peer.
                        welcome = new Welcome(code, slot, "coop-alpha", Players(room), room.State.ToArray(), room.World.ToArray());
                        log($"{hello.Name} joined room {code} as player {slot}.");
                    }
                }
            }
        }
        // The refusal text travels as the close description; close errors are swallowed because
        // the client may already be gone.
        if (refusal != null)
        {
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, refusal, ct); } catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
            return;
        }
        // stop is separate from ct so the writer can be ended whenever Receive returns, including
        // on an invalid frame while the request is still alive.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Starts completed so the finally can await it even when the welcome send throws before
        // the writer exists.
        var sending = Task.CompletedTask;
        try
        {
            // The welcome is written before the writer task starts, so it is always the peer's
            // first message and never overlaps another send.
            await Protocol.SendJson(socket, welcome!, ct);
            sending = Send(peer!, stop.Token);
            // The roster goes out after the welcome, so the newcomer and everyone already present
            // see the new player list.
            lock (gate) BroadcastRoster(room!);
            await Receive(room!, peer!, ct);
        }
        catch (Exception e) when (e is WebSocketException or InvalidDataException or IOException or OperationCanceledException) { }
        finally
        {
            lock (gate)
            {
                // When the last peer leaves, the room is deleted, so later joins with its code get
                // "Room not found."
                room!.Peers.Remove(peer!);
                if (room.Peers.Count == 0) rooms.Remove(welcome!.Code);
                else BroadcastRoster(room);
            }
            log($"{peer!.Name} left room {welcome!.Code}.");
            // The writer is cancelled and awaited before the close below, so no send is still
            // running when the socket's output is closed.
            stop.Cancel();
            try { await sending; } catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
            // Open or CloseReceived is checked because a peer that sent its own close still needs
            // the reply that completes the handshake.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Left the room.", CancellationToken.None); } catch (Exception e) when (e is WebSocketException or IOException) { }
        }
    }

    /// <summary>
    /// The peer's only writer: wakes on Pulse and sends what Drain hands out.
    /// </summary>
    static async Task Send(Peer peer, CancellationToken ct)
    {
        // Returns false once the channel is completed; cancellation throws instead, and
        // HandleSocket's catch absorbs it.
        while (await peer.Pulse.Reader.WaitToReadAsync(ct))
        {
            // The pulse only wakes the loop; the data comes from Drain, which hands out everything
            // queued, so several Puts can be covered by one pass.
            peer.Pulse.Reader.TryRead(out _);
            foreach (var (data, type) in peer.Drain()) await peer.Socket.SendAsync(new ArraySegment<byte>(data), type, true, ct);
        }
    }

    /// <summary>
    /// Returns when the peer leaves or sends a frame that is invalid or claims another slot.
    /// </summary>
    async Task Receive(Room room, Peer peer, CancellationToken ct)
    {
        // The pattern fails when ReadAsync yields null, which ends the loop as a normal leave.
        while (await Protocol.ReadAsync(peer.Socket, ct) is { } message)
        {
            // Text messages after the hello are ignored; only binary frames are relayed.
            if (message.Type == WebSocketMessageType.Text) continue;
            var frame = Protocol.Unpack(message.Bytes);
            // Byte 13 carries the sender's slot, so a frame naming another slot ends this peer's
            // connection instead of being relayed.
            if (!Protocol.Valid(frame) || frame[13] != peer.Slot) return;
            // The name and the epoch at bytes 8 to 11 are overwritten with the relay's own values,
            // so receivers never see what the client wrote there.
            Protocol.StampName(frame, peer.Name);
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8), peer.Epoch);
            lock (gate)
            {
                var changed = false;
                if (room.Hello.ShareTools)
                {
                    // MergeState reports whether it changed anything; MergeWorld does not, so
                    // World is compared against a copy taken just before.
                    changed = Protocol.MergeState(room.State, frame.AsSpan(Protocol.StateOffset, Protocol.StateSize));
                    var before = room.World.ToArray();
                    Protocol.MergeWorld(room.World, frame.AsSpan(Protocol.WorldOffset, Protocol.WorldSize));
                    changed |= !before.AsSpan().SequenceEqual(room.World);
                }
                // Without shared combat the fight bytes are zeroed, so other players receive a
                // frame with no combat data.
                if (!room.Hello.SharedCombat) frame.AsSpan(Protocol.FightOffset, Protocol.FightSize).Clear();
                var packed = Protocol.Pack(frame);
                // The sender is skipped, and each receiver's queue is keyed by the sender's slot.
                foreach (var other in room.Peers) if (other != peer) other.Put(peer.Slot, packed);
                // Leaving the lock through continue is fine; a room frame is only built when the
                // merge changed State or World.
                if (!changed) continue;
                // The room frame carries the merged State and World, the value 1 at offset 8, and
                // byte 13 left at 0, which receivers use to tell it from a player's frame.
                var update = new byte[Protocol.Size];
                "Z3N2"u8.CopyTo(update);
                room.State.CopyTo(update, Protocol.StateOffset);
                room.World.CopyTo(update, Protocol.WorldOffset);
                BinaryPrimitives.WriteUInt32LittleEndian(update.AsSpan(8), 1);
                var packedUpdate = Protocol.Pack(update);
                // Every peer, the sender included, gets it under RoomKey, which lies beyond slots
                // 1 to 8 and roster key 0, so it never replaces a player's queued frame.
                foreach (var each in room.Peers) each.Put(RoomKey, packedUpdate);
            }
        }
    }
}
