/*
 * Redirects native-library loading for the SkiaSharp and HarfBuzzSharp assemblies to files shipped
 * next to this plug-in assembly. Register has to run before either library makes its first native
 * call. After that, every DllImport from those two assemblies passes through ResolveNative, which
 * tries a fixed list of paths and returns the first one that loads.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace KoalaRh
{
    public static class NativeResolver
    {
        public static void Register()
        {
            // One resolver per assembly, and both share the same lookup.
            NativeLibrary.SetDllImportResolver(typeof(SkiaSharp.SKImage).Assembly, ResolveNative);
            NativeLibrary.SetDllImportResolver(typeof(HarfBuzzSharp.Buffer).Assembly, ResolveNative);
        }

        /// <summary>
        /// Returning IntPtr.Zero hands resolution back to the runtime's default search; this
        /// happens for other library names and when no candidate loads.
        /// </summary>
        private static IntPtr ResolveNative(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // We only intervene for our key native libraries
            if (libraryName == "libSkiaSharp" || libraryName == "libHarfBuzzSharp")
            {
                string assemblyPath = System.IO.Path.GetDirectoryName(typeof(NativeResolver).Assembly.Location);
                // Example: X64 becomes "x64", giving folders such as runtimes/win-x64/native.
                string platform = RuntimeInformation.ProcessArchitecture.ToString().ToLower();
                
                string[] possiblePaths;
                // Windows tries the architecture-specific folder first; any other OS uses .dylib
                // names and tries the generic osx folder before the architecture-specific one.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    possiblePaths = new[] {
                        System.IO.Path.Combine(assemblyPath, "runtimes", "win-" + platform, "native", libraryName + ".dll"),
                        System.IO.Path.Combine(assemblyPath, "runtimes", "win", "native", libraryName + ".dll"),
                        System.IO.Path.Combine(assemblyPath, libraryName + ".dll")
                    };
                } else {
                    // macOS handling
                    possiblePaths = new[] {
                        System.IO.Path.Combine(assemblyPath, "runtimes", "osx", "native", libraryName + ".dylib"),
                        System.IO.Path.Combine(assemblyPath, "runtimes", "osx-" + platform, "native", libraryName + ".dylib"),
                        System.IO.Path.Combine(assemblyPath, libraryName + ".dylib")
                    };
                }

                foreach (var path in possiblePaths)
                {
                    // A candidate that exists but fails to load is skipped, and the next path is
                    // tried.
                    if (System.IO.File.Exists(path) && NativeLibrary.TryLoad(path, out nint handle))
                        return handle;
                }
            }
            return IntPtr.Zero;
        }

        private static string GetPlatformString()
        {
            // Returns a fixed x64 identifier per OS, whatever the process architecture.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "win-x64";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "osx-x64";
            return "linux-x64";
        }
    }
}
