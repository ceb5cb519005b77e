/*
 * Builds a small synthetic game data file in a fresh temporary folder and drives TreasureShuffle
 * against it, checking that generated seeds are stored, verified, exported, imported and
 * reproduced, that only eligible rewards move, and that changed data or a foreign recipe is
 * refused. Each test gets its own folder, created by the field initializer and constructor and
 * deleted in Dispose.
 */
using System.Text;

namespace Tests;

public sealed class ShuffleTests : IDisposable
{
    /// <summary>
    /// Small and Large are the two reward pools; under the "Balanced" style an item from Small must
    /// stay in Small.
    /// </summary>
    static readonly byte[] Small = [0x34, 0x35, 0x36, 0x47], Large = [0x41, 0x40, 0x46];
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "shuffle-" + Guid.NewGuid().ToString("N"))).FullName;
    string BasePath => Path.Combine(root, "zelda3_assets.dat");

    /// <summary>
    /// A small game data file: 48 chests in 12 rooms with every kind of reward, a big chest and
    /// items that must not move.
    /// </summary>
    internal static byte[] BaseFile(byte filler = 0)
    {
        // Nine items, so chest i gets items[i % 9] and every kind appears several times across the
        // 48 chests.
        byte[] items = [.. Small, .. Large, 0x17, 0x0B];
        using var data = new MemoryStream();
        data.Write(Encoding.ASCII.GetBytes("test assets\n"), 0, 12);
        data.Write(Encoding.ASCII.GetBytes("CHST"), 0, 4);
        data.Write(BitConverter.GetBytes((ushort)48), 0, 2);
        for (var i = 0; i < 48; i++)
        {
            // Four chests per room gives rooms 0x100 to 0x10B; + binds tighter than |, so the flag
            // is ORed onto the sum, e.g. i = 11 gives 0x102 | 0x8000 = 0x8102 with item 0x40, and
            // these four flagged chests must never move.
            var room = (ushort)(0x100 + i / 4 | (i % 12 == 11 ? 0x8000 : 0));
            data.Write(BitConverter.GetBytes(room), 0, 2);
            data.WriteByte(i % 12 == 11 ? (byte)0x40 : items[i % items.Length]);
        }
        // One trailing byte that no chest uses; changing it alters the file without changing any
        // chest, which lets a test change the game data.
        data.WriteByte(filler);
        return data.ToArray();
    }

    public ShuffleTests() => File.WriteAllBytes(BasePath, BaseFile());
    public void Dispose() => Directory.Delete(root, true);

    TreasureShuffle Library(string name = "data") => new(Path.Combine(root, name), BasePath);
    /// <summary>
    /// Chest entries start after the 12-byte text, the 4-byte tag and the 2-byte count, at offset
    /// 18; each entry is 3 bytes with the item last, so chest i's item is at 18 + 3i + 2.
    /// </summary>
    static byte[] Items(byte[] assets) => Enumerable.Range(0, 48).Select(i => assets[18 + i * 3 + 2]).ToArray();
    byte[] Output(TreasureShuffle library, ShuffleRecipe recipe) => File.ReadAllBytes(library.AssetPath(recipe.Id));

    [Fact]
    public void GeneratedSeedIsStoredVerifiedAndReproducedFromItsRecipe()
    {
        var library = Library();
        var recipe = library.Generate("Hyrule 42", new ShuffleOptions("Balanced", true));
        var folder = library.SeedFolder(recipe.Id);
        Assert.True(File.Exists(Path.Combine(folder, "spoiler.txt")));
        Assert.True(Directory.Exists(Path.Combine(folder, "Game", "saves")));
        Assert.Equal(recipe, Assert.Single(library.List()));
        library.Verify(recipe.Id);

        var export = Path.Combine(root, "friend.z3seed.json");
        library.Export(recipe.Id, export);
        var friend = Library("friend");
        Assert.Equal(recipe.Id, friend.Import(export).Id);
        Assert.Equal(Output(library, recipe), Output(friend, recipe));
        friend.Verify(recipe.Id);
    }

    [Fact]
    public void SameInputsGiveTheSameSeedAndAnotherSeedTextChangesIt()
    {
        var library = Library();
        var first = library.Generate("1234", new ShuffleOptions());
        var bytes = Output(library, first);
        // A second library in another folder must give the same Id and bytes, so the output
        // depends only on the seed text, options and base file.
        Assert.Equal(first.Id, Library("again").Generate("1234", new ShuffleOptions()).Id);
        Assert.Equal(bytes, Output(Library("again"), first));
        var other = library.Generate("1235", new ShuffleOptions());
        Assert.NotEqual(first.Id, other.Id);
        Assert.NotEqual(bytes, Output(library, other));
        Assert.Throws<ArgumentException>(() => library.Generate("  ", new ShuffleOptions()));
    }

    [Fact]
    public void OnlyEligibleRewardsMoveWithinTheirPools()
    {
        var library = Library();
        var before = Items(BaseFile());
        foreach (var (style, hearts) in new[] { ("Balanced", false), ("Balanced", true), ("Surprise", true) })
        {
            for (var seed = 0; seed < 8; seed++)
            {
                var after = Items(Output(library, library.Generate($"{style} {hearts} {seed}", new ShuffleOptions(style, hearts))));
                Assert.Equal(before.OrderBy(b => b), after.OrderBy(b => b));
                for (var i = 0; i < 48; i++)
                {
                    // Flagged chests and 0x0B never move, and 0x17 moves only when the second
                    // option is true.
                    if (i % 12 == 11 || before[i] == 0x0B || before[i] == 0x17 && !hearts) Assert.Equal(before[i], after[i]);
                    if (style == "Balanced") Assert.Equal(Small.Contains(before[i]), Small.Contains(after[i]));
                }
            }
        }
        var surprise = Enumerable.Range(0, 8).Select(s => Items(Output(library, library.Generate($"mix {s}", new ShuffleOptions("Surprise", true))))).ToArray();
        // At least one of eight "Surprise" seeds must carry an item across the Small/Large
        // boundary.
        Assert.Contains(surprise, after => Enumerable.Range(0, 48).Any(i => Small.Contains(before[i]) != Small.Contains(after[i])));
    }

    [Fact]
    public void ChangedOrForeignGameDataIsRefused()
    {
        var library = Library();
        var recipe = library.Generate("777", new ShuffleOptions());
        var export = Path.Combine(root, "seed.z3seed.json");
        library.Export(recipe.Id, export);
        // Rewriting the base with a different trailing byte must make both Verify and Import
        // refuse it with IOException.
        File.WriteAllBytes(BasePath, BaseFile(filler: 1));
        Assert.Throws<IOException>(() => library.Verify(recipe.Id));
        Assert.Throws<IOException>(() => Library("friend").Import(export));
        // A recipe with an unsupported Version is refused as InvalidDataException rather than
        // IOException.
        File.WriteAllText(export, "{\"Version\":2}");
        Assert.Throws<InvalidDataException>(() => Library("friend").Import(export));
    }
}
