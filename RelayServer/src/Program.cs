using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ZeldaCompanion;

public class Program
{
    private static async Task Main(string[] args)
    {
        // The bind option is honored only when it is the sole argument pair; any other argument
        // shape falls back to the default loopback address.
        string bindUrl = args.Length == 2 && args[0] == "--bind" ? args[1] : "http://127.0.0.1:24816";
        var relay = new Relay(bindUrl);
        try
        {
            await relay.Start();
            var done = new TaskCompletionSource();
            // Setting Cancel keeps the process alive after Ctrl+C or a stop signal (SIGTERM), so
            // control returns here and the finally block can dispose the relay.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
            using var stop = PosixSignalRegistration.Create(PosixSignal.SIGTERM, e => { e.Cancel = true; done.TrySetResult(); });
            Console.WriteLine("Press Ctrl+C to stop. /health and /room; no game assets on server.");
            await done.Task;
        }
        finally { await relay.DisposeAsync(); }
    }
}
