/*
 * Builds the soundtrack settings page: a combo box listing the original music and every imported
 * pack, playback options, and buttons to import a ZIP or folder, save, and open external
 * locations. Imports and saves are handed to the caller's run delegate. Progress and results go to
 * the feedback label and the status callback. The refreshing flag mutes change handlers while
 * code, not the user, repopulates the list or loads the saved choice. The enabled flag lets
 * UpdateDetails reapply the caller's last Enable state after each selection change.
 */
using System.Diagnostics;
using Forms = System.Windows.Forms;

namespace ZeldaCompanion;

internal sealed class MusicPage
{
    /// <summary>
    /// Caller-supplied wrapper that every import and save is passed through instead of running its
    /// work directly.
    /// </summary>
    private readonly Func<Func<Task>, Task> run;
    /// <summary>
    /// Invoked anew for each import, so each import uses whatever token the caller currently hands
    /// out.
    /// </summary>
    private readonly Func<CancellationToken> cancellation;
    private readonly Action<string, string, bool> status;
    private readonly Action<string> log;
    private readonly SoundtrackLibrary library = new(Install.Data);
    private readonly Forms.ComboBox selection = Theme.Combo(620);
    private readonly Forms.NumericUpDown volume = new() { Minimum = 0, Maximum = 100, Value = 70, Width = 95, Font = Theme.Font(11), BackColor = Theme.Rail, ForeColor = Theme.Ink, AccessibleName = "MSU music volume percent" };
    private readonly Forms.CheckBox resume = Theme.Check("Resume overworld music after returning from a building", true);
    private readonly Forms.CheckBox deluxe = Theme.Check("Use extended tracks (MSU Deluxe packs only)", false);
    private readonly Forms.Label details = Theme.Text("", 11, Theme.Muted), feedback = Theme.Text("", 11, Theme.Muted);
    private readonly Forms.Label deluxeHint = Theme.Text("Leave extended tracks off for ordinary packs. Turn it on only when\nthe pack's author says it uses MSU Deluxe.", 10, Theme.Muted);
    private readonly ActionButton importZip = Theme.Button("Import ZIP…", false, 155);
    private readonly ActionButton importFolder = Theme.Button("Import folder…", false, 175);
    private readonly ActionButton save = Theme.Button("Use this soundtrack", true, 210);
    private readonly ActionButton browse = Theme.Button("Find music packs", false, 190);
    private readonly ActionButton open = Theme.Button("Open music folder", false, 190);
    /// <summary>
    /// refreshing is true only while code changes the list or option values; enabled remembers the
    /// last value passed to Enable.
    /// </summary>
    private bool enabled = true, refreshing;

