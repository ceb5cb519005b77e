// Host stand-in for the game (zelda3.exe, and online.exe in an online campaign). It is not the
// game: it reads the settings file and game data in its folder, prints what it would use, writes
// a save, and in an online start exchanges frames with the launcher's Bridge over UDP on
// 127.0.0.1 by the frame rules of Protocol, then ends by itself as a player closing the window.
// Z3STANDIN_SECONDS sets how long it runs (default 3).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

static class StandIn
{
    const int Size = 4320, NameOffset = 32, NameBytes = 97;

    static string Ini(string[] lines, string section, string key)
    {
        string? current = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
            else if (current == section && line.IndexOf('=') is > 0 and var at && line.Substring(0, at).Trim() == key) return line.Substring(at + 1).Trim();
        }
        return "";
    }

    static int Main()
    {
        if (!File.Exists("zelda3_assets.dat")) { Console.WriteLine("zelda3_assets.dat not found in " + Environment.CurrentDirectory + ". Build the game data from your ROM first."); return 1; }
        var ini = File.Exists("zelda3.ini") ? File.ReadAllLines("zelda3.ini") : [];
        Console.WriteLine($"Look: Shader={Ini(ini, "Graphics", "Shader")} OutputMethod={Ini(ini, "Graphics", "OutputMethod")} ExtendedAspectRatio={Ini(ini, "General", "ExtendedAspectRatio")}");
        Console.WriteLine($"EnableAudio={Ini(ini, "Sound", "EnableAudio")} DimFlashes={Ini(ini, "Graphics", "DimFlashes")}");
        Console.WriteLine($"MSU: EnableMSU={Ini(ini, "Sound", "EnableMSU")} MSUPath={Ini(ini, "Sound", "MSUPath")} MSUVolume={Ini(ini, "Sound", "MSUVolume")} ResumeMSU={Ini(ini, "Sound", "ResumeMSU")}");
        using (var sha = SHA256.Create()) using (var assets = File.OpenRead("zelda3_assets.dat"))
            Console.WriteLine("Game data SHA-256: " + BitConverter.ToString(sha.ComputeHash(assets)).Replace("-", ""));
        Directory.CreateDirectory("saves");
        File.WriteAllText(Path.Combine("saves", "save1.sav"), "Saved " + DateTime.UtcNow.ToString("O"));
        Console.WriteLine("Saved to saves/save1.sav");
        var seconds = int.TryParse(Environment.GetEnvironmentVariable("Z3STANDIN_SECONDS"), out var s) ? s : 3;
        var end = DateTime.UtcNow.AddSeconds(seconds);
        if (Environment.GetEnvironmentVariable("Z3ONLINE_PORT") is { } port) Online(int.Parse(port), end);
        else Thread.Sleep(Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds));
        Console.WriteLine("Window closed.");
        return 0;
    }

    /// <summary>
    /// Sends this player's frame 20 times a second and prints the room's start frame and the first
    /// frame of every other player.
    /// </summary>
    static void Online(int port, DateTime end)
    {
        var token = uint.Parse(Environment.GetEnvironmentVariable("Z3ONLINE_TOKEN")!, System.Globalization.NumberStyles.HexNumber);
        var slot = byte.Parse(Environment.GetEnvironmentVariable("Z3ONLINE_SLOT")!);
        var name = Environment.GetEnvironmentVariable("Z3ONLINE_NAME") ?? "Player";
        Console.WriteLine($"Online as player {slot} ({name}); shared combat {Environment.GetEnvironmentVariable("Z3ONLINE_COMBAT")}, names {Environment.GetEnvironmentVariable("Z3ONLINE_LABELS")}");
        var frame = new byte[Size];
        Encoding.ASCII.GetBytes("Z3N2").CopyTo(frame, 0);
        BitConverter.GetBytes(token).CopyTo(frame, 4);
        frame[12] = 1; frame[13] = slot; frame[20] = slot; frame[21] = 1; // playing, outdoors in the light world
        var nameBytes = Encoding.UTF8.GetBytes(name);
        Array.Copy(nameBytes, 0, frame, NameOffset, Math.Min(nameBytes.Length, NameBytes - 1));
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var bridge = new IPEndPoint(IPAddress.Loopback, port);
        var seen = new HashSet<int>();
        while (DateTime.UtcNow < end)
        {
            udp.Send(frame, frame.Length, bridge);
            var next = DateTime.UtcNow.AddMilliseconds(50);
            while (DateTime.UtcNow < next)
            {
                udp.Client.ReceiveTimeout = Math.Max(1, (int)(next - DateTime.UtcNow).TotalMilliseconds);
                byte[] received;
                try { IPEndPoint? from = null; received = udp.Receive(ref from); } catch (SocketException) { break; }
                if (received.Length != Size || BitConverter.ToUInt32(received, 4) != token || !seen.Add(received[13])) continue;
                if (received[13] == 0) Console.WriteLine($"Room start frame received: {received.Skip(160).Take(64).Count(b => b != 0)} progress bytes set.");
                else
                {
                    var stop = Array.IndexOf(received, (byte)0, NameOffset, NameBytes);
                    Console.WriteLine($"Player {received[13]} ({Encoding.UTF8.GetString(received, NameOffset, stop - NameOffset)}) is in the game.");
                }
            }
        }
    }
}
