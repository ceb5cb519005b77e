/*
 * Builds and manages shuffled copies of the game data file. Generate runs Shuffle, which reads the
 * base file, finds the chest table, picks the eligible chests, permutes their item bytes with
 * SHA-256 draws and builds a recipe; Store then writes the seed's folder. Import runs the same
 * Shuffle on a stored recipe's seed and options and compares the hashes before storing, while
 * Verify compares the recorded hashes with the files on disk. Every per-seed path goes through
 * SeedFolder, so each of these calls first needs an id of exactly 64 hex characters.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZeldaCompanion;

namespace Companion.Core;

/// <summary>
/// Treasure Shuffle v1: reshuffles the rewards of eligible chests in the game data file and keeps
/// each seed, with its recipe, spoiler log, asset file and saves, in its own folder under Seeds.
/// The chest table is found in zelda3_assets.dat after the first ASCII tag "CHST": a little-endian
/// 16-bit entry count, then that many 3-byte entries (room word, bit 15 = big chest; item byte).
/// </summary>
public sealed class TreasureShuffle(string dataFolder, string baseAssets)
{
    /// <summary>
    /// Version is part of the identity hash, so changing it changes every seed's Id, and Import
    /// only accepts recipes whose Version equals it.
    /// </summary>
    const int Version = 1;
    const byte HeartPiece = 0x17;
    /// <summary>
    /// In the Balanced style these small rupees form one pool, and every other eligible item forms
    /// the other.
    /// </summary>
    static readonly byte[] SmallRupees = [0x34, 0x35, 0x36, 0x47];
    static readonly byte[] LargeRupees = [0x41, 0x40, 0x46];
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    readonly string seeds = Path.Combine(dataFolder, "Seeds");

    /// <summary>
    /// Allowing only 64 hex characters keeps separators and ".." out of the id, so the path stays
    /// under Seeds; any other id throws IOException.
    /// </summary>
    public string SeedFolder(string id) =>
        id is { Length: 64 } && id.All(Uri.IsHexDigit) ? Path.Combine(seeds, id) : throw new IOException("This seed is not in your library. Generate or import it again.");

    public string AssetPath(string id) => Path.Combine(SeedFolder(id), "Game", "zelda3_assets.dat");

    string RecipePath(string id) => Path.Combine(SeedFolder(id), "recipe.json");

    public ShuffleRecipe Generate(string seedText, ShuffleOptions options) => Store(Shuffle(seedText, options)).Recipe;

    ShuffleResult Store(ShuffleResult result)
    {
        var options = result.Recipe.Options;
        var folder = SeedFolder(result.Recipe.Id);
        // Creating Game/saves also creates the seed folder and Game, which the asset write on the
        // next line needs.
        Directory.CreateDirectory(Path.Combine(folder, "Game", "saves"));
        File.WriteAllBytes(AssetPath(result.Recipe.Id), result.Assets);
        // The spoiler lists only changed chests, with the room as four hex digits, for example
        // "Room 0012 chest 1: 5 rupees -> 300 rupees".
        File.WriteAllLines(Path.Combine(folder, "spoiler.txt"),
            new[] { $"Treasure Shuffle v{Version} · seed {result.Recipe.Seed} · {options.Style} · heart pieces {(options.HeartPieces ? "shuffled" : "original")}", $"{result.Changed} of {result.Eligible} eligible chests changed.", "" }
            .Concat(result.Chests.Where(c => c.Before != c.After).Select(c => $"Room {c.Room:X4} chest {c.Slot}: {ItemName(c.Before)} -> {ItemName(c.After)}")));
        File.WriteAllText(RecipePath(result.Recipe.Id), JsonSerializer.Serialize(result.Recipe, Json));
        return result;
    }

    /// <summary>
    /// The same seed text, options and base file give the same result on every PC: the order is
    /// drawn from SHA-256 of the recipe's identity, never from System.Random.
    /// </summary>
    ShuffleResult Shuffle(string seedText, ShuffleOptions options)
    {
        // A null seed becomes empty and is rejected, and the 80-character limit applies after
        // trimming.
        var seed = seedText?.Trim() ?? "";
        if (seed.Length == 0) throw new ArgumentException("Enter a seed number or phrase first.");
        if (seed.Length > 80) throw new ArgumentException("Use a seed of at most 80 characters.");
        if (options.Style is not ("Balanced" or "Surprise")) throw new ArgumentException("Choose the Balanced or Surprise style.");
        if (!File.Exists(baseAssets)) throw new IOException("Game data is missing. Choose your original USA ROM on the Play page first.");
        var assets = File.ReadAllBytes(baseAssets);
        var baseHash = Convert.ToHexString(SHA256.HashData(assets));
        // The fields are joined by newlines, with HeartPieces as "True" or "False"; the recipe's
        // Id is this hash in lowercase hex, so it always passes SeedFolder.
        var identity = SHA256.HashData(Encoding.UTF8.GetBytes($"{Version}\n{seed}\n{options.Style}\n{options.HeartPieces}\n{baseHash}"));
        var (table, count) = ChestTable(assets);
        var chests = new List<ShuffleChest>();
        var perRoom = new Dictionary<int, int>();
        for (var i = 0; i < count; i++)
        {
            var at = table + i * 3;
            // For example, the bytes 12 80 give the word 0x8012: room 0x0012, big chest.
            var word = BinaryPrimitives.ReadUInt16LittleEndian(assets.AsSpan(at));
            var room = word & 0x7FFF; var big = (word & 0x8000) != 0; var item = assets[at + 2];
            // Slot counts every entry in the room, eligible or not, so it is the chest's position
            // among all of its room's entries.
            var slot = perRoom.GetValueOrDefault(room); perRoom[room] = slot + 1;
            // && binds tighter than ||, so a heart piece is eligible only with the option on, and
            // a big chest is never eligible.
            if (!big && (SmallRupees.Contains(item) || LargeRupees.Contains(item) || options.HeartPieces && item == HeartPiece))
                chests.Add(new ShuffleChest(i, room, slot, big, item, item));
        }
        var draw = 0;
        // GroupBy yields the pools in order of first appearance. Because the draw counter is
        // shared, that order decides which draw numbers each pool uses.
        var pools = options.Style == "Balanced" ? chests.GroupBy(c => SmallRupees.Contains(c.Before)).Select(g => g.ToList()) : [chests];
        var shuffled = new Dictionary<int, byte>();
        foreach (var pool in pools)
        {
            var items = pool.Select(c => c.Before).ToArray();
            // Fisher–Yates from the end: a pool of n items uses n−1 draws, and a pool of one uses
            // none.
            for (var i = items.Length - 1; i > 0; i--)
            {
                var block = SHA256.HashData([.. identity, .. BitConverter.GetBytes(draw++)]);
                // j falls in 0..i; for example, with i = 2 and a drawn value of 7, j = 7 % 3 = 1,
                // so items[2] and items[1] swap.
                var j = (int)(BinaryPrimitives.ReadUInt64LittleEndian(block) % (ulong)(i + 1));
                (items[i], items[j]) = (items[j], items[i]);
            }
            // Items go back to the pool's chests in pool order, so each pool keeps the same set of
            // items and only their places change.
            for (var i = 0; i < pool.Count; i++) shuffled[pool[i].Index] = items[i];
        }
        var result = chests.Select(c => c with { After = shuffled[c.Index] }).ToArray();
        // Only the item byte at offset +2 is rewritten, and the room word stays as it was.
        foreach (var chest in result) assets[table + chest.Index * 3 + 2] = chest.After;
        // BaseHash and OutputHash are uppercase hex, while Id is lowercase.
        var recipe = new ShuffleRecipe(Version, seed, options, baseHash, Convert.ToHexString(identity).ToLowerInvariant(), Convert.ToHexString(SHA256.HashData(assets)));
        return new ShuffleResult(assets, recipe, result);
    }

    static (int Table, int Count) ChestTable(byte[] assets)
    {
        // Only the first "CHST" in the file is used.
        var tag = assets.AsSpan().IndexOf("CHST"u8);
        // -1 marks a missing tag, or one too near the end to hold the count; a count of 10 needs
        // the file to reach tag + 36.
        var count = tag < 0 || tag + 6 > assets.Length ? -1 : BinaryPrimitives.ReadUInt16LittleEndian(assets.AsSpan(tag + 4));
        if (count < 0 || tag + 6 + count * 3 > assets.Length)
            throw new InvalidDataException("The game data has no chest table. Choose your original USA ROM on the Play page again.");
        return (tag + 6, count);
    }

    static string ItemName(byte item) => item switch
    {
        0x34 => "1 rupee", 0x35 => "5 rupees", 0x36 or 0x47 => "20 rupees", 0x41 => "50 rupees", 0x40 => "100 rupees", 0x46 => "300 rupees",
        HeartPiece => "piece of heart", _ => $"item {item:X2}",
    };

    /// <summary>
    /// Recipes are listed newest write first; a recipe.json that is not valid JSON, or that reads
    /// as null, is left out.
    /// </summary>
    public ShuffleRecipe[] List() =>
        Directory.Exists(seeds)
            ? Directory.GetDirectories(seeds).Select(f => Path.Combine(f, "recipe.json")).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc)
                .Select(f => { try { return JsonSerializer.Deserialize<ShuffleRecipe>(File.ReadAllText(f)); } catch (JsonException) { return null; } })
                .OfType<ShuffleRecipe>().Where(r => Path.GetFileName(Path.GetDirectoryName(RecipePath(r.Id))) == r.Id).ToArray()
            : [];

    ShuffleRecipe Load(string id)
    {
        // RecipePath checks the id through SeedFolder before the file is looked up.
        var path = RecipePath(id);
        if (!File.Exists(path)) throw new IOException("This seed is not in your library. Generate or import it again.");
        return JsonSerializer.Deserialize<ShuffleRecipe>(File.ReadAllText(path)) ?? throw new InvalidDataException("This seed's recipe is damaged. Generate or import it again.");
    }

    /// <summary>
    /// Game data is checked again before each launch: the base file must still be the one the
    /// seed was made from, and the seed's own file must still be the one it produced.
    /// </summary>
    public void Verify(string id)
    {
        var recipe = Load(id);
        if (!File.Exists(baseAssets) || Protocol.HashFile(baseAssets) != recipe.BaseHash)
            throw new IOException("Your game data changed since this seed was made. Build it again from the USA ROM this seed was made with: Change ROM… on Play.");
        if (!File.Exists(AssetPath(id)) || Protocol.HashFile(AssetPath(id)) != recipe.OutputHash)
            throw new IOException("This seed's game data is missing or damaged. Generate the seed again or import its recipe.");
    }

    /// <summary>
    /// A timestamped copy of the seed's saves, kept inside the seed's folder.
    /// </summary>
    public void Backup(string id)
    {
        var saves = Path.Combine(SeedFolder(id), "Game", "saves");
        if (!Directory.Exists(saves)) return;
        // The folder name is UTC time to the millisecond, and GetRelativePath keeps the saves'
        // subfolders inside it.
        var target = Path.Combine(SeedFolder(id), "Backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
        foreach (var file in Directory.GetFiles(saves, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(saves, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
    }

    public void Export(string id, string path) => File.WriteAllText(path, JsonSerializer.Serialize(Load(id), Json));

    /// <summary>
    /// A recipe is reproduced from its seed and options with this PC's own game data, which must
    /// be the same original data it was made from.
    /// </summary>
    public ShuffleRecipe Import(string path)
    {
        ShuffleRecipe? recipe;
        try { recipe = JsonSerializer.Deserialize<ShuffleRecipe>(File.ReadAllText(path)); }
        catch (JsonException) { recipe = null; }
        // JSON may leave members out, so every member must be present and Version must equal this
        // class's Version.
        if (recipe is not { Version: Version, Seed: not null, Options: not null, BaseHash: not null, Id: not null, OutputHash: not null })
            throw new InvalidDataException("This is not a Companion Treasure Shuffle v1 recipe.");
        // The recipe is rebuilt from scratch with this PC's base file, and nothing is written
        // until both checks below pass.
        var reproduced = Shuffle(recipe.Seed, recipe.Options);
        if (reproduced.Recipe.BaseHash != recipe.BaseHash)
            throw new IOException("This recipe was made with other game data. Use your own original USA game data.");
        if (reproduced.Recipe.Id != recipe.Id || reproduced.Recipe.OutputHash != recipe.OutputHash)
            throw new InvalidDataException("This recipe could not be reproduced on this PC.");
        return Store(reproduced).Recipe;
    }
}