    public MusicPage(PageColumn page, Func<Func<Task>, Task> run, Func<CancellationToken> cancellation,
        Action<string, string, bool> status, Action<string> log)
    {
        this.run = run; this.cancellation = cancellation; this.status = status; this.log = log;
        page.Add(Theme.Text("Choose your soundtrack", 28, null, FontStyle.Bold), 8);
        page.Add(Theme.Text("Keep the original music or use a fan-made MSU-1 soundtrack.\nGame sound effects keep playing. Each online player chooses their own music.", 11, Theme.Muted), 24);
        page.Add(Theme.Text("Soundtrack", 15, null, FontStyle.Bold), 10);
        page.Add(selection, 10); page.Add(details, 18);
        page.Add(Theme.Row(save, importZip, importFolder), 20); page.Add(feedback, 16); page.Add(Rule(), 20);
        page.Add(Theme.Text("Music balance", 16, null, FontStyle.Bold), 12);
        page.Add(Theme.Row(Theme.Text("MSU music volume", 11), volume, Theme.Text("%", 11, Theme.Muted)), 12);
        page.Add(resume, 8); page.Add(deluxe, 10); page.Add(deluxeHint, 18); page.Add(Theme.Row(browse, open), 20);
        page.Add(Theme.Text("Bring an A Link to the Past audio pack", 14, null, FontStyle.Bold), 8);
        page.Add(Theme.Text("Import a ZIP or an extracted folder containing numbered PCM or OPUZ tracks.\nFor .7z or .rar downloads, extract them first, then choose Import folder.\nThe launcher keeps its own copy. You can remove the download afterward.\nROM patches and .msu video files are not needed by this native port.", 11, Theme.Muted), 16);
        page.Add(Theme.Text("Music downloads stay in UserData/Soundtracks on this PC.\nShare the clean software ZIP; friends obtain their own soundtrack packs.", 10, Theme.Muted), 0);

        // Programmatic list rebuilds are skipped here so they do not claim the user has an unsaved
        // selection.
        selection.SelectedIndexChanged += (_, _) =>
        {
            if (refreshing) return;
            UpdateDetails();
            feedback.Text = "Choose Use this soundtrack to apply this selection on your next launch.";
        };
        // Attaches one Draft handler per control: ValueChanged for the volume box, CheckedChanged
        // for the two check boxes.
        foreach (Forms.Control control in new Forms.Control[] { volume, resume, deluxe })
            if (control is Forms.NumericUpDown numeric) numeric.ValueChanged += (_, _) => Draft();
            else ((Forms.CheckBox)control).CheckedChanged += (_, _) => Draft();
        importZip.Click += async (_, _) => await run(async () =>
        {
            using Forms.OpenFileDialog picker = new()
            { Title = "Choose an A Link to the Past MSU-1 soundtrack ZIP", Filter = "Soundtrack ZIP (*.zip)|*.zip" };
            // Passing the page's form as owner keeps the picker modal to the launcher window;
            // cancelling the dialog imports nothing.
            if (picker.ShowDialog(page.FindForm()) == Forms.DialogResult.OK)
                await Import(() => library.ImportZip(picker.FileName, Progress, cancellation()));
        });
        importFolder.Click += async (_, _) => await run(async () =>
        {
            using Forms.FolderBrowserDialog picker = new()
            { Description = "Choose the folder containing one A Link to the Past soundtrack's PCM or OPUZ tracks", UseDescriptionForTitle = true };
            if (picker.ShowDialog(page.FindForm()) == Forms.DialogResult.OK)
                await Import(() => library.ImportFolder(picker.SelectedPath, Progress, cancellation()));
        });
        save.Click += async (_, _) => await run(() =>
        {
            // Index 0 is always the Original item, so a null Pack here means the original music,
            // which is saved as an empty pack id.
            Item choice = (Item)selection.SelectedItem!;
            SoundtrackChoice value = new(choice.Pack?.Id ?? "", (int)volume.Value, resume.Checked, deluxe.Checked);
            library.Save(value, Path.Combine(Install.Game, "zelda3.ini"));
            string under = choice.Pack == null
                ? "Original SNES music will play on your next game launch."
                : choice.Pack.Title + " will play on your next launch. Missing tracks use the original music.";
            feedback.Text = "Saved. A settings backup was created.";
            status("Soundtrack saved", under, false);
            log("Saved personal soundtrack choice: " + choice);
            return Task.CompletedTask;
        });
        browse.Click += (_, _) => Open("https://www.zeldix.net/t791-the-legend-of-zelda-a-link-to-the-past");
        // Creating the folder first lets it open even before any pack has been imported.
        open.Click += (_, _) => { Directory.CreateDirectory(library.Folder); Open(library.Folder); };

        // Fallback used when reading the saved choice throws; the exception text then fills
        // feedback, which also stops the default message below from overwriting it.
        SoundtrackChoice initial = new("", 70, true, false);
        try { initial = library.Choice(); } catch (Exception exception) { feedback.Text = exception.Message; }
        // Refresh runs first so the saved pack is selected; refreshing is then raised so loading
        // saved values does not trigger Draft's unsaved-options message.
        Refresh(initial.PackId); refreshing = true;
        // NumericUpDown rejects values outside its 0–100 range, so a stored 150 becomes 100 and -5
        // becomes 0.
        volume.Value = Math.Clamp(initial.Volume, 0, 100); resume.Checked = initial.Resume; deluxe.Checked = initial.Deluxe;
        refreshing = false; UpdateDetails();
        // Runs only when nothing else was reported: a launcher-managed choice, an ini with
        // EnableMSU "false" or "0", or any other value, which is treated as existing manual MSU
        // settings.
        if (feedback.Text == "") feedback.Text = library.Managed ? "Your saved choice applies on the next game launch."
            : (Install.GetIni("Sound", "EnableMSU", "false") is "false" or "0"
                ? "Original SNES music is active. Import a pack to add upgraded music."
                : "Existing advanced MSU settings are kept until you save a selection here.");
    }

