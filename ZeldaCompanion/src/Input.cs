using System.Runtime.InteropServices;

namespace ZeldaCompanion;

// One connected controller sample, by SDL button names.
public sealed record PadState(string Name, string[] Buttons, short X, short Y);

// Polls through the SDL2 library the game itself ships: device events
// only arrive while SDL is pumped.
public sealed class ControllerInput : IDisposable {
  static bool loaded;

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern int SDL_InitSubSystem(uint flags);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern void SDL_QuitSubSystem(uint flags);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern int SDL_SetHint([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern nint SDL_GetError();

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern void SDL_PumpEvents();

  // 56 bytes on every platform: a uint type tag and a 52-byte union.
  [StructLayout(LayoutKind.Explicit, Size = 56)]
  struct Event {
    [FieldOffset(0)] public uint Type;
  }

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern int SDL_PollEvent(out Event e);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern void SDL_GameControllerUpdate();

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern int SDL_NumJoysticks();

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern int SDL_IsGameController(int index);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern int SDL_JoystickGetDeviceInstanceID(int index);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern nint SDL_GameControllerOpen(int index);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern void SDL_GameControllerClose(nint handle);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern int SDL_GameControllerGetAttached(nint handle);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern nint SDL_GameControllerName(nint handle);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern byte SDL_GameControllerGetButton(nint handle, int button);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern short SDL_GameControllerGetAxis(nint handle, int axis);

  [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
  static extern int SDL_GetKeyFromName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

  // The SDL keysym for a key's layout name. 0 when unknown.
  public static int KeyCode(string name) {
    Load();
    return SDL_GetKeyFromName(name);
  }

  public string? Error { get; private set; }

  // The game's own copy is resolved by handle, for this assembly alone.
  static void Load() {
    if (loaded) return;

    // The game's copy is loaded by full path, so any other SDL2 on the search path is never picked
    // up.
    var lib = NativeLibrary.Load(Path.Combine(Install.Game, "SDL2.dll"));

    // Other names fall back to normal resolution by returning 0. Since loaded is a plain static,
    // Load is meant for one thread.
    NativeLibrary.SetDllImportResolver(typeof(ControllerInput).Assembly,
      (name, _, _) => name == "SDL2" ? lib : 0);

    loaded = true;
  }

  const uint Subsystems = 0x00000200 | 0x00002000; // joystick + game controller

  bool initialized;
  readonly Dictionary<int, nint> devices = new();
  long refreshed;

  public ControllerInput() {
    try {
      Load();

      // Keep reading while a Steam overlay or other app has the window.
      SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");

      // SDL returns nonzero on failure. The exception is caught below, leaving initialized false
      // so every later call is a no-op.
      if (SDL_InitSubSystem(Subsystems) != 0)
        throw new IOException(Marshal.PtrToStringUTF8(SDL_GetError()));

      initialized = true;
    } catch (Exception e) {
      // The constructor never throws; callers check Error instead.
      Error = e.Message;
    }
  }

  public IReadOnlyList<PadDevice> Devices() {
    Refresh();
    return devices.Select(d => new PadDevice(d.Key, Marshal.PtrToStringUTF8(SDL_GameControllerName(d.Value)) ?? "Controller")).ToArray();
  }

  // Drops gone controllers and opens new ones; the scan runs at most a
  // few times a second. Events are drained so SDL keeps publishing
  // state and device changes alike.
  void Refresh() {
    if (!initialized) return;

    SDL_PumpEvents();
    // The event contents are never read, so Event only needs to be as large as the native union
    // for SDL to write into it.
    while (SDL_PollEvent(out _) != 0) { }
    SDL_GameControllerUpdate();

    // The matching entries are copied out with ToArray first, because removing entries while
    // iterating the dictionary would throw.
    foreach (var d in devices.Where(d => SDL_GameControllerGetAttached(d.Value) == 0).ToArray()) {
      SDL_GameControllerClose(d.Value);
      devices.Remove(d.Key);
    }

    // Device scans are throttled to one every 400 ms; removal of detached pads above still runs on
    // every call.
    if (Environment.TickCount64 - refreshed < 400) return;

    refreshed = Environment.TickCount64;

    for (int i = 0; i < SDL_NumJoysticks(); i++) {
      if (SDL_IsGameController(i) == 0) continue;

      var id = SDL_JoystickGetDeviceInstanceID(i);

      // A negative id marks a failed lookup. Pads already open are skipped so that no handle gets
      // opened twice.
      if (id < 0 || devices.ContainsKey(id)) continue;

      var handle = SDL_GameControllerOpen(i);

      // A failed open returns 0 and is not stored; that index is tried again on the next scan.
      if (handle != 0) devices[id] = handle;
    }
  }

  // The selected controller by its SDL instance id, else the first one
  // connected.
  public PadState? Read(int? id = null) {
    Refresh();

    var pad = id is { } i ? devices.GetValueOrDefault(i) : devices.Values.FirstOrDefault();

    // 0 means there is no controller, or the requested id is not open; GetValueOrDefault yields 0
    // for a missing key.
    if (pad == 0) return null;

    var pressed = new List<string>();

    // Button indices 0 to 14 are looked up in ControlBindings.PadButtons, which must have at least
    // 15 entries.
    for (int b = 0; b < 15; b++)
      if (SDL_GameControllerGetButton(pad, b) != 0) pressed.Add(ControlBindings.PadButtons[b]);

    // Triggers are analog; a light pull still counts as held once past this.
    for (int t = 0; t < 2; t++)
      if (SDL_GameControllerGetAxis(pad, 4 + t) >= 12000)
        pressed.Add(t == 0 ? "L2" : "R2");

    return new PadState(Marshal.PtrToStringUTF8(SDL_GameControllerName(pad)) ?? "Controller",
      [.. pressed],
      SDL_GameControllerGetAxis(pad, 0),   // left stick, + is right
      SDL_GameControllerGetAxis(pad, 1));  // + is down
  }

  public void Dispose() {
    foreach (var pad in devices.Values) SDL_GameControllerClose(pad);
    devices.Clear();

    // The subsystems are shut down only if they were started; clearing the flag makes a second
    // Dispose do nothing.
    if (initialized) SDL_QuitSubSystem(Subsystems);
    initialized = false;
  }
}
