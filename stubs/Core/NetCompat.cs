// Stand-in for the newer .NET members that the shared core (003) calls and that neither .NET
// Framework 4.8 nor Polyfill provides. Compiled for net48 only; net10.0 has them all.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;

namespace System.Runtime.CompilerServices
{
    // The compiler calls this for array ranges such as bytes[..26].
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System.Net.WebSockets
{
    public readonly struct ValueWebSocketReceiveResult(int count, WebSocketMessageType messageType, bool endOfMessage)
    {
        public int Count { get; } = count;
        public WebSocketMessageType MessageType { get; } = messageType;
        public bool EndOfMessage { get; } = endOfMessage;
    }
}

namespace ZeldaCompanion
{
    public static class NetCompat
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        extension(Environment)
        {
            public static long TickCount64 => Clock.ElapsedMilliseconds;
        }

        extension(WebSocket socket)
        {
            public async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken ct)
            {
                if (!MemoryMarshal.TryGetArray<byte>(buffer, out var segment)) throw new ArgumentException("Array memory only.");
                var result = await socket.ReceiveAsync(segment, ct);
                return new(result.Count, result.MessageType, result.EndOfMessage);
            }

            public Task SendAsync(ReadOnlyMemory<byte> buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken ct) =>
                MemoryMarshal.TryGetArray(buffer, out var segment) ? socket.SendAsync(segment, type, endOfMessage, ct) : throw new ArgumentException("Array memory only.");
        }

        // .NET Framework's client has no keep-alive timeout; its keep-alive interval still applies.
        extension(ClientWebSocketOptions options)
        {
            public TimeSpan KeepAliveTimeout { get => Timeout.InfiniteTimeSpan; set { } }
        }
    }
}