    private static Forms.Control Rule() => new Forms.Panel { Height = 1, BackColor = Theme.Line, Dock = Forms.DockStyle.Top, Margin = Forms.Padding.Empty };

    private void Draft()
    {
        if (!refreshing) feedback.Text = "Unsaved music options. Use this soundtrack to apply them.";
    }

    /// <summary>
    /// Runs the given import, then rebuilds the list with the new pack selected. Failures update
    /// feedback and are rethrown so the run wrapper also sees them; a cancellation gets its own
    /// message.
    /// </summary>
    private async Task Import(Func<Task<SoundtrackPack>> work)
    {
        try
        {
            SoundtrackPack pack = await work();
            Refresh(pack.Id);
            feedback.Text = $"Imported {pack.Tracks.Length} tracks. Choose Use this soundtrack to enable them.";
            status("Soundtrack imported", "Your music is copied into this launcher. Choose Use this soundtrack to enable it.", false);
        }
        catch (Exception exception)
        {
            feedback.Text = exception is OperationCanceledException ? "Import cancelled. Your existing soundtrack is unchanged." : exception.Message;
            throw;
        }
    }

    /// <summary>
    /// Progress callback passed to the library import; each message goes to both the page and the
    /// status area.
    /// </summary>
    private void Progress(string message)
    {
        feedback.Text = message; status("Importing soundtrack", message, false);
    }

    /// <summary>
    /// Rebuilds the list with the Original item first, then each pack from the library, and selects
    /// the pack whose Id equals id. FirstOrDefault yields 0 when nothing matches, so an unknown or
    /// empty id selects the original music, since the Original item's null Id never equals a
    /// string.
    /// </summary>
    private void Refresh(string id)
    {
        refreshing = true; selection.Items.Clear(); selection.Items.Add(new Item(null));
        selection.Items.AddRange(library.Packs().Select(p => new Item(p)).ToArray());
        selection.SelectedIndex = Enumerable.Range(0, selection.Items.Count)
            .FirstOrDefault(i => ((Item)selection.Items[i]!).Pack?.Id == id);
        refreshing = false; UpdateDetails();
    }

    /// <summary>
    /// Describes the selected entry, then reapplies Enable, because which option controls are
    /// usable depends on whether a pack is selected.
    /// </summary>
    private void UpdateDetails()
    {
        SoundtrackPack? pack = (selection.SelectedItem as Item)?.Pack;
        if (pack == null)
        {
            details.Text = "The game's original soundtrack. No downloaded audio is required.";
        }
        else
        {
            int[] missing = SoundtrackLibrary.MissingStandard(pack);
            // Size uses integer division, so 157,286,400 bytes shows as 150 MB and anything under
            // 1 MiB shows as 0 MB.
            details.Text = $"{pack.Tracks.Length} tracks · {pack.Bytes / 1024 / 1024} MB · {pack.Format.ToUpperInvariant()} audio\n" +
                (missing.Length == 0 ? "All 34 standard music tracks are present." : $"{missing.Length} standard tracks are absent; those use the original music.");
        }
        Enable(enabled);
    }

    /// <summary>
    /// The list, import and save controls follow value alone. The playback options also need a pack
    /// selected. The resume and deluxe boxes and the hint are hidden for the original music
    /// whatever value is, while the volume box stays visible but disabled.
    /// </summary>
    public void Enable(bool value)
    {
        enabled = value;
        selection.Enabled = importZip.Enabled = importFolder.Enabled = save.Enabled = value;
        bool hasPack = (selection.SelectedItem as Item)?.Pack != null;
        volume.Enabled = resume.Enabled = deluxe.Enabled = value && hasPack;
        deluxeHint.Visible = resume.Visible = deluxe.Visible = hasPack;
    }

    /// <summary>
    /// Shell execution lets Windows open a folder or web address with its default handler; failures
    /// are reported on the page instead of thrown.
    /// </summary>
    private void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception exception) { feedback.Text = exception.Message; status("Could not open music information", exception.Message, true); }
    }

    /// <summary>
    /// ToString supplies both the combo box text and the name written to the log on save.
    /// </summary>
    private sealed record Item(SoundtrackPack? Pack)
    {
        public override string ToString() => Pack?.Title ?? "Original SNES music";
    }
}
