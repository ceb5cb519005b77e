/*
 * Supplies the Guide page's text: a fixed list of topic names and, for a topic index, the heading
 * and body pairs shown under it. Sections follows the order of Topics, so indexes 0 to 3 give the
 * first four topics' sections. Any other number, including 4, a negative number or one past the
 * end, falls through to the saves, settings and logs sections, so Sections never throws. The
 * bodies carry explicit line breaks, so the page shows them as written instead of wrapping them
 * itself.
 */
namespace ZeldaCompanion;

/// <summary>
/// The Guide page's topics. Topic 0 opens from Help, F1 and Getting started, 1 from the Online
/// setup guide, and 3 from See current controls, which shows the controls table above its text.
/// </summary>
internal static class GuideContent
{
    /// <summary>
    /// Positions here are the numbers the page and Sections use, so inserting or reordering a name
    /// means renumbering the switch arms below and every caller that opens a topic by number.
    /// Otherwise a heading would sit over another topic's text.
    /// </summary>
    public static readonly string[] Topics = ["Getting started", "Online setup guide", "Treasure Shuffle & music", "Controls", "Saves, settings & logs"];

    /// <summary>
    /// Each arm is a collection of tuples built when the switch runs, and the catch-all arm must
    /// stay last because it absorbs every unmatched index. A new topic therefore needs its own
    /// numbered arm placed before it.
    /// </summary>
    public static IEnumerable<(string heading, string text)> Sections(int topic) => topic switch
    {
        0 =>
        [
            ("1. Keep the release together", "Extract the whole ZIP to a writable folder. The launcher expects Game, Tools and\nUserData beside it."),
            ("2. Build the game data", "On Play, choose Choose ROM… and pick your original USA ROM (.sfc or .smc). The\nlauncher checks it and builds Game/zelda3_assets.dat on this PC. Your ROM is not\ncopied into the release. Cancel keeps your previous game data."),
            ("3. Choose a look and play", "Smooth 1080p uses the xBRZ shader, Crisp pixels keeps sharp pixels, Original 4:3\nkeeps the original proportions. Launch solo applies the look, backs up the settings\nfile and starts the game."),
        ],
        1 =>
        [
            ("Host a room", "Open Online, choose Host a room and where your friends are: Internet · automatic\nstarts the bundled tunnel helper and a relay on this PC. Same network / LAN starts\nthe relay on port 24816 for your local network. Existing relay · advanced connects\nto a relay someone already runs, for example the relay server program."),
            ("Join a room", "Choose Join a room, paste the relay address and the 16-character room code from the\ninvitation, then Join room & play. Rooms hold up to eight players. Empty rooms\nexpire when everyone leaves."),
            ("What must match", "Everyone needs the same version, the same game data and seed, the same look, and the\nsame sharing choices: Share equipment & campaign progress, and Shared enemy combat\n(beta). The relay refuses a player whose choices differ."),
            ("Campaigns", "Each online campaign has its own folder and saves under UserData/Online, separate\nfrom your solo saves. Choose Continue to resume a campaign of the same adventure, or\nNew co-op campaign."),
        ],
        2 =>
        [
            ("Treasure Shuffle", "Randomizer shuffles rupee chests and, optionally, chest heart pieces. Balanced keeps\nsmall and large rewards apart; Surprise mixes them. Big chests, keys, maps,\ncompasses and equipment stay fixed."),
            ("Sharing a seed", "Export recipe writes a small .z3seed.json file without game data or saves. A friend\nimports it with their own original USA game data; the seed is reproduced and must\nmatch exactly. Each seed keeps its own saves."),
            ("Soundtracks", "Music imports a ZIP or a folder of numbered .pcm or .opuz MSU-1 tracks into\nUserData/Soundtracks. Use this soundtrack writes the choice to the game settings,\nand it is applied again at every launch."),
        ],
        3 =>
        [
            ("Changing controls", "Settings → Configure controls lists movement, game shortcuts and save-state hotkeys.\nClick a binding, then press a key or controller button. A binding already in use can\nbe swapped. Saving backs up the previous settings first."),
        ],
        _ =>
        [
            ("Saves", "Solo saves live in Game/saves, seed saves in each seed's folder, online campaigns\nunder UserData/Online."),
            ("Settings backups", "Every launch and every saved option keeps a timestamped copy of the game settings in\nUserData/SettingsBackups."),
            ("Logs", "Activity shows connection and game messages; they are also written to\nLogs/companion.log."),
        ],
    };
}
