/*
 * Drives MainForm through its own buttons and dialogs and checks what lands in the settings file,
 * its backups and the next start. Dialogs and file pickers are answered by handlers registered
 * before the click that opens them, and each test waits on the status text before asserting. The
 * online test forces a failing Internet create before a LAN create. The music test builds
 * throwaway tracks with Track, imports a ZIP and a folder, and selects one pack.
 */
using System.IO.Compression;

namespace Tests;

/// <summary>
/// The launcher's features that need no game, through MainForm and its own buttons.
/// </summary>
public sealed class LauncherTests : LauncherTest
{
    [Fact]
    public Task SaveGameOptionsWritesTheSettingsWithABackup() => Ui.Run(async () =>
    {
        var form = Open();
        Click(form, "Settings");
        // Game audio off and reduced flashing on must become EnableAudio 0 and DimFlashes 1.
        Ui.Find<CheckBox>(form, "Enable game audio").Checked = false;
        Ui.Find<CheckBox>(form, "Reduce flashing effects").Checked = true;
        Click(form, "Save game options");
        await UntilStatus(form, "Options saved");
        Assert.Equal("0", Install.GetIni("Sound", "EnableAudio", ""));
        Assert.Equal("1", Install.GetIni("Graphics", "DimFlashes", ""));
        // Exactly one backup shows that a single save makes one copy of the previous settings.
        Assert.Equal(1, Backups());
        await Close(form);
    });

