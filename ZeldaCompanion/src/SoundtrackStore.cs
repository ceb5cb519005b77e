using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace ZeldaCompanion;

/// <summary>
/// An available soundtrack release. Tracks lists the pack's track numbers in order.
/// </summary>
public sealed record SoundtrackPack(
    string Id,
    string Title,
    string Format,
    int[] Tracks,
    long Bytes,
    Dictionary<string, string> Sha256,
    string Source);

/// <summary>
/// A player's saved music choice; an empty PackId means no pack is selected, and new choices start
/// at volume 70.
/// </summary>
public sealed record SoundtrackChoice(
    string PackId = "",
    int    Volume = 70,
    bool   Resume = true,
    bool   Deluxe = false);
