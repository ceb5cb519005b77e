using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZeldaCompanion;

/// <summary>
/// The release layout beside the launcher: Game (the game, its settings and game data), Tools,
/// UserData (preferences, soundtracks, seeds, online campaigns, settings backups) and Logs.
/// </summary>
internal static class Install
{
    public static string Root { get; } = AppDomain.CurrentDomain.BaseDirectory;
    public static string Data => Path.Combine(Root, "UserData");
    public static string Game => Path.Combine(Root, "Game");
    public static bool Ready => File.Exists(Path.Combine(Game, "zelda3_assets.dat"));

    public static string GetIni(string section, string key, string fallback) => ReadIni(Path.Combine(Game, "zelda3.ini"), section, key) ?? fallback;

    /// <summary>
    /// The value of key in section of an ini file, or null when the file, section or key is absent.
    /// </summary>
    public static string? ReadIni(string file, string section, string key)
    {
        if (!File.Exists(file)) return null;
        string? current = null;
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) current = line[1..^1].Trim();
            else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && !line.StartsWith("#") && line.IndexOf('=') is > 0 and var at
                && string.Equals(line[..at].Trim(), key, StringComparison.OrdinalIgnoreCase)) return line[(at + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Writes one key, keeping every other line and comment; a missing key is added at the end of
    /// its section, and a missing section at the end of the file.
    /// </summary>
    public static void SetIni(string file, string section, string key, string value)
    {
        var lines = File.ReadAllLines(file).ToList();
        string? current = null; var end = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) { current = line[1..^1].Trim(); continue; }
            if (!string.Equals(current, section, StringComparison.OrdinalIgnoreCase)) continue;
            if (line.Length > 0) end = i;
            if (line.StartsWith("#") || line.IndexOf('=') is not (> 0 and var at) || !string.Equals(line[..at].Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
            lines[i] = $"{key} = {value}";
            File.WriteAllLines(file, lines);
            return;
        }
        if (end < 0 && lines.FindIndex(l => string.Equals(l.Trim(), $"[{section}]", StringComparison.OrdinalIgnoreCase)) is var header and >= 0) end = header;
        if (end >= 0) lines.Insert(end + 1, $"{key} = {value}");
        else lines.AddRange(["", $"[{section}]", $"{key} = {value}"]);
        File.WriteAllLines(file, lines);
    }

    public static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (var folder in Directory.GetDirectories(from)) CopyTree(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    /// <summary>
    /// The settings every player in a room must share. Shader and output method are personal and
    /// stay out.
    /// </summary>
    public static string GameplayHash() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("General.ExtendedAspectRatio=" + GetIni("General", "ExtendedAspectRatio", ""))));

    sealed record Campaign(string? Seed, string Relay, string Room, DateTime LastPlayed);

    static string Campaigns => Path.Combine(Data, "Online");

    static Campaign? ReadCampaign(string folder)
    {
        try { return JsonSerializer.Deserialize<Campaign>(File.ReadAllText(Path.Combine(folder, "campaign.json"))); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The online campaigns of one seed (null: the original adventure), most recent first.
    /// </summary>
    public static IEnumerable<(string id, DateTime lastPlayed)> SavedCampaigns(string? seedId) =>
        Directory.Exists(Campaigns)
            ? Directory.GetDirectories(Campaigns).Select(f => (id: Path.GetFileName(f), campaign: ReadCampaign(f)))
                .Where(c => c.campaign != null && c.campaign.Seed == seedId).OrderByDescending(c => c.campaign!.LastPlayed)
                .Select(c => (c.id, c.campaign!.LastPlayed)).ToArray()
            : [];

    /// <summary>
    /// Prepares the campaign's folder for online.exe, as LaunchSeed prepares a seed's folder, and
    /// records its seed, relay, room and the time it was last played. A new campaign when
    /// campaignId is null; a campaign is never reused for another seed.
    /// </summary>
    public static string OnlineProfile(string relayUrl, string code, string? campaignId, string? seedId)
    {
        var folder = Path.Combine(Campaigns, campaignId ?? DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-") + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant());
        if (campaignId != null && (Path.GetFileName(campaignId) != campaignId || ReadCampaign(folder)?.Seed != seedId))
            throw new IOException("That campaign belongs to another adventure. Choose New co-op campaign.");
        Directory.CreateDirectory(Path.Combine(folder, "saves"));
        File.Copy(Path.Combine(Game, "zelda3.exe"), Path.Combine(folder, "online.exe"), true);
        File.Copy(Path.Combine(Game, "SDL2.dll"), Path.Combine(folder, "SDL2.dll"), true);
        CopyTree(Path.Combine(Game, "glsl-shaders"), Path.Combine(folder, "glsl-shaders"));
        File.Copy(Path.Combine(Game, "zelda3.ini"), Path.Combine(folder, "zelda3.ini"), true);
        var assets = seedId == null ? Path.Combine(Game, "zelda3_assets.dat") : new TreasureShuffle(Data, Path.Combine(Game, "zelda3_assets.dat")).AssetPath(seedId);
        File.Copy(assets, Path.Combine(folder, "zelda3_assets.dat"), true);
        File.WriteAllText(Path.Combine(folder, "campaign.json"), JsonSerializer.Serialize(new Campaign(seedId, relayUrl, code, DateTime.UtcNow)));
        return folder;
    }

    /// <summary>
    /// Builds Game/zelda3_assets.dat from the user's ROM with the asset tool in Tools. The ROM is
    /// only read; cancel or a failure leaves the previous game data as it was.
    /// </summary>
    public static async Task Extract(string romPath, Action<string> log, CancellationToken cancel)
    {
        var target = Path.Combine(Game, "zelda3_assets.dat");
        var temp = target + ".new";
        var info = new ProcessStartInfo(Path.Combine(Root, "Tools", "extract_assets.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(romPath); info.ArgumentList.Add(temp);
        using var process = Process.Start(info) ?? throw new IOException("The asset tool did not start. Extract the complete release ZIP again.");
        var last = "";
        async Task Pump(StreamReader reader) { while (await reader.ReadLineAsync() is { } line) { last = line; log(line); } }
        var pumps = Task.WhenAll(Pump(process.StandardOutput), Pump(process.StandardError));
        try { await process.WaitForExitAsync(cancel); await pumps; }
        catch (OperationCanceledException) { if (!process.HasExited) process.Kill(); File.Delete(temp); throw; }
        if (process.ExitCode != 0 || !File.Exists(temp)) { File.Delete(temp); throw new IOException(last.Length > 0 ? last : "The game data could not be built from that ROM."); }
        File.Move(temp, target, true);
    }
}
