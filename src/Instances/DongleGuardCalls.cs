/*
 * Thin static wrappers, each around one framework call: nullable checks, registry reads,
 * invariant-culture parsing, disposal, process bitness, the executing assembly and its folder,
 * file size and opening, SHA-1 hashing into hyphenated hex, string replace and compare, exit code,
 * process exit and sleep. None holds state, so no call order is required.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace Instances
{
    // The one-call helpers that DongleGuard calls, each doing just what its call needs.

    internal static class InstanceHolder28
    {
        internal static bool Invoke(ref uint? value)
        {
            return value.HasValue;
        }
    }

    internal static class UserIdReader
    {
        /// <summary>
        /// Throws InvalidOperationException when the value is empty, so test it with
        /// InstanceHolder28.Invoke first.
        /// </summary>
        internal static uint Invoke(ref uint? value)
        {
            return value.Value;
        }
    }

    internal static class InstanceHolder16
    {
        /// <summary>
        /// Opens the subkey read-only and gives null when it is missing; the caller owns the
        /// returned key and must dispose it.
        /// </summary>
        internal static RegistryKey Apply(RegistryKey key, string name)
        {
            return key.OpenSubKey(name);
        }
    }

    internal static class RegistryValueReader
    {
        /// <summary>
        /// Returns defaultValue when the name is absent.
        /// </summary>
        internal static object Apply(RegistryKey key, string name, object defaultValue)
        {
            return key.GetValue(name, defaultValue);
        }
    }

    internal static class NumberParser
    {
        /// <summary>
        /// On null, empty or out-of-range text this returns false and sets result to 0, overwriting
        /// the caller's old value.
        /// </summary>
        internal static bool Invoke(string s, NumberStyles styles, IFormatProvider provider, ref int result)
        {
            return int.TryParse(s, styles, provider, out result);
        }
    }

    internal static class CultureProvider
    {
        internal static CultureInfo Invoke()
        {
            return CultureInfo.InvariantCulture;
        }
    }

    internal static class ResourceDisposer
    {
        internal static void Apply(IDisposable resource)
        {
            resource.Dispose();
        }
    }

    internal static class EnvironmentFlags
    {
        /// <summary>
        /// False for a 32-bit process even on a 64-bit system.
        /// </summary>
        internal static bool Is64Bit
        {
            get { return Environment.Is64BitProcess; }
        }
    }

    internal static class InstanceHolder04
    {
        internal static Assembly Invoke()
        {
            // The assembly holding this code, not necessarily the one that started the process.
            return Assembly.GetExecutingAssembly();
        }
    }

    internal static class AssemblyLocationReader
    {
        /// <summary>
        /// The folder that holds the assembly's file.
        /// </summary>
        internal static string Apply(Assembly assembly)
        {
            return Path.GetDirectoryName(assembly.Location);
        }
    }

    internal static class PathHelper
    {
        internal static string Invoke(string folder, string fileName)
        {
            // A rooted fileName makes Path.Combine ignore folder.
            return Path.Combine(folder, fileName);
        }
    }

    internal static class FileInfoFactory
    {
        internal static FileInfo Invoke(string path)
        {
            return new FileInfo(path);
        }
    }

    internal static class InstanceHolder02
    {
        internal static long Apply(FileInfo info)
        {
            // Throws FileNotFoundException when the file is absent.
            return info.Length;
        }
    }

    internal static class InstanceHolder24
    {
        internal static Stream Invoke(string path, FileMode mode, FileAccess access)
        {
            // The caller must dispose the stream to release the file.
            return new FileStream(path, mode, access);
        }
    }

    internal static class HashAlgorithmFactory
    {
        internal static HashAlgorithm Invoke()
        {
            return SHA1.Create();
        }
    }

    internal static class HashAlgorithmRunner
    {
        internal static byte[] Apply(HashAlgorithm algorithm, Stream stream)
        {
            // Hashes from the stream's current position to its end; SHA-1 always yields 20 bytes.
            return algorithm.ComputeHash(stream);
        }
    }

    internal static class BytesToStringConverter
    {
        internal static string Invoke(byte[] bytes)
        {
            // Twenty bytes become 59 characters: upper-case hex pairs joined by hyphens, such as
            // 0A-FF.
            return BitConverter.ToString(bytes);
        }
    }

    internal static class InstanceHolder40
    {
        internal static string Apply(string s, string oldValue, string newValue)
        {
            return s.Replace(oldValue, newValue);
        }
    }

    internal static class StringEqualityChecker
    {
        internal static bool Invoke(string a, string b)
        {
            // Ordinal and case-sensitive; two nulls compare equal.
            return string.Equals(a, b);
        }
    }

    internal static class ExitCodeProvider
    {
        internal static int Invoke()
        {
            return Environment.ExitCode;
        }
    }

    internal static class InstanceHolder07
    {
        internal static void Apply(int exitCode)
        {
            // Ends the process and does not return.
            Environment.Exit(exitCode);
        }
    }

    internal static class ThreadSleeper
    {
        internal static void Invoke(int milliseconds)
        {
            // Zero gives up the rest of the current time slice.
            Thread.Sleep(milliseconds);
        }
    }
}
