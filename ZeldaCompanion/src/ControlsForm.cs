/*
 * Two dialogs for editing keyboard and controller bindings held by a ControlBindings object.
 * ControlsForm lists the actions of one category in a grid and polls controllers every 60 ms to
 * refresh its device list and live input line. Clicking a binding cell, or pressing Enter on it,
 * opens CaptureInputForm modally with the shared ControllerInput and selected device id. The
 * returned value is checked for conflicts, then assigned in memory. Only Save writes the bindings,
 * and a dirty flag makes closing ask first. CaptureInputForm reads keys from key events or polls
 * the controller every 40 ms, and validates the result before closing with OK.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZeldaCompanion;

public sealed class ControlsForm : Form
{
    private readonly ControlBindings bindings;
    /// <summary>
    /// Owned by this form and disposed on FormClosed; capture dialogs receive the same instance and
    /// only read from it.
    /// </summary>
    private readonly ControllerInput input = new();
    private readonly ComboBox group = Theme.Combo(225), device = Theme.Combo(370);
    private readonly Label deviceStatus = Theme.Text("", 10, Theme.Muted), feedback = Theme.Text("Changes apply on your next game launch.", 11, Theme.Muted);
    private readonly DataGridView grid = new();
    private readonly ActionButton clear = Theme.Button("Clear keyboard", false, 155), save = Theme.Button("Save controls", true, 175);
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 60 };
    /// <summary>
    /// Grid row i always shows visible[i], because Render rebuilds both together; every handler
    /// indexes this array with a grid row index.
    /// </summary>
    private ControlAction[] visible = [];
    /// <summary>
    /// Holds a device id, not a list index, so RefreshDevice can find the same controller again
    /// after the list changes.
    /// </summary>
    private int? selectedDevice;
    /// <summary>
    /// saved is set before Close so FormClosing skips its prompt; refreshing stops the device
    /// combo's handler from reacting while RefreshDevice rebuilds the items.
    /// </summary>
    private bool dirty, saved, refreshing;
    /// <summary>
    /// Last seen "Id:Name" list, compared on each tick to tell whether the combo must be rebuilt.
    /// </summary>
    private string[] deviceNames = [];

    public ControlsForm(string? file = null)
    {
        bindings = new(file ?? Path.Combine(Install.Game, "zelda3.ini"));
        Text = "Controls · Zelda Companion"; ClientSize = new(900, 740); MinimumSize = new(840, 660); StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi; Font = Theme.Font(11); BackColor = Theme.Canvas; ForeColor = Theme.Ink;
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(26), ColumnCount = 1, RowCount = 3 };
        // Fixed 190 px header, a grid that takes the remaining height, and a fixed 128 px footer.
        shell.ColumnStyles.Add(new(SizeType.Percent, 100)); shell.RowStyles.Add(new(SizeType.Absolute, 190)); shell.RowStyles.Add(new(SizeType.Percent, 100)); shell.RowStyles.Add(new(SizeType.Absolute, 128));
        Controls.Add(shell);
        var top = new PageColumn { Padding = Padding.Empty };
        top.Add(Theme.Text("Set your controls", 26, null, FontStyle.Bold), 6);
        top.Add(Theme.Text("Click a binding, then press your key or controller button.\nKeyboard and controller settings are personal, including in online rooms.", 11, Theme.Muted), 16);
        // Categories are the distinct Group values in the order they first appear in Actions.
        group.Items.AddRange(ControlBindings.Actions.Select(a => a.Group).Distinct().Cast<object>().ToArray());
        group.AccessibleName = "Controls category"; device.AccessibleName = "Controller to use";
        top.Add(Theme.Row(group, device), 6); top.Add(deviceStatus, 14); shell.Controls.Add(top, 0, 0);
        grid.Dock = DockStyle.Fill; grid.BackgroundColor = Theme.Rail; grid.BorderStyle = BorderStyle.None; grid.GridColor = Theme.Line;
        grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle = new() { BackColor = Theme.Surface, ForeColor = Theme.Muted, Font = Theme.Font(10, FontStyle.Bold), Padding = new(8) };
        grid.ColumnHeadersHeight = 38; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; grid.RowHeadersVisible = false;
        grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false; grid.ReadOnly = true; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        grid.DefaultCellStyle = new() { BackColor = Theme.Rail, ForeColor = Theme.Ink, SelectionBackColor = Theme.Surface, SelectionForeColor = Theme.Gold, Font = Theme.Font(11), Padding = new(8) };
        grid.RowTemplate.Height = 46;
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Action", HeaderText = "Action", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 220, SortMode = DataGridViewColumnSortMode.NotSortable });
        // Column indexes are 0 Action, 1 Keyboard, 2 Controller; handlers treat ColumnIndex == 2
        // as controller and every other index as keyboard.
        foreach (var header in new[] { "Keyboard", "Controller" }) grid.Columns.Add(new DataGridViewButtonColumn { Name = header, HeaderText = header, Width = header == "Keyboard" ? 215 : 225, FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = new() { BackColor = Theme.Surface, ForeColor = Theme.Gold, SelectionBackColor = Theme.Surface, SelectionForeColor = Theme.Ink, Font = Theme.Font(11, FontStyle.Bold), Padding = new(4) } });
        grid.AccessibleName = "Actions and current keyboard and controller bindings"; shell.Controls.Add(grid, 0, 1);
        var bottom = new PageColumn { Padding = new(0, 14, 0, 0) }; bottom.Add(feedback, 12);
        ActionButton defaults = Theme.Button("Restore defaults", false, 165), discard = Theme.Button("Discard changes", false, 165);
        bottom.Add(Theme.Row(defaults, clear, discard, save));
        shell.Controls.Add(bottom, 0, 2);
        // Changes bindings in memory only; nothing is written until Save.
        defaults.Click += (_, _) => { bindings.Defaults(); dirty = true; Render(); Message("Default bindings restored. Save controls to apply them."); };
        // Assigns an empty string, which Display shows as "Unassigned"; a selected Action cell
        // clears the keyboard binding, since only column 2 means controller.
        clear.Click += (_, _) => { if (grid.CurrentCell is null) return; bindings.Assign(visible[grid.CurrentCell.RowIndex], grid.CurrentCell.ColumnIndex == 2, ""); dirty = true; Render(); Message("Binding cleared. Save controls to apply your changes."); };
        // dirty is cleared first so FormClosing closes without asking.
        discard.Click += (_, _) => { dirty = false; Close(); };
        // If Save throws, the form stays open and shows the exception text in the footer.
        save.Click += (_, _) => { try { bindings.Save(Path.Combine(Install.Data, "SettingsBackups")); saved = true; dirty = false; DialogResult = DialogResult.OK; Close(); } catch (Exception x) { Message(x.Message, true); } };
        // RowIndex -1 is the header row, so header clicks open no editor.
        grid.CellContentClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex is 1 or 2) Edit(visible[e.RowIndex], e.ColumnIndex == 2); };
        // SuppressKeyPress stops the grid's own Enter handling, which would move the current cell
        // to the next row.
        grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && grid.CurrentCell is { } cell) { e.Handled = e.SuppressKeyPress = true; Edit(visible[cell.RowIndex], cell.ColumnIndex == 2); } };
        grid.SelectionChanged += (_, _) => clear.Text = grid.CurrentCell?.ColumnIndex == 2 ? "Clear controller" : "Clear keyboard";
        group.SelectedIndexChanged += (_, _) => { Render(true); Message(dirty ? "Unsaved control changes. Save controls to apply them." : "Changes apply on your next game launch."); };
        // Maps the combo index onto a fresh Devices() list; an index outside that list gives null.
        device.SelectedIndexChanged += (_, _) => { if (!refreshing) selectedDevice = input.Devices() is var devices && device.SelectedIndex >= 0 && device.SelectedIndex < devices.Count ? devices[device.SelectedIndex].Id : null; };
        timer.Tick += (_, _) => RefreshDevice(); timer.Start(); FormClosed += (_, _) => { timer.Dispose(); input.Dispose(); };
        // Any answer but Yes cancels the close; this dialog is skipped once saved is set or dirty
        // was cleared.
        FormClosing += (_, e) => { if (dirty && !saved && MessageBox.Show(this, "Discard your unsaved control changes?", "Unsaved controls", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) e.Cancel = true; };
        // Setting SelectedIndex fires the group handler, which does the first Render;
        // RefreshDevice fills the device combo now instead of after the first 60 ms tick.
        group.SelectedIndex = 0; RefreshDevice();
        // MinimumSize is lowered before Height is set, so the new height is not raised back up.
        // Example: a working area 700 px tall gives MinimumSize height min(660, 660) = 660 and
        // Height 670.
        Shown += (_, _) => { var area = Screen.FromControl(this).WorkingArea; if (Height > area.Height - 30) { MinimumSize = new(MinimumSize.Width, Math.Min(MinimumSize.Height, area.Height - 40)); Height = area.Height - 30; } };
    }

    private void Message(string text, bool error = false) { feedback.Text = text; feedback.ForeColor = error ? Theme.Danger : Theme.Muted; }
    private void Render(bool reset = false)
    {
        // A reset goes to the first row's Keyboard cell. Otherwise the position is kept, and the
        // column is clamped to 1–2, so a selected Action cell becomes Keyboard.
        int row = reset ? 0 : Math.Max(0, grid.CurrentCell?.RowIndex ?? 0), column = reset ? 1 : Math.Clamp(grid.CurrentCell?.ColumnIndex ?? 1, 1, 2);
        visible = ControlBindings.Actions.Where(a => a.Group == group.SelectedItem?.ToString()).ToArray();
        grid.Rows.Clear();
        foreach (var action in visible) grid.Rows.Add(action.Label, Display(bindings.Get(action, false)), Display(bindings.Get(action, true)));
        // The row is clamped for categories shorter than the previous one; Rows.Clear has already
        // dropped the old current cell.
        if (grid.Rows.Count > 0) { grid.CurrentCell = grid.Rows[Math.Min(row, grid.Rows.Count - 1)].Cells[column]; if (reset) grid.FirstDisplayedScrollingRowIndex = 0; }
    }
    private static string Display(string value) => value.Length == 0 ? "Unassigned" : value;
    private void RefreshDevice()
    {
        var devices = input.Devices(); var names = devices.Select(d => $"{d.Id}:{d.Name}").ToArray();
        // The combo is rebuilt only when the list changes, so the user's choice is not reset on
        // every tick. If the previous id is gone the first entry is chosen. With no devices a
        // placeholder fills index 0 and selectedDevice becomes null.
        if (!names.SequenceEqual(deviceNames)) { deviceNames = names; refreshing = true; device.Items.Clear(); device.Items.AddRange(devices.Count == 0 ? ["No controller detected"] : devices.Select(d => d.Name).Cast<object>().ToArray()); var index = devices.ToList().FindIndex(d => d.Id == selectedDevice); device.SelectedIndex = index < 0 ? 0 : index; selectedDevice = devices.Count > 0 ? devices[device.SelectedIndex].Id : null; refreshing = false; }
        var state = input.Read(selectedDevice);
        // Pressed buttons win over stick position. For example, buttons ["A", "B"] give "Input: A
        // + B", and no buttons with X = -15000 give "Left stick", since either axis beyond 12000
        // counts.
        deviceStatus.Text = state is null ? "Connect a compatible USB or Bluetooth controller, or choose its buttons manually." : $"Input: {(state.Buttons.Length > 0 ? string.Join(" + ", state.Buttons) : Math.Abs((int)state.X) > 12000 || Math.Abs((int)state.Y) > 12000 ? "Left stick" : "No buttons pressed")} · Left stick also moves Link. Button labels use Xbox names.";
    }
    private void Edit(ControlAction action, bool pad)
    {
        try
        {
            // using disposes the dialog once it closes, after Value has been read.
            using var capture = new CaptureInputForm(action.Label, pad, input, selectedDevice);
            if (capture.ShowDialog(this) != DialogResult.OK) return;
            var value = capture.Value; var conflict = bindings.Conflict(action, pad, value);
            // Declining the swap leaves both bindings unchanged.
            if (conflict is not null && MessageBox.Show(this, $"{value} is already used by {conflict.Label}.\n\nSwap the bindings for {action.Label} and {conflict.Label}?", "Input already assigned", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The last argument tells Assign to swap with the conflicting action, and is true only
            // when a conflict was found and accepted.
            bindings.Assign(action, pad, value, conflict is not null); dirty = true; Render(); Message($"{action.Label}: {value}. Save controls to apply your changes.");
        }
        catch (Exception e) { Message(e.Message, true); }
    }
}

public sealed class CaptureInputForm : Form
{
    /// <summary>
    /// A negative return sets the high bit, meaning the key is held at the time of the call.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    private readonly bool pad;
    private readonly ControllerInput input;
    private readonly int? device;
    private readonly Label progress = Theme.Text("", 12, Theme.Gold);
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 40 };
    /// <summary>
    /// Buttons in the order first seen, so a combination keeps the press order.
    /// </summary>
    private readonly List<string> pressed = [];
    /// <summary>
    /// armed stays false until a poll sees no buttons held, so a button held when the dialog opens
    /// is not captured. usedModifier records whether another key came after the last modifier
    /// press.
    /// </summary>
    private bool armed, usedModifier;
    private string modifier = "";
    /// <summary>
    /// Stays empty unless Complete passes validation.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public string Value { get; private set; } = "";
    public CaptureInputForm(string action, bool pad, ControllerInput input, int? device)
    {
        this.pad = pad; this.input = input; this.device = device;
        Text = "Assign input · Zelda Companion"; ClientSize = new(660, 370); MinimumSize = new(600, 370); AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Canvas; ForeColor = Theme.Ink; Font = Theme.Font(11); KeyPreview = true;
        var shell = new PageColumn { Dock = DockStyle.Fill, Padding = new(26) }; Controls.Add(shell);
        shell.Add(Theme.Text(action, 22, null, FontStyle.Bold), 12);
        shell.Add(Theme.Text(pad ? "Press a controller button, then release it.\nFor a combination, hold the first button, press the second, then release both." : "Press the keyboard key you want to use.\nYou can hold Ctrl, Alt or Shift while pressing another key.", 11, Theme.Muted), 16);
        shell.Add(progress, 18);
        if (pad)
        {
            // Index 0 is a prompt, not a button, so Apply is enabled only for a later index.
            var choice = Theme.Combo(220); choice.Items.Add("Choose a button…"); choice.Items.AddRange(ControlBindings.PadButtons); choice.SelectedIndex = 0;
            var apply = Theme.Button("Use selected button", false, 210); apply.Enabled = false;
            choice.SelectedIndexChanged += (_, _) => apply.Enabled = choice.SelectedIndex > 0; apply.Click += (_, _) => Complete(choice.SelectedItem!.ToString()!);
            shell.Add(Theme.Row(choice, apply), 16);
            shell.Add(Theme.Text("No controller yet? You can choose its buttons above.\nLive combinations are captured from the controller selected in Controls.", 10, Theme.Muted), 16);
        }
        var cancel = Theme.Button("Cancel", false, 120); cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); }; shell.Add(cancel);
        timer.Tick += (_, _) => ReadPad();
        // Only controller capture polls; keyboard capture comes from ProcessCmdKey and OnKeyUp.
        if (pad) timer.Start(); else progress.Text = "Waiting for your keyboard input…";
        FormClosed += (_, _) => timer.Dispose();
    }
    private void ReadPad()
    {
        var state = input.Read(device); if (state is null) { armed = false; pressed.Clear(); progress.Text = "No controller detected. Connect it, or choose a button below."; return; }
        // Losing focus resets capture, so buttons pressed while another window is active are not
        // recorded.
        if (!ContainsFocus) { armed = false; pressed.Clear(); progress.Text = "Click this window to assign controller input."; return; }
        if (!armed) { progress.Text = "Release any held buttons to begin."; armed = state.Buttons.Length == 0; return; }
        foreach (var button in state.Buttons) if (!pressed.Contains(button)) pressed.Add(button);
        progress.Text = pressed.Count == 0 ? "Waiting for your controller input…" : string.Join(" + ", pressed) + " · release to assign";
        // Completes on the first poll where nothing is held. Holding A, pressing B, then releasing
        // both gives "A+B", joined with '+' and no spaces, unlike the " + " progress text.
        if (pressed.Count > 0 && state.Buttons.Length == 0) Complete(string.Join('+', pressed));
    }
    private void Complete(string value)
    {
        // On failure the dialog stays open and pressed is cleared. armed stays true, so the next
        // press starts a new combination.
        try { ControlBindings.ValidateBinding(value, pad); Value = value; DialogResult = DialogResult.OK; Close(); }
        catch (Exception e) { progress.Text = e.Message; progress.ForeColor = Theme.Danger; pressed.Clear(); }
    }
    /// <summary>
    /// Runs before child controls handle the key. Returning true consumes it, so Tab, Enter and
    /// arrow keys are captured instead of moving focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys data)
    {
        if (pad) return base.ProcessCmdKey(ref msg, data);
        // A bare Ctrl, Alt or Shift press is only recorded; OnKeyUp assigns it if no other key
        // follows.
        var key = data & Keys.KeyCode; if (key is Keys.ControlKey or Keys.Menu or Keys.ShiftKey) { modifier = ModifierName(key); usedModifier = false; return true; }
        // Any other key marks the modifier as used, so releasing the modifier afterward does not
        // assign it alone.
        usedModifier = true; var value = KeyboardName(data); if (value is not null) Complete(value); else { progress.Text = "That key cannot be assigned. Choose another key."; progress.ForeColor = Theme.Danger; }
        return true;
    }
    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Assigns a lone modifier on release. For example, pressing and releasing Shift gives
        // "Left Shift" or "Right Shift".
        if (!pad && modifier != "" && !usedModifier && e.KeyCode is Keys.ControlKey or Keys.Menu or Keys.ShiftKey) { Complete(modifier); modifier = ""; }
        base.OnKeyUp(e);
    }
    /// <summary>
    /// Right/left is chosen by whether the code's right-side virtual key reads as held when the
    /// modifier goes down; anything not Ctrl or Shift is treated as Alt.
    /// </summary>
    private static string ModifierName(Keys key) => key == Keys.ControlKey ? (GetAsyncKeyState(0xA3) < 0 ? "Right Ctrl" : "Left Ctrl") : key == Keys.ShiftKey ? (GetAsyncKeyState(0xA1) < 0 ? "Right Shift" : "Left Shift") : (GetAsyncKeyState(0xA5) < 0 ? "Right Alt" : "Left Alt");
    public static string? KeyboardName(Keys data)
    {
        var key = data & Keys.KeyCode;
        // Letters become lowercase ("s"), top-row digits their digit ("7"), and numpad digits
        // "Keypad 3". Windows keys and the comma map to null, so they cannot be assigned. Any key
        // not listed falls back to its enum name, such as "F5".
        var result = key switch
        {
            Keys.Back => "Backspace", Keys.CapsLock => "CapsLock", Keys.PageUp => "PageUp", Keys.PageDown => "PageDown",
            Keys.OemMinus => "-", Keys.Oemplus => "=", Keys.OemPeriod => ".", Keys.OemQuestion => "/", Keys.Oemtilde => "`", Keys.OemOpenBrackets => "[", Keys.Oem6 => "]", Keys.Oem5 => "\\", Keys.OemQuotes => "'", Keys.Oem1 => ";",
            Keys.Decimal => "Keypad .", Keys.Add => "Keypad +", Keys.Subtract => "Keypad -", Keys.Multiply => "Keypad *", Keys.Divide => "Keypad /", Keys.LWin or Keys.RWin or Keys.Oemcomma => null,
            >= Keys.A and <= Keys.Z => key.ToString().ToLowerInvariant(), >= Keys.D0 and <= Keys.D9 => (key - Keys.D0).ToString(), >= Keys.NumPad0 and <= Keys.NumPad9 => "Keypad " + (key - Keys.NumPad0), _ => key.ToString()
        };
        if (result is null) return null;
        // Prefixes always come in the order Ctrl, Alt, Shift. For example, Shift+Alt+Q gives
        // "Alt+Shift+q".
        return (data.HasFlag(Keys.Control) ? "Ctrl+" : "") + (data.HasFlag(Keys.Alt) ? "Alt+" : "") + (data.HasFlag(Keys.Shift) ? "Shift+" : "") + result;
    }
}
