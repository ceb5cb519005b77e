namespace ZeldaCompanion;

/// <summary>
/// The Guide page's topics. Topic 0 opens from Help, F1 and Getting started, 1 from the Online
/// setup guide, and 3 from See current controls, which shows the controls table above its text.
/// </summary>
internal static class GuideContent
{
    public static readonly string[] Topics = ["Getting started", "Online setup guide", "Treasure Shuffle & music", "Controls", "Saves, settings & logs"];

    public static IEnumerable<(string heading, string text)> Sections(int topic) => topic switch
    {
        0 =>
        [
            ("1. Keep the release together", "Extract the whole ZIP to a writable folder. The launcher expects Game, Tools and UserData beside it."),
            ("2. Build the game data", "On Play, choose Choose ROM… and pick your original USA ROM (.sfc or .smc). The launcher checks it and builds\nGame/zelda3_assets.dat on this PC. Your ROM is not copied into the release. Cancel keeps your previous game data."),
            ("3. Choose a look and play", "Smooth 1080p uses the xBRZ shader, Crisp pixels keeps sharp pixels, Original 4:3 keeps the original proportions.\nLaunch solo applies the look, backs up the settings file and starts the game."),
        ],
        1 =>
        [
            ("Host a room", "Open Online, choose Host a room and where your friends are:\nInternet · automatic starts the bundled tunnel helper and a relay on this PC.\nSame network / LAN starts the relay on port 24816 for your local network.\nExisting relay · advanced connects to a relay someone already runs, for example the relay server program."),
            ("Join a room", "Choose Join a room, paste the relay address and the 16-character room code from the invitation, then Join room & play.\nRooms hold up to eight players. Empty rooms expire when everyone leaves."),
            ("What must match", "Everyone needs the same version, the same game data and seed, the same look, and the same sharing choices:\nShare equipment & campaign progress, and Shared enemy combat (beta). The relay refuses a player whose choices differ."),
            ("Campaigns", "Each online campaign has its own folder and saves under UserData/Online, separate from your solo saves.\nChoose Continue to resume a campaign of the same adventure, or New co-op campaign."),
        ],
        2 =>
        [
            ("Treasure Shuffle", "Randomizer shuffles rupee chests and, optionally, chest heart pieces. Balanced keeps small and large rewards apart;\nSurprise mixes them. Big chests, keys, maps, compasses and equipment stay fixed."),
            ("Sharing a seed", "Export recipe writes a small .z3seed.json file without game data or saves. A friend imports it with their own\noriginal USA game data; the seed is reproduced and must match exactly. Each seed keeps its own saves."),
            ("Soundtracks", "Music imports a ZIP or a folder of numbered .pcm or .opuz MSU-1 tracks into UserData/Soundtracks.\nUse this soundtrack writes the choice to the game settings, and it is applied again at every launch."),
        ],
        3 =>
        [
            ("Changing controls", "Settings → Configure controls lists movement, game shortcuts and save-state hotkeys. Click a binding, then press a key\nor controller button. A binding already in use can be swapped. Saving backs up the previous settings first."),
        ],
        _ =>
        [
            ("Saves", "Solo saves live in Game/saves, seed saves in each seed's folder, online campaigns under UserData/Online."),
            ("Settings backups", "Every launch and every saved option keeps a timestamped copy of the game settings in UserData/SettingsBackups."),
            ("Logs", "Activity shows connection and game messages; they are also written to Logs/companion.log."),
        ],
    };
}
