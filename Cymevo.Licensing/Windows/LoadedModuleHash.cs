/*
 * Computes the SHA-256 of the file on disk behind a module already loaded into the current
 * process, such as the one named by GameAssembly. TryCompute looks the module up by name with
 * GetModuleHandleW and gets its full path from GetModuleFileNameW, using a growing buffer. It then
 * opens that file and hashes it with BCryptSha256, falling back to the managed SHA256 on specific
 * errors. Any failure, including a module that is not loaded, gives false and a null hash.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;

namespace Cymevo.Licensing.Windows
{
    public static class LoadedModuleHash
    {
        public const string GameAssembly = "GameAssembly.dll";

        // Grow the path buffer on truncation up to this cap.
        private const uint InitialChars = 260;
        private const uint MaxChars = 32768;

        /// <summary>
        /// A null name throws. An empty name or an unsupported platform returns false.
        /// </summary>
        public static bool TryCompute(string moduleName, [NotNullWhen(true)] out byte[] sha256)
        {
            if (moduleName == null)
            {
                throw new ArgumentNullException(nameof(moduleName));
            }

            sha256 = null;
            if (moduleName.Length == 0 || !WindowsPlatform.IsSupported)
            {
                return false;
            }

            try
            {
                string path = LoadedModulePath(moduleName);
                if (path == null)
                {
                    return false;
                }

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    sha256 = Sha256Of(stream);
                }

                return true;
            }
            catch (Exception)
            {
                sha256 = null;
                return false;
            }
        }

        private static byte[] Sha256Of(Stream stream)
        {
            // Managed SHA-256 is the fallback when BCrypt is unavailable; the stream is rewound first.
            try
            {
                return BCryptSha256.Hash(stream);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Only these three exception types fall back to the managed hash; any other error
                // reaches TryCompute's catch and becomes false.
                stream.Position = 0;
                using (SHA256 hasher = SHA256.Create())
                {
                    return hasher.ComputeHash(stream);
                }
            }
        }

        private static string LoadedModulePath(string moduleName)
        {
            IntPtr name = IntPtr.Zero;
            try
            {
                name = NativeBuffer.Utf16(moduleName);
                // GetModuleHandleW only finds modules already loaded and never loads one, so a
                // name not present in the process yields null.
                IntPtr module = NativeKernel32.GetModuleHandleW(name);
                if (module == IntPtr.Zero)
                {
                    return null;
                }

                uint capacity = InitialChars;
                while (true)
                {
                    // Capacity counts UTF-16 characters, hence two bytes each.
                    IntPtr buffer = NativeBuffer.Allocate((int)capacity * 2);
                    try
                    {
                        uint chars = NativeKernel32.GetModuleFileNameW(module, buffer, capacity);
                        if (chars == 0)
                        {
                            return null;
                        }

                        // GetModuleFileNameW returns the full capacity when it truncates, so a
                        // count below capacity means the whole path fit.
                        if (chars < capacity)
                        {
                            return NativeBuffer.ReadUtf16(buffer, (int)chars);
                        }
                    }
                    finally
                    {
                        NativeBuffer.Free(buffer);
                    }

                    if (capacity >= MaxChars)
                    {
                        return null;
                    }

                    // Doubling gives 260, 520, 1040 and so on up to 16640, then 32768 because of
                    // the cap. A path still truncated at 32768 characters returns null.
                    capacity = Math.Min(capacity * 2, MaxChars);
                }
            }
            finally
            {
                NativeBuffer.Free(name);
            }
        }
    }
}
