// Stand-in for the newer .NET members that the launcher (001) calls and that .NET Framework 4.8,
// Mono and Polyfill lack, and for ApplicationConfiguration, which the .NET 6+ Windows Forms
// source generator would write. Compiled into the net48 launcher only.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Runtime.InteropServices
{
    public delegate nint DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    public static class NativeLibrary
    {
        [DllImport("libdl.so.2")] static extern nint dlopen(string path, int flags);
        [DllImport("libdl.so.2")] static extern nint dlerror();

        public static nint Load(string path)
        {
            var handle = dlopen(path, 2); // RTLD_NOW
            return handle != 0 ? handle : throw new DllNotFoundException(Marshal.PtrToStringAnsi(dlerror()) ?? path);
        }

        // Mono binds [DllImport] names through the dllmap in ZeldaCompanion.exe.config, which maps
        // "SDL2" to the same Game/SDL2.dll that Load opened; there is no resolver to register.
        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver) { }
    }
}

namespace ZeldaCompanion
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class WinFormsCompat
    {
        extension(Marshal)
        {
            public static string? PtrToStringUTF8(nint pointer)
            {
                if (pointer == 0) return null;
                var length = 0;
                while (Marshal.ReadByte(pointer, length) != 0) length++;
                var bytes = new byte[length];
                Marshal.Copy(pointer, bytes, 0, length);
                return Encoding.UTF8.GetString(bytes);
            }
        }

        // The folder dialog of .NET Framework and Mono shows its Description; there is no title to set.
        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle { get => false; set { } }
        }
    }
}
