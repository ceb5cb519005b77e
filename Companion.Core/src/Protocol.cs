/*
 * Validates, merges, compresses and transports fixed 4320-byte binary frames over WebSockets. A
 * frame holds a header with the "Z3N2" tag, a zero-terminated name and a 64-byte state block,
 * followed by a world block and a fight block at fixed offsets. Valid checks the header, state,
 * world and fight regions against byte ranges and required zero padding. MergeState and MergeWorld
 * fold a peer's block into a local copy so that values only grow or gain bits. Pack, Unpack and
 * ReadAsync bound how many bytes a message may occupy.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZeldaCompanion;

public static class Protocol
{
    public const int MaxPlayers = 8;
    public const int Header = 256;
    public const int WorldOffset = 3328;
    public const int WorldSize = 736;
    public const int FightOffset = 4064;
    public const int FightSize = 256;
    /// <summary>
    /// Equals FightOffset + FightSize (4064 + 256), and FightOffset equals WorldOffset + WorldSize
    /// (3328 + 736), so the blocks are contiguous up to the end.
    /// </summary>
    public const int Size = 4320;
    public const int NameOffset = 32;
    public const int NameBytes = 97;
    public const int StateOffset = 160;
    public const int StateSize = 64;
    public const string Build = "coop-alpha-2";

    /// <summary>
    /// Per state-byte rule: WriterMask is the allowed maximum, or allowed bits when PeerWins is
    /// true, and PeerWins makes a merge OR the bytes instead of taking the larger one.
    /// </summary>
    public static readonly (int Offset, byte WriterMask, bool PeerWins)[] Fields =
    [
        (0, 0x03, false), (1, 0x02, false), (2, 0x01, false),
        (4, 0x02, false), (5, 0x01, false), (6, 0x01, false), (7, 0x01, false),
        (8, 0x01, false), (9, 0x01, false), (10, 0x01, false), (11, 0x01, false),
        (12, 0x03, false),
        (13, 0x01, false), (14, 0x01, false),
        (16, 0x01, false), (17, 0x01, false), (18, 0x01, false),
        (19, 0x02, false),
        (20, 0x02, false), (21, 0x01, false), (22, 0x01, false), (23, 0x01, false),
        (25, 0x04, false),
        (26, 0x03, false),
        (27, 0x02, false),
        (28, 0x02, false),
        (29, 0x02, false),
        (30, 0x02, false), (31, 0x02, false),
        (36, 0xFF, true), (37, 0xFF, true), (38, 0xFF, true),
        (39, 0xFF, true), (40, 0xFF, true), (41, 0xFF, true),
        (44, 0xA3, false), (48, 0x32, false), (49, 0x46, false),
        (52, 0x07, true),
        (57, 0x07, true), (58, 0x7F, true), (59, 0x02, false),
    ];

    public static bool ValidState(ReadOnlySpan<byte> state)
    {
        if (state.Length != StateSize) return false;
        for (int i = 0; i < StateSize; i++)
        {
            // Offsets not in Fields yield the default tuple, whose mask of 0 forces that byte to
            // be zero.
            var field = Fields.FirstOrDefault(f => f.Offset == i);
            if (state[i] > field.WriterMask) return false;
            // For PeerWins fields the byte may only use mask bits, e.g. with mask 0x07 a value of
            // 5 passes.
            if (field.PeerWins && (state[i] & ~field.WriterMask) != 0) return false;
        }
        // Byte 0 passes its mask for 0 through 3, but 2 is excluded here.
        if (state[0] == 2) return false;
        // Byte 44 must be 0, or at least 24 with its low three bits at 3 or less: 24 to 27 and 32
        // pass, 28 fails.
        if (state[44] != 0
            && !(state[44] >= 24 && state[44] % 8 <= 3)) return false;
        // Bytes 28 to 31 may each be only 0 or 2.
        return state[28..32].IndexOfAnyExcept((byte)0, (byte)2) < 0;
    }

    /// <summary>
    /// Merges only the offsets listed in Fields, so both spans need at least 60 bytes; it returns
    /// whether target changed, and merging the same source twice changes nothing.
    /// </summary>
    public static bool MergeState(Span<byte> target, ReadOnlySpan<byte> source)
    {
        var changed = false;
        foreach (var field in Fields)
        {
            var value = (byte)(field.PeerWins
                ? target[field.Offset] | source[field.Offset]
                : Math.Max(target[field.Offset], source[field.Offset]));
            if (value != target[field.Offset])
            {
                target[field.Offset] = value;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// The UTF-8 byte limit keeps the name within the 96 bytes StampName writes, leaving a zero
    /// terminator.
    /// </summary>
    public static bool ValidName(string? name) =>
        name is { Length: > 0 and <= 24 } && name.Trim() == name &&
        !name.Any(char.IsControl) &&
        Encoding.UTF8.GetByteCount(name) < NameBytes;

    /// <summary>
    /// Bytes 725 onward are padding, matching where MergeWorld stops.
    /// </summary>
    public static bool ValidWorld(ReadOnlySpan<byte> w) =>
        w.Length == WorldSize &&
        w[720] <= 3 && w[722] <= 8 &&
        w[723] == 0 && w[725..].IndexOfAnyExcept((byte)0) < 0;

    /// <summary>
    /// Below 0x250, even offsets keep only the low nibble and odd offsets the high six bits; a few
    /// later offsets drop a single bit.
    /// </summary>
    public static byte WorldMask(int i)
    {
        if (i < 0x250) return (i & 1) == 0 ? (byte)0x0F : (byte)0xFC;
        if (i is 0x28B or 0x2CB) return 0xDF;
        return i is 0x2D1 ? (byte)0xBF : (byte)0xFF;
    }

    public static void MergeWorld(Span<byte> target, ReadOnlySpan<byte> source)
    {
        // 0x2D5 is 725, so the zero padding checked by ValidWorld is never touched.
        for (int i = 0; i < 0x2D5; i++)
        {
            if (i is 0x2D0 or 0x2D2)
            {
                // These two bytes are counts bounded by ValidWorld (at most 3 and 8), so they take
                // the larger value instead of being ORed.
                target[i] = Math.Max(target[i], source[i]);
            }
            else
            {
                // Bits already set in target are never cleared.
                target[i] |= (byte)(source[i] & WorldMask(i));
            }
        }
    }

    public static readonly byte[] CombatTypes =
        [8, 10, 14, 17, 18, 24, 25, 32, 34,
            65, 66, 67, 69, 70, 71, 72, 73, 74, 75, 76, 78, 79, 81, 85, 86, 88,
            106, 107, 109, 110, 111, 113];

    public static bool ValidFight(ReadOnlySpan<byte> f)
    {
        if (f.Length != FightSize || f[192] > 1 || f[193] > 8 ||
            f[198..].IndexOfAnyExcept((byte)0) >= 0) return false;
        // Bytes 0 to 127 hold 16 slots of 8 bytes; an all-zero slot is empty and skipped, any
        // other must have a listed type in its first byte.
        for (int i = 0; i < 16; i++)
        {
            var slot = f.Slice(i * 8, 8);
            if (slot.IndexOfAnyExcept((byte)0) < 0) continue;
            if (!CombatTypes.Contains(slot[0]) || slot[1] > 11 || slot[7] > 1) return false;
        }
        return true;
    }

    public static string ColorName(int slot) => slot switch
    {
        1 => "green",
        2 => "blue",
        3 => "red",
        4 => "purple",
        5 => "gold",
        6 => "cyan",
        7 => "rose",
        8 => "silver",
        _ => "unknown",
    };

    /// <summary>
    /// Clearing all 97 bytes but writing at most 96 keeps byte 128 zero, which Valid requires.
    /// </summary>
    public static void StampName(byte[] b, string name)
    {
        b.AsSpan(NameOffset, NameBytes).Clear();
        Encoding.UTF8.GetBytes(name.AsSpan(), b.AsSpan(NameOffset, NameBytes - 1));
    }

    public static string FrameName(byte[] b)
    {
        // Relies on the zero terminator at byte 128 that StampName writes and Valid checks.
        var end = Array.IndexOf(b, (byte)0, NameOffset, NameBytes);
        return Encoding.UTF8.GetString(b, NameOffset, end - NameOffset);
    }

    /// <summary>
    /// With local set, bytes 4 to 7 are not checked and byte 13 must be 1 to 8; otherwise bytes 4
    /// to 7 must be zero and byte 13 may be 0.
    /// </summary>
    public static bool Valid(byte[] b, bool local = false) =>
        b.Length == Size && b.AsSpan(0, 4).SequenceEqual("Z3N2"u8) &&
        (local || BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)) == 0) &&
        b[12] <= 1 && b[13] <= 8 && (!local || b[13] >= 1) &&
        b[14] <= 1 && b[18] <= 1 && b[19] == 0 &&
        b[30..32].IndexOfAnyExcept((byte)0) < 0 && b[128] == 0 &&
        b[129..StateOffset].IndexOfAnyExcept((byte)0) < 0 &&
        ValidState(b.AsSpan(StateOffset, StateSize)) &&
        b[224..Header].IndexOfAnyExcept((byte)0) < 0 &&
        ValidWorld(b.AsSpan(WorldOffset, WorldSize)) &&
        ValidFight(b.AsSpan(FightOffset, FightSize));

    public static byte[] Pack(byte[] b)
    {
        using var output = new MemoryStream();
        output.Write("Z3C2"u8);
        // leaveOpen keeps output usable once disposing the deflate stream flushes it.
        using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, true))
        {
            deflate.Write(b);
        }
        // The raw frame is returned when compression does not save space; Unpack passes through
        // anything lacking the "Z3C2" prefix.
        return output.Length < b.Length ? output.ToArray() : b;
    }

    public static byte[] Unpack(byte[] b)
    {
        if (b.Length < 4 || !b.AsSpan(0, 4).SequenceEqual("Z3C2"u8)) return b;
        using var input = new DeflateStream(new MemoryStream(b, 4, b.Length - 4), CompressionMode.Decompress);
        var output = new byte[Size];
        // Throws if the data inflates to fewer than Size bytes, and the next check rejects any
        // extra byte.
        input.ReadExactly(output);
        if (input.ReadByte() != -1) throw new InvalidDataException("Oversized compressed frame.");
        return output;
    }

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static async Task<(byte[] Bytes, WebSocketMessageType Type)?> ReadAsync(
        WebSocket ws, CancellationToken ct)
    {
        // One spare byte lets a message longer than Size be detected: its offset would reach 4321.
        var buffer = new byte[Size + 1];
        var offset = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer.AsMemory(offset), ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            offset += result.Count;
            if (offset > Size) throw new InvalidDataException("Message exceeds protocol limit.");
        } while (!result.EndOfMessage);
        return (buffer[..offset], result.MessageType);
    }

    public static Task SendJson(WebSocket ws, object value, CancellationToken ct) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, ct);

    /// <summary>
    /// Eight random bytes give a 16-character uppercase hex code.
    /// </summary>
    public static string NewCode() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
}
