/*
 * Imports numbered MSU-1 PCM or OPUZ audio tracks from a ZIP archive or an extracted folder into a
 * library folder, and records which imported pack the game should play. Both import routes turn
 * entries into track sources, and the shared Import method checks them, copies them into a
 * temporary ".import-" folder, checks headers and hashes, then moves the result into a folder
 * named from those hashes. Identical content therefore lands in the same folder, and a damaged
 * existing copy is swapped out. Packs rebuilds the installed list from each folder's pack.json on
 * every call. Save and PrepareForLaunch both revalidate the chosen pack and rewrite the game's INI
 * through a temporary copy.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZeldaCompanion;

/// <summary>
/// The data folder is resolved to a full path once, and every library, settings and backup path is
/// built from it.
/// </summary>
public sealed class SoundtrackLibrary(string dataFolder)
{
    /// <summary>
    /// Group is the track's directory plus its lowercased name prefix and format, so tracks from
    /// one set share it. Open is deferred, so no audio is read until Import copies it.
    /// </summary>
    private sealed record TrackSource(int Number, string Format, string Group, long Length, Func<Stream> Open);
    /// <summary>
    /// These limits are checked twice: against declared lengths before copying, and against the
    /// bytes actually read while copying.
    /// </summary>
    private const long FileLimit = 512L * 1024 * 1024;
    private const long TotalLimit = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// Matches the first 20 lowercase hex characters of the SHA-256 id made in Import, and keeps
    /// any folder name built from an id inside the library.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-f0-9]{20}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy prefix still lets the digits take only the last one to three digits before the
    /// extension. For example, "track1234.pcm" gives prefix "track1" and number 234.
    /// </summary>
    private static readonly Regex TrackPattern = new(@"^(.*?)(\d{1,3})\.(pcm|opuz)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string data = Path.GetFullPath(dataFolder);
    public string Folder => Path.Combine(data, "Soundtracks");
    private string ChoiceFile => Path.Combine(data, "soundtrack-settings.json");

    /// <summary>
    /// Until a choice has been saved, launches leave the game INI untouched.
    /// </summary>
    public bool Managed => File.Exists(ChoiceFile);

    public SoundtrackChoice Choice()
    {
        if (!Managed) return new("", 70, true, false);
        // A null result and any read or parse error both surface as one IOException that carries a
        // message for the user.
        try { return JsonSerializer.Deserialize<SoundtrackChoice>(File.ReadAllText(ChoiceFile)) ?? throw new InvalidDataException(); }
        catch (Exception ex) { throw new IOException("The saved soundtrack choice could not be read. Choose a soundtrack again and save it.", ex); }
    }

    public SoundtrackPack[] Packs()
    {
        if (!Directory.Exists(Folder)) return [];
        // A folder is listed only if its name is a valid id, its pack.json names that same id, and
        // its format is pcm or opuz. Unreadable or mismatched folders are skipped silently, and
        // staging folders never match the id pattern.
        return Directory.GetDirectories(Folder).Where(p => IdPattern.IsMatch(Path.GetFileName(p)))
            .Select(p => { try { var x = JsonSerializer.Deserialize<SoundtrackPack>(File.ReadAllText(Path.Combine(p, "pack.json"))); return x != null && x.Id == Path.GetFileName(p) && x.Format is "pcm" or "opuz" ? x : null; } catch { return null; } })
            .OfType<SoundtrackPack>().OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Rejecting any id that does not match the pattern keeps the returned path directly under
    /// Folder.
    /// </summary>
    private string PackFolder(string id) => IdPattern.IsMatch(id) ? Path.Combine(Folder, id) : throw new InvalidDataException("Choose an installed soundtrack.");

    private void OwnedStage(string path)
    {
        var full = Path.GetFullPath(path);
        // This is checked before a staging folder is moved or recursively deleted. The path must
        // sit directly in Folder and carry the 32-hex Guid name that Import gives it.
        if (Path.GetDirectoryName(full) != Path.GetFullPath(Folder) || !Regex.IsMatch(Path.GetFileName(full), "^\\.import-[a-f0-9]{32}$"))
            throw new IOException("The temporary music folder is outside this library.");
    }

    /// <summary>
    /// Returns the numbers 1 to 35 the pack lacks, never reporting 15. For example, a pack holding
    /// tracks 1 to 10 yields 11 to 14 and 16 to 35.
    /// </summary>
    public static int[] MissingStandard(SoundtrackPack pack) => Enumerable.Range(1, 35).Where(n => n != 15 && !pack.Tracks.Contains(n)).ToArray();

    private static TrackSource? Source(string name, long size, Func<Stream> open)
    {
        var match = TrackPattern.Match(Path.GetFileName(name.Replace('\\', '/')));
        // Files that are not numbered tracks give null, so callers skip them instead of failing.
        if (!match.Success) return null;
        var number = int.Parse(match.Groups[2].Value);
        // The pattern allows up to 999, but numbers above 255 are rejected.
        if (number > 255) throw new InvalidDataException("Track numbers must be between 0 and 255.");
        var format = match.Groups[3].Value.ToLowerInvariant();
        // For example, "music/alttp-3.PCM" gives group "music/alttp-.pcm". Mixing prefixes,
        // folders or formats therefore yields several groups.
        var group = Path.GetDirectoryName(name.Replace('\\', '/')) + "/" + match.Groups[1].Value.ToLowerInvariant() + "." + format;
        return new(number, format, group, size, open);
    }

    private static void ValidateHeader(string path, string format)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[8];
        if (stream.Read(header) != header.Length) throw new InvalidDataException("A soundtrack track is too short: " + Path.GetFileName(path));
        if (format == "pcm")
        {
            // The PCM payload after the 8-byte header must be non-empty and a whole number of
            // 4-byte units.
            if (!header[..4].SequenceEqual("MSU1"u8) || (stream.Length - 8) % 4 != 0 || stream.Length <= 8)
                throw new InvalidDataException("Invalid MSU-1 PCM audio: " + Path.GetFileName(path));
            // The loop point is counted in those units. For 8 + 400 bytes there are 100 units, so
            // 99 passes and 100 fails.
            if (BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) >= (stream.Length - 8) / 4)
                throw new InvalidDataException("The track's loop point is outside its audio: " + Path.GetFileName(path));
        }
        else
        {
            if (!header[..4].SequenceEqual("OPUZ"u8) || stream.Length < 20)
                throw new InvalidDataException("Invalid native OPUZ audio: " + Path.GetFileName(path));
            // Each range-table entry is 10 bytes: a 4-byte offset, a 4-byte count and 2 bytes of
            // flags. Bit 0x8000 in the flags marks the last entry, and the table is read for at
            // most 512 entries.
            Span<byte> range = stackalloc byte[10];
            var offsets = new List<uint>();
            var foundLast = false;
            for (var i = 0; i < 512; i++)
            {
                // A short read ends the loop without the last-entry flag, so the file is rejected
                // below.
                if (stream.Read(range) != 10) break;
                var offset = BinaryPrimitives.ReadUInt32LittleEndian(range[..4]);
                var count = BinaryPrimitives.ReadUInt32LittleEndian(range[4..8]);
                var flags = BinaryPrimitives.ReadUInt16LittleEndian(range[8..]);
                if (offset < 18 || offset >= stream.Length || (offset & 0xF0000000) != 0 || count == 0)
                    throw new InvalidDataException("Invalid OPUZ audio range: " + Path.GetFileName(path));
                offsets.Add(offset);
                if ((flags & 0x8000) != 0) { foundLast = true; break; }
            }
            // Every offset must point at or past the end of the table. With one entry the table
            // ends at 18, so offset 18 passes. With two entries it ends at 28, so 18 fails.
            if (!foundLast || offsets.Any(offset => offset < stream.Position))
                throw new InvalidDataException("Invalid OPUZ range table: " + Path.GetFileName(path));
        }
    }

    public async Task<SoundtrackPack> ImportZip(string file, Action<string> progress, CancellationToken cancel = default, string? title = null, string source = "")
    {
        // The archive must stay open until Import finishes, because each track's Open reads from
        // its entry. The using declaration around the awaited call ensures this.
        using var archive = ZipFile.OpenRead(file);
        if (archive.Entries.Count > 4096) throw new InvalidDataException("This ZIP contains too many files. Import the extracted soundtrack folder instead.");
        var tracks = new List<TrackSource>();
        foreach (var entry in archive.Entries)
        {
            cancel.ThrowIfCancellationRequested();
            var name = entry.FullName.Replace('\\', '/');
            // Entries with a leading slash, a ".." segment or a colon are refused before any are
            // read.
            if (name.StartsWith('/') || name.Split('/').Contains("..") || name.Contains(':')) throw new InvalidDataException("This ZIP contains an unsafe path. Choose another soundtrack archive.");
            var track = Source(name, entry.Length, entry.Open);
            if (track is not null) tracks.Add(track);
        }
        return await Import(tracks, title ?? Path.GetFileNameWithoutExtension(file), source, progress, cancel);
    }

    public async Task<SoundtrackPack> ImportFolder(string folder, Action<string> progress, CancellationToken cancel = default, string? title = null, string source = "")
    {
        var root = new DirectoryInfo(folder);
        // Reparse points are refused at the root and skipped during enumeration.
        // IgnoreInaccessible is false, so an unreadable subfolder throws instead of being silently
        // left out.
        if (!root.Exists || (root.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose an extracted soundtrack folder.");
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        var tracks = new List<TrackSource>();
        var entries = 0;
        foreach (var file in root.EnumerateFiles("*", options))
        {
            cancel.ThrowIfCancellationRequested();
            if (++entries > 4096) throw new InvalidDataException("This folder contains too many files. Choose the folder containing the soundtrack tracks.");
            // The relative path becomes the name, so subfolders take part in the single-group
            // check. The length is captured now and compared after copying.
            var track = Source(Path.GetRelativePath(folder, file.FullName), file.Length, () => File.OpenRead(file.FullName));
            if (track is not null) tracks.Add(track);
        }
        return await Import(tracks, title ?? root.Name, source, progress, cancel);
    }

    private async Task<SoundtrackPack> Import(List<TrackSource> tracks, string title, string source, Action<string> progress, CancellationToken cancel)
    {
        if (tracks.Count == 0) throw new InvalidDataException("No numbered .pcm or .opuz tracks were found. Choose an A Link to the Past MSU-1 pack. Extract .7z or .rar archives first, then Import folder.");
        // Exactly one group is allowed, which means one prefix, one folder and one format.
        if (tracks.Select(t => t.Group).Distinct().Count() != 1) throw new InvalidDataException("This contains multiple track sets or formats. Extract it and choose one soundtrack's folder.");
        if (tracks.Count > 256 || tracks.GroupBy(t => t.Number).Any(g => g.Count() > 1)) throw new InvalidDataException("This soundtrack has duplicate track numbers. Choose a folder containing one pack.");
        // Each track must be over 8 bytes, the header size, and at most 512 MB, and their sum at
        // most 4 GB.
        if (tracks.Any(t => t.Length is <= 8 or > FileLimit) || tracks.Sum(t => t.Length) > TotalLimit) throw new InvalidDataException("This pack exceeds the supported size (512 MB per track, 4 GB total).");
        Directory.CreateDirectory(Folder);
        var stage = Path.Combine(Folder, ".import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var hashes = new Dictionary<string, string>(); long bytes = 0;
        try
        {
            foreach (var track in tracks.OrderBy(t => t.Number))
            {
                cancel.ThrowIfCancellationRequested();
                var name = $"track-{track.Number}.{track.Format}";
                progress($"Importing track {track.Number} ({hashes.Count + 1} of {tracks.Count})…");
                var target = Path.Combine(stage, name);
                // CreateNew makes the copy fail rather than overwrite a file in the fresh stage.
                using (var input = track.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                {
                    var buffer = new byte[1024 * 1024]; long copied = 0; int read;
                    while ((read = await input.ReadAsync(buffer, cancel)) > 0)
                    {
                        copied += read;
                        if (copied > FileLimit || bytes + copied > TotalLimit) throw new InvalidDataException("The audio exceeds the supported size.");
                        await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                    }
                    // A file whose size differs from the listed length, because it changed or was
                    // truncated, aborts the whole import.
                    if (copied != track.Length) throw new IOException("A soundtrack file changed or could not be read completely. Try importing it again.");
                    bytes += copied;
                }
                ValidateHeader(target, track.Format);
                using var file = File.OpenRead(target); hashes[name] = Convert.ToHexString(await SHA256.HashDataAsync(file, cancel)).ToLowerInvariant();
            }
            // The id depends only on the stored names and contents. Sorted "name=hash" lines are
            // joined by newlines, hashed with SHA-256, and the first 20 hex characters are kept.
            // Titles and source paths do not affect it.
            var key = string.Join('\n', hashes.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 20).ToLowerInvariant();
            // A blank title falls back to a default, and any other title is trimmed and cut to 100
            // characters.
            var pack = new SoundtrackPack(id, string.IsNullOrWhiteSpace(title) ? "Imported soundtrack" : title.Trim()[..Math.Min(title.Trim().Length, 100)], tracks[0].Format,
                tracks.Select(t => t.Number).Order().ToArray(), bytes, hashes, source);
            File.WriteAllText(Path.Combine(stage, "pack.json"), JsonSerializer.Serialize(pack, Json), new UTF8Encoding(false));
            cancel.ThrowIfCancellationRequested();
            var dest = PackFolder(id);
            OwnedStage(stage);
            if (!Directory.Exists(dest)) Directory.Move(stage, dest);
            else
            {
                // An existing folder counts as intact only if Packs lists it and every staged file
                // exists there with the same hash. When intact, it is kept with its own pack.json,
                // so the new title and source are discarded.
                var intact = Packs().Any(p => p.Id == id);
                foreach (var expected in hashes)
                {
                    var path = Path.Combine(dest, expected.Key);
                    if (!File.Exists(path)) { intact = false; break; }
                    using var file = File.OpenRead(path);
                    if (Convert.ToHexString(await SHA256.HashDataAsync(file, cancel)).ToLowerInvariant() != expected.Value) { intact = false; break; }
                }
                if (!intact)
                {
                    // The damaged copy is moved aside under a unique ".previous-" name, not
                    // deleted.
                    var previous = Path.Combine(Folder, ".previous-" + id + "-" + Guid.NewGuid().ToString("N"));
                    if (Path.GetDirectoryName(Path.GetFullPath(dest)) != Path.GetFullPath(Folder) ||
                        Path.GetDirectoryName(Path.GetFullPath(previous)) != Path.GetFullPath(Folder))
                        throw new IOException("Music repair would leave the library.");
                    cancel.ThrowIfCancellationRequested();
                    Directory.Move(dest, previous);
                    // If the stage cannot take its place, the old copy is moved back unless
                    // something already occupies dest.
                    try { Directory.Move(stage, dest); } catch { if (!Directory.Exists(dest)) Directory.Move(previous, dest); throw; }
                }
            }
            // The result is reread from disk, so it reflects whichever pack.json ended up in dest.
            return Packs().Single(p => p.Id == id);
        }
        finally { if (Directory.Exists(stage)) { OwnedStage(stage); Directory.Delete(stage, true); } }
    }

    public SoundtrackPack? ValidateChoice(SoundtrackChoice choice)
    {
        if (choice.Volume is < 0 or > 100) throw new InvalidDataException("Music volume must be between 0 and 100%.");
        // An empty pack id means no MSU pack, shown as null to Apply.
        if (choice.PackId == "") return null;
        var pack = Packs().SingleOrDefault(p => p.Id == choice.PackId) ?? throw new IOException("The selected soundtrack is missing. Import it again or choose Original SNES music.");
        var folder = PackFolder(pack.Id);
        // Every listed track must exist and pass the header check again, because files may have
        // changed since import.
        foreach (var number in pack.Tracks)
        {
            var path = Path.Combine(folder, $"track-{number}.{pack.Format}");
            if (!File.Exists(path)) throw new IOException($"Track {number} is missing. Import the pack again or choose Original SNES music.");
            ValidateHeader(path, pack.Format);
        }
        return pack;
    }

    public void Save(SoundtrackChoice choice, string gameIni)
    {
        var pack = ValidateChoice(choice);
        if (!File.Exists(gameIni)) throw new IOException("The game settings file is missing. Extract the complete launcher package again.");
        Directory.CreateDirectory(data);
        var backupFolder = Path.Combine(data, "SettingsBackups"); Directory.CreateDirectory(backupFolder);
        // The INI is backed up under a UTC timestamp name before any change.
        var backup = Path.Combine(backupFolder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-soundtrack.ini");
        File.Copy(gameIni, backup);
        var temp = ChoiceFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        bool applied = false;
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(choice, Json), new UTF8Encoding(false));
            // The order matters. The choice is written to a temp file first, then the INI is
            // changed, and the choice file is replaced only after the INI change succeeded.
            Apply(gameIni, choice, pack); applied = true;
            File.Move(temp, ChoiceFile, true);
        }
        catch { if (applied) File.Copy(backup, gameIni, true); throw; }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void PrepareForLaunch(string gameDirectory, Action<string> log)
    {
        if (!Managed) return;
        // Errors reading or validating the saved choice propagate, so a launch with a broken
        // choice stops here.
        var choice = Choice(); var pack = ValidateChoice(choice);
        Apply(Path.Combine(gameDirectory, "zelda3.ini"), choice, pack);
        if (pack is not null) log($"MSU soundtrack: {pack.Title}; {pack.Tracks.Length} {pack.Format.ToUpperInvariant()} tracks, {choice.Volume}% music volume.");
    }

    private void Apply(string ini, SoundtrackChoice choice, SoundtrackPack? pack)
    {
        // Edits go to a copy, which then replaces the INI in one move. A failure midway leaves the
        // original INI unchanged.
        var temp = ini + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(ini, temp);
            // No pack gives "false". Deluxe gives "deluxe-opuz" or "deluxe", otherwise "opuz" or
            // "true", depending on the format.
            Install.SetIni(temp, "Sound", "EnableMSU", pack is null ? "false" : choice.Deluxe ? pack.Format == "opuz" ? "deluxe-opuz" : "deluxe" : pack.Format == "opuz" ? "opuz" : "true");
            if (pack is not null)
            {
                // The path is relative to the INI's folder and ends in "/track-", matching the
                // "track-N.format" files that Import writes.
                var relative = Path.GetRelativePath(Path.GetDirectoryName(ini)!, PackFolder(pack.Id)).Replace('\\', '/') + "/track-";
                Install.SetIni(temp, "Sound", "MSUPath", relative);
                Install.SetIni(temp, "Sound", "AudioFreq", pack.Format == "pcm" ? "44100" : "48000");
                Install.SetIni(temp, "Sound", "AudioChannels", "2");
            }
            // Without a pack, MSUPath and the audio settings keep their old values, while volume
            // and resume are still written.
            Install.SetIni(temp, "Sound", "MSUVolume", choice.Volume + "%");
            Install.SetIni(temp, "Sound", "ResumeMSU", choice.Resume ? "1" : "0");
            File.Move(temp, ini, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

}
