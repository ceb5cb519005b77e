namespace ZeldaCompanion;

/// <summary>
/// One bindable action: its place in the controls dialog and its ini entry, the Index-th value of
/// Key's comma-separated list in [KeyMap] (keyboard) or [GamepadMap] (controller).
/// </summary>
public sealed record ControlAction(string Group, string Label, string Key, int Index);

public sealed record PadDevice(int Id, string Name);

/// <summary>
/// The keyboard and controller bindings of one game settings file.
/// </summary>
public sealed class ControlBindings
{
    /// <summary>
    /// SDL game controller buttons by index 0 to 14, then the two triggers.
    /// </summary>
    public static readonly string[] PadButtons = ["A", "B", "X", "Y", "Back", "Guide", "Start", "L3", "R3", "Lb", "Rb", "DpadUp", "DpadDown", "DpadLeft", "DpadRight", "L2", "R2"];

    static readonly string[] ControlLabels = ["Move up", "Move down", "Move left", "Move right", "Select / save menu", "Start / inventory", "A · action / dash", "B · sword", "X · map", "Y · equipped tool", "L", "R"];

    public static readonly ControlAction[] Actions =
    [
        .. ControlLabels.Select((label, i) => new ControlAction(i < 4 ? "Movement" : "Game buttons", label, "Controls", i)),
        new("Game shortcuts", "Fullscreen", "Fullscreen", 0), new("Game shortcuts", "Pause (dimmed)", "PauseDimmed", 0), new("Game shortcuts", "Turbo", "Turbo", 0),
        .. Enumerable.Range(0, 10).Select(i => new ControlAction("Save states", $"Save state {i + 1}", "Save", i)),
        .. Enumerable.Range(0, 10).Select(i => new ControlAction("Save states", $"Load state {i + 1}", "Load", i)),
    ];

    /// <summary>
    /// The built-in keyboard and controller lists, as the guide shows them and the game ships them.
    /// </summary>
    static readonly Dictionary<string, string> KeyDefaults = new()
    {
        ["Controls"] = "Up, Down, Left, Right, Right Shift, Return, x, z, s, a, c, v", ["Fullscreen"] = "Alt+Return", ["PauseDimmed"] = "p", ["Turbo"] = "Tab",
        ["Save"] = string.Join(", ", Enumerable.Range(1, 10).Select(i => $"Shift+F{i}")), ["Load"] = string.Join(", ", Enumerable.Range(1, 10).Select(i => $"F{i}")),
    };
    static readonly Dictionary<string, string> PadDefaults = new() { ["Controls"] = "DpadUp, DpadDown, DpadLeft, DpadRight, Back, Start, B, A, Y, X, Lb, Rb" };

    readonly string file;
    readonly Dictionary<(bool pad, string key), List<string>> values = [];

    public ControlBindings(string file)
    {
        this.file = file;
        foreach (var key in Actions.Select(a => a.Key).Distinct())
            foreach (var pad in new[] { false, true })
                values[(pad, key)] = Split(Install.ReadIni(file, Section(pad), key) ?? "");
    }

    static string Section(bool pad) => pad ? "GamepadMap" : "KeyMap";
    static List<string> Split(string list) => list.Split(',').Select(v => v.Trim()).ToList();

    public string Get(ControlAction action, bool pad) => values[(pad, action.Key)] is var list && action.Index < list.Count ? list[action.Index] : "";

    void Set(ControlAction action, bool pad, string value)
    {
        var list = values[(pad, action.Key)];
        while (list.Count <= action.Index) list.Add("");
        list[action.Index] = value;
    }

    /// <summary>
    /// Another action bound to the same non-empty value on the same side, else null.
    /// </summary>
    public ControlAction? Conflict(ControlAction action, bool pad, string value) =>
        value.Length == 0 ? null : Actions.FirstOrDefault(other => other != action && string.Equals(Get(other, pad), value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// With swap, the action that held value takes this action's previous value.
    /// </summary>
    public void Assign(ControlAction action, bool pad, string value, bool swap = false)
    {
        if (swap && Conflict(action, pad, value) is { } other) Set(other, pad, Get(action, pad));
        Set(action, pad, value);
    }

    public void Defaults()
    {
        foreach (var (pad, key) in values.Keys.ToArray())
            values[(pad, key)] = Split((pad ? PadDefaults : KeyDefaults).GetValueOrDefault(key, ""));
    }

    /// <summary>
    /// A timestamped copy of the settings file goes to backupFolder first; then the bindings are
    /// written, every other line kept.
    /// </summary>
    public void Save(string backupFolder)
    {
        Directory.CreateDirectory(backupFolder);
        File.Copy(file, Path.Combine(backupFolder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-controls.ini"));
        foreach (var entry in values)
            if (entry.Value.Any(v => v.Length > 0) || Install.ReadIni(file, Section(entry.Key.pad), entry.Key.key) != null)
                Install.SetIni(file, Section(entry.Key.pad), entry.Key.key, string.Join(", ", entry.Value));
    }

    /// <summary>
    /// Controller: every '+' part is a controller button. Keyboard: the key after any Ctrl+, Alt+
    /// or Shift+ is one the game knows.
    /// </summary>
    public static void ValidateBinding(string value, bool pad)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Press a key or button to assign.");
        if (pad)
        {
            if (value.Split('+').FirstOrDefault(part => !PadButtons.Contains(part)) is { } unknown) throw new ArgumentException($"{unknown} is not a controller button the game knows.");
            return;
        }
        var key = value;
        while (new[] { "Ctrl+", "Alt+", "Shift+" }.FirstOrDefault(m => key.StartsWith(m, StringComparison.OrdinalIgnoreCase) && key.Length > m.Length) is { } modifier) key = key[modifier.Length..];
        if (ControllerInput.KeyCode(key) == 0) throw new ArgumentException($"The game does not know the key {key}. Choose another key.");
    }
}