    [Fact]
    public Task ConfigureControlsSwapsAConflictAndSavesWithABackup() => Ui.Run(async () =>
    {
        var form = Open();
        // The handlers are registered first because the dialogs block the click that opens them.
        Ui.OnDialog<ControlsForm>(controls =>
        {
            Ui.OnDialog<CaptureInputForm>(capture =>
            {
                // Answers the conflict question with Yes, so the clash is swapped rather than
                // refused.
                Ui.Answer("Yes");
                Ui.All(capture).OfType<ComboBox>().Single().SelectedItem = "A";
                Click(capture, "Use selected button");
            });
            var grid = Ui.All(controls).OfType<DataGridView>().Single();
            // OnCellContentClick is protected, so it is invoked through reflection, clicking
            // column 2 of row 0, the first action's gamepad binding.
            typeof(DataGridView).GetMethod("OnCellContentClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(grid, [new DataGridViewCellEventArgs(2, 0)]);
            Click(controls, "Save controls");
        });
        Click(form, "Settings");
        Click(form, "Configure controls");
        await UntilStatus(form, "Controls saved");
        // The first action now holds A, and the eighth action, which held A, took the first
        // action's old DpadUp through the swap.
        Assert.Equal("A, DpadDown, DpadLeft, DpadRight, Back, Start, B, DpadUp, Y, X, Lb, Rb", Install.GetIni("GamepadMap", "Controls", ""));
        Assert.Equal(1, Backups());
        await Close(form);
    });

    [Fact]
    public Task LookAndPlayerNameAreKeptForTheNextStart() => Ui.Run(async () =>
    {
        var form = Open();
        Ui.All(form).OfType<TextBox>().Single(t => t.AccessibleName == "Your player name").Text = "Zelda";
        Ui.All(form).OfType<ComboBox>().Single(c => c.Items.Contains("Crisp pixels")).SelectedItem = "Crisp pixels";
        // Closing the form stores the name and look; the second Open must restore both.
        await Close(form);
        form = Open();
        Assert.Equal("Zelda", Ui.All(form).OfType<TextBox>().Single(t => t.AccessibleName == "Your player name").Text);
        Assert.Equal("Crisp pixels", Ui.All(form).OfType<ComboBox>().Single(c => c.Items.Contains("Crisp pixels")).SelectedItem);
        await Close(form);
    });

    [Fact]
    public Task GuideShowsTheControlsFromTheSettingsFile() => Ui.Run(async () =>
    {
        // Only four keyboard bindings are written, which leaves the later actions empty.
        Install.SetIni(Ini, "KeyMap", "Controls", "w, s, a, d");
        var form = Open();
        Click(form, "Settings");
        Click(form, "See current controls");
        // The controls table is the three-column layout with more than thirty cells: label,
        // keyboard, gamepad.
        var table = Ui.All(form).OfType<TableLayoutPanel>().Single(t => t.ColumnCount == 3 && t.Controls.Count > 30);
        Assert.Equal("w", table.GetControlFromPosition(1, 1)!.Text);
        // Row 5 lies past the four written keys, so it shows "Unassigned", while the gamepad
        // column still shows its default.
        Assert.Equal("Unassigned", table.GetControlFromPosition(1, 5)!.Text);
        Assert.Equal("DpadUp", table.GetControlFromPosition(2, 1)!.Text);
        await Close(form);
    });

    [Fact]
    public Task FailedInternetCreateStopsItsRelayAndALanRoomStartsAfter() => Ui.Run(async () =>
    {
        GameData();
        var form = Open();
        Click(form, "Online");
        Ui.All(form).OfType<TextBox>().Single(t => t.AccessibleName == "Your player name").Text = "Zelda";
        Click(form, "Create room & play");
        // Internet mode fails because no tunnel helper exists, and the relay it started must be
        // stopped again.
        await UntilStatus(form, "Something needs attention");
        Assert.Contains("Internet helper is missing", Status(form));
        // host is the form's private button field, read to check its label afterwards.
        Assert.Equal("Start local relay", Field<ActionButton>(form, "host").Text);
        Ui.All(form).OfType<ComboBox>().Single(c => c.Items.Contains("Same network / LAN")).SelectedItem = "Same network / LAN";
        Click(form, "Create room & play");
        await UntilStatus(form, "Online game started");
        await UntilStatus(form, "Game closed");
        await Close(form);
    });

    /// <summary>
    /// Builds a valid track: the "MSU1" tag, four zero bytes, then four zero bytes per frame.
    /// </summary>
    internal static byte[] Track(int frames = 4) => [.. "MSU1"u8.ToArray(), 0, 0, 0, 0, .. new byte[frames * 4]];

    [Fact]
    public Task MusicImportsAZipAndAFolderAndUsesTheChosenSoundtrack() => Ui.Run(async () =>
    {
        var work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "music-" + Guid.NewGuid().ToString("N"))).FullName;
        var zip = Path.Combine(work, "Pack.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var n in new[] { 1, 2 }) using (var entry = archive.CreateEntry($"msu/alttp_msu-{n}.pcm").Open()) entry.Write(Track(), 0, Track().Length);
        var folder = Directory.CreateDirectory(Path.Combine(work, "Folder pack")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "alttp_msu-3.pcm"), Track(8));

        var form = Open();
        Click(form, "Music");
        // The file answer is queued before the click that opens the picker.
        Ui.ChooseFile(zip);
        Click(form, "Import ZIP…");
        await UntilStatus(form, "Soundtrack imported");
        Ui.OnDialog<Form>(dialog =>
        {
            // Mono's folder tree lists only the desktop's folders: the choice is made on the dialog.
            var tree = Ui.All(dialog).Single(c => c.GetType().Name == "FolderBrowserTreeView");
            var picker = Field<FolderBrowserDialog>(tree, "parentDialog");
            // selectedPath is private, so it is set through reflection and the dialog closes with
            // OK.
            picker.GetType().GetField("selectedPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(picker, folder);
            dialog.DialogResult = DialogResult.OK;
        });
        Click(form, "Import folder…");
        // Three entries means the original music plus both imported packs.
        await Until(form, () => Status(form).StartsWith("Soundtrack imported") && Ui.All(form).OfType<ComboBox>().Any(c => c.Items.Count == 3));
        var selection = Ui.All(form).OfType<ComboBox>().Single(c => c.Items.Count == 3 && c.Items[0].ToString() == "Original SNES music");
        // "Pack" is the ZIP's name, so the ZIP import becomes the chosen soundtrack.
        selection.SelectedIndex = Enumerable.Range(0, 3).Single(i => selection.Items[i].ToString() == "Pack");
        Click(form, "Use this soundtrack");
        await UntilStatus(form, "Soundtrack saved");
        Assert.Equal("true", Install.GetIni("Sound", "EnableMSU", ""));
        // The saved path is relative to the game folder and points into UserData/Soundtracks.
        Assert.StartsWith("../UserData/Soundtracks/", Install.GetIni("Sound", "MSUPath", ""));
        Assert.Equal("70%", Install.GetIni("Sound", "MSUVolume", ""));
        await Close(form);
        Directory.Delete(work, true);
    });
}
