// Host stand-in for the game's asset tool: Install.Extract runs it as
// "extract_assets.exe ROM OUTPUT". It checks that the ROM is the USA release by its internal
// LoROM header and writes the game data file in the layout that TreasureShuffle reads: a text
// line naming the file, then the tag "CHST", a little-endian 16-bit count and the ROM's chest
// table of 3-byte entries. The real tool's other assets are not built.
using System.Text;

static class AssetTool
{
    const int TitleAt = 0x7FC0, RegionAt = 0x7FD9, ChestsAt = 0xE96E, Chests = 168;

    static int Main(string[] args)
    {
        if (args.Length != 2) { Console.WriteLine("Usage: extract_assets ROM OUTPUT"); return 2; }
        Console.WriteLine("Reading " + Path.GetFileName(args[0]) + "…");
        var rom = File.ReadAllBytes(args[0]);
        var start = rom.Length % 1024 == 512 ? 512 : 0;
        if (rom.Length - start < ChestsAt + Chests * 3)
        {
            Console.WriteLine("This file is too small to be the game's ROM. Choose your original USA ROM.");
            return 1;
        }
        var title = Encoding.ASCII.GetString(rom, start + TitleAt, 21);
        if (!title.StartsWith("THE LEGEND OF ZELDA") || rom[start + RegionAt] != 1)
        {
            Console.WriteLine($"This ROM is not the original USA release (title \"{title.Trim()}\", region {rom[start + RegionAt]}). Choose your original USA ROM.");
            return 1;
        }
        Console.WriteLine("USA ROM header found" + (start > 0 ? " (after a 512-byte copier header)." : "."));
        Console.WriteLine($"Extracting {Chests} chests…");
        using (var output = File.Create(args[1]))
        {
            var header = Encoding.ASCII.GetBytes("Zelda Companion game data 1\n");
            output.Write(header, 0, header.Length);
            output.Write(Encoding.ASCII.GetBytes("CHST"), 0, 4);
            output.Write(BitConverter.GetBytes((ushort)Chests), 0, 2);
            output.Write(rom, start + ChestsAt, Chests * 3);
        }
        Console.WriteLine("Game data written.");
        return 0;
    }
}
