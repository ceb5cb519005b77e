/*
 * Covers the launcher features that run external programs: building game data from a ROM, solo
 * play, seed play, and hosting an online room. Rom writes a small image with the header fields and
 * chest table the build checks, behind a 512-byte prefix. Each test then drives the form and
 * asserts on the status text, the settings file, the saved game and companion.log. The online test
 * runs a Relay in process and joins it with a Bridge guest whose hashes must match the host's.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tests;

/// <summary>
/// The launcher's features that run the host stand-ins: the asset tool and the game.
/// </summary>
public sealed class StandInTests : LauncherTest
{
    /// <summary>
    /// A small ROM with the USA release's internal header and a chest table.
    /// </summary>
    static string Rom(byte region = 1)
    {
        // The region byte is the only parameter: 1 builds, and 0 must be refused as not the USA
        // release.
        var rom = new byte[0x10000];
        Encoding.ASCII.GetBytes("THE LEGEND OF ZELDA  ").CopyTo(rom, 0x7FC0);
        rom[0x7FD9] = region;
        byte[] items = [0x34, 0x35, 0x40, 0x17, 0x0B, 0x46];
        // Fills 168 three-byte chest entries: byte one is i / 4, byte two is 1, and byte three
        // cycles through the six item values.
        for (var i = 0; i < 168; i++) { rom[0xE96E + i * 3] = (byte)(i / 4); rom[0xE96F + i * 3] = 1; rom[0xE970 + i * 3] = items[i % items.Length]; }
        var path = Path.Combine(Path.GetTempPath(), $"rom-{region}-{Guid.NewGuid():N}.sfc");
        // A 512-byte zero prefix goes ahead of the image.
        File.WriteAllBytes(path, [.. new byte[512], .. rom]);
        return path;
    }

    static string Log => File.ReadAllText(Path.Combine(Install.Root, "Logs", "companion.log"));
    static string Assets => Path.Combine(Install.Game, "zelda3_assets.dat");

    [Fact]
    public Task ChooseRomBuildsGameDataAndRefusesAnotherRom() => Ui.Run(async () =>
    {
        var form = Open();
        // Cancel is queued first, so the first click must end as "Setup cancelled" without
        // building anything.
        Ui.Answer("Cancel");
        Click(form, "Choose ROM…");
        await UntilStatus(form, "Setup cancelled");
        Ui.ChooseFile(Rom());
        Click(form, "Choose ROM…");
        await UntilStatus(form, "Game ready");
        Assert.True(Install.Ready);
        var built = Protocol.HashFile(Assets);
        Ui.ChooseFile(Rom(region: 0));
        Click(form, "Change ROM…");
        await UntilStatus(form, "Something needs attention");
        Assert.Contains("not the original USA release", Status(form));
        // Refusing the region-0 ROM must leave the built game data byte-for-byte unchanged.
        Assert.Equal(built, Protocol.HashFile(Assets));
        await Close(form);
    });

    [Fact]
    public Task LaunchSoloAppliesLookAndSoundtrackAndShowsTheGamesExit() => Ui.Run(async () =>
    {
        GameData();
        // A saved volume of 55 is then overwritten with 10% in the ini, so the 55% asserted after
        // launch shows the choice is applied again at every launch.
        new SoundtrackLibrary(Install.Data).Save(new SoundtrackChoice("", 55, false), Ini);
        Install.SetIni(Ini, "Sound", "MSUVolume", "10%");
        var form = Open();
        Click(form, "Launch solo");
        await UntilStatus(form, "Game closed");
        Assert.Equal("glsl-shaders/xbrz/xbrz-freescale.glslp", Install.GetIni("Graphics", "Shader", ""));
        Assert.Equal("55%", Install.GetIni("Sound", "MSUVolume", ""));
        // Launching must make its own settings backup, not only the soundtrack one.
        Assert.Contains(Directory.GetFiles(Path.Combine(Install.Data, "SettingsBackups")), f => !f.EndsWith("-soundtrack.ini"));
        Assert.Contains("Look: Shader=glsl-shaders/xbrz/xbrz-freescale.glslp OutputMethod=OpenGL ExtendedAspectRatio=16:9", Log);
        Assert.Contains("MSUVolume=55% ResumeMSU=0", Log);
        // The save file shows the game actually ran in the Game folder.
        Assert.True(File.Exists(Path.Combine(Install.Game, "saves", "save1.sav")));
        await Close(form);
    });

    [Fact]
    public Task PlaySelectedSeedRunsTheGameInTheSeedsFolder() => Ui.Run(async () =>
    {
        GameData();
        var form = Open();
        Click(form, "Randomizer");
        Click(form, "Generate seed");
        await UntilStatus(form, "Seed generated");
        Click(form, "Play selected seed");
        await UntilStatus(form, "Game closed");
        var recipe = new TreasureShuffle(Install.Data, Assets).List().Single();
        // A seed's game runs in its own Game folder, so the save must appear there, not in the
        // solo saves.
        var folder = Path.Combine(new TreasureShuffle(Install.Data, Assets).SeedFolder(recipe.Id), "Game");
        Assert.True(File.Exists(Path.Combine(folder, "saves", "save1.sav")));
        Assert.Contains("Game data SHA-256: " + recipe.OutputHash, Log);
        await Close(form);
    });

    [Fact]
    public Task HostAndJoinAnOnlineRoomThroughTheRelay() => Ui.Run(async () =>
    {
        GameData();
        // Set before the game is launched, so the process the form starts sees it.
        Environment.SetEnvironmentVariable("Z3STANDIN_SECONDS", "12");
        await using var relay = new Relay("http://127.0.0.1:0", _ => { });
        await relay.Start();
        var address = relay.ListenUrl.Replace("http://", "ws://") + "/room";
        var form = Open();
        Click(form, "Online");
        Ui.All(form).OfType<ComboBox>().Single(c => c.Items.Contains("Existing relay · advanced")).SelectedItem = "Existing relay · advanced";
        Ui.All(form).OfType<TextBox>().Single(t => t.AccessibleName == "Relay address").Text = address;
        Click(form, "Create room & play");
        await UntilStatus(form, "Online game started");

        await using var guest = new Bridge(_ => { });
        var code = Ui.All(form).OfType<TextBox>().Single(t => t.AccessibleName == "Room code").Text;
        // The guest sends the same build, game data hash and gameplay hash as the host, with
        // sharing on and combat off to match the room.
        await guest.Connect(address, new Hello("join", code, "Bob", Protocol.Build, Protocol.HashFile(Assets), Install.GameplayHash(), true));
        await Until(form, () => Field<Label>(form, "roster").Text.Contains("Bob"));
        await Until(form, () => guest.Received > 0);

        using var guestGame = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The guest's game frame must reach the host's game, which then logs player 2 by name.
        await guestGame.SendAsync(RelayTests.GameFrame(guest), Protocol.Size, new IPEndPoint(IPAddress.Loopback, guest.Port));
        await Until(form, () => Log.Contains("Player 2 (Bob) is in the game."));
        Assert.Contains("Room start frame received", Log);
        await UntilStatus(form, "Game closed");
        // Once the game closes, the campaign list offers Continue for the campaign just played.
        Assert.StartsWith("Continue", Ui.All(form).OfType<ComboBox>().Single(c => c.AccessibleName == "Online campaign").Text);
        await Close(form);
    });
}
