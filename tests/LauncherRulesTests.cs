/*
 * Exercises the launcher's rule classes directly, without opening the form. It covers
 * settings-file edits and lookups, keyboard and gamepad binding conflicts and validation,
 * soundtrack folder refusals, and how online campaigns are listed per seed. The tests rely on the
 * LauncherTest base for the installed settings file and game data.
 */
namespace Tests;

/// <summary>
/// The rules the launcher's features rest on: settings file edits, bindings, soundtrack refusals and
/// online campaigns.
/// </summary>
public sealed class LauncherRulesTests : LauncherTest
{
    [Fact]
    public void SetIniChangesOneKeyAndKeepsEverythingElse()
    {
        // Traces three edits: replacing a key, adding a key to a section named in a different
        // case, and adding a missing section.
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, ["# first", "[A]", "x = 1", "# x = 9", "", "[B]", "x = 2"]);
        Install.SetIni(file, "A", "x", "5");
        Install.SetIni(file, "a", "y", "6");
        Install.SetIni(file, "C", "z", "7");
        // "a" found section A, so keys match sections case-insensitively. y went in after A's last
        // line before the blank, and the commented "# x = 9" was neither changed nor counted as a
        // key. C was appended after a blank line.
        Assert.Equal(["# first", "[A]", "x = 5", "# x = 9", "y = 6", "", "[B]", "x = 2", "", "[C]", "z = 7"], File.ReadAllLines(file));
        Assert.Equal("2", Install.ReadIni(file, "B", "x"));
        Assert.Null(Install.ReadIni(file, "B", "y"));
        // GetIni reads the installed settings file and returns the fallback when the key is
        // absent.
        Assert.Equal("fallback", Install.GetIni("Sound", "NoSuchKey", "fallback"));
        File.Delete(file);
    }

    [Fact]
    public void ConflictsAreFoundPerSideAndSwapped()
    {
        var bindings = new ControlBindings(Ini);
        var up = ControlBindings.Actions[0];
        var sword = ControlBindings.Actions.Single(a => a.Label == "B · sword");
        // Conflicts are looked up on one side only: keyboard "A" collides with the equipped-tool
        // action, while gamepad "A" collides with the sword action.
        Assert.Equal(sword, bindings.Conflict(up, false, "z"));
        Assert.Equal(sword, bindings.Conflict(up, true, "A"));
        Assert.Null(bindings.Conflict(up, false, "q"));
        Assert.Equal("Y · equipped tool", bindings.Conflict(up, false, "A")?.Label);
        // An empty binding never reports a conflict.
        Assert.Null(bindings.Conflict(up, false, ""));
        // With swap, the sword takes Up's old key "Up".
        bindings.Assign(up, false, "z", swap: true);
        Assert.Equal(("z", "Up"), (bindings.Get(up, false), bindings.Get(sword, false)));
        // Without swap, only the sword changes, so both actions now hold "z".
        bindings.Assign(sword, false, "z");
        Assert.Equal("z", bindings.Get(up, false));
        bindings.Defaults();
        Assert.Equal(("Up", "z", "DpadUp"), (bindings.Get(up, false), bindings.Get(sword, false), bindings.Get(up, true)));
    }

    [Fact]
    public void BindingsTheGameDoesNotKnowAreRefused()
    {
        // Accepts button and key combinations and multi-word key names; unknown parts or an empty
        // string throw ArgumentException.
        ControlBindings.ValidateBinding("Lb+Rb", true);
        ControlBindings.ValidateBinding("Ctrl+Shift+a", false);
        ControlBindings.ValidateBinding("Right Shift", false);
        Assert.Throws<ArgumentException>(() => ControlBindings.ValidateBinding("A+Turbo", true));
        Assert.Throws<ArgumentException>(() => ControlBindings.ValidateBinding("Ctrl+NoSuchKey", false));
        Assert.Throws<ArgumentException>(() => ControlBindings.ValidateBinding("", false));
    }

    [Theory]
    [InlineData("Invalid MSU-1 PCM audio", "alttp-1.pcm:bad")]
    [InlineData("multiple track sets", "alttp-1.pcm", "other-2.pcm")]
    [InlineData("duplicate track numbers", "alttp-1.pcm", "alttp-01.pcm")]
    public async Task SoundtrackFoldersThatAreNotOnePackAreRefused(string message, params string[] files)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pack-" + Guid.NewGuid().ToString("N"))).FullName;
        // A ":bad" suffix writes sixteen zero bytes instead of a valid track; "alttp-1" and
        // "alttp-01" both parse to track 1, and two prefixes make two sets.
        foreach (var file in files)
            File.WriteAllBytes(Path.Combine(folder, file.Split(':')[0]), file.EndsWith(":bad") ? new byte[16] : LauncherTests.Track());
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new SoundtrackLibrary(Install.Data).ImportFolder(folder, _ => { }));
        Assert.Contains(message, error.Message);
        // Even a refused import must leave the library without any pack.
        Assert.Empty(new SoundtrackLibrary(Install.Data).Packs());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void CampaignsAreListedPerSeedMostRecentFirst()
    {
        GameData();
        var seed = new TreasureShuffle(Install.Data, Path.Combine(Install.Game, "zelda3_assets.dat")).Generate("5", new ShuffleOptions()).Id;
        var first = Path.GetFileName(Install.OnlineProfile("ws://relay/room", "A", null, null));
        // The sleeps keep the campaigns' times apart, so the newest-first order is deterministic.
        Thread.Sleep(20);
        var seeded = Path.GetFileName(Install.OnlineProfile("ws://relay/room", "B", null, seed));
        Thread.Sleep(20);
        var second = Path.GetFileName(Install.OnlineProfile("ws://relay/room", "C", null, null));
        // The seeded campaign is left out of the unseeded list, and C, the newest, comes first.
        Assert.Equal([second, first], Install.SavedCampaigns(null).Select(c => c.id));
        Thread.Sleep(20);
        // Reopening A by its id makes it the most recent.
        Install.OnlineProfile("ws://relay/room", "D", first, null);
        Assert.Equal([first, second], Install.SavedCampaigns(null).Select(c => c.id));
        Assert.Equal([seeded], Install.SavedCampaigns(seed).Select(c => c.id));
        // An existing unseeded campaign cannot be reopened under a seed.
        Assert.Throws<IOException>(() => Install.OnlineProfile("ws://relay/room", "E", first, seed));
    }
}
