/*
 * Locates a hardware dongle through a native driver library and describes it as a Dongle value.
 * Initialize records an optional required id and either installs a filter that compares dongle ids
 * with it or reads a fallback id from a per-user registry value. TryReadDongle issues a fixed
 * sequence of driver function calls through CallDriver. CallDriver checks the native library's
 * size and hash before every call and picks the 32- or 64-bit entry point from the process
 * bitness. CreateDongle turns the values read into a Dongle, and GetDongle returns Dongle.NoDongle
 * instead of null.
 */
using SolneNor;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Instances
{
    internal static partial class DongleGuard
    {
        // Fields
        private static uint? requiredDongleId;
        /// <summary>
        /// Set by Initialize only when the registry value exists and parses; it stays null after
        /// any failure.
        /// </summary>
        private static int? registryDongleId;
        /// <summary>
        /// Installed by Initialize when the required-id check passes, and holds the cached
        /// MatchesRequiredDongle delegate.
        /// </summary>
        private static Func<Dongle, bool> dongleFilter;
        /// <summary>
        /// Cached so that repeated Initialize calls reuse one delegate instance instead of
        /// allocating a new one each time.
        /// </summary>
        private static Func<Dongle, bool> matchFilterCache;
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that Initialize opens; the string is fetched once, when
        /// the type is initialized.
        /// </summary>
        private static readonly string RegistryKeyPath = StringTable.GetString(1285);

        // Methods
        internal static void Initialize(uint? requiredId)
        {
            // Stored before the check below, because both the check and MatchesRequiredDongle read
            // this field by reference.
            requiredDongleId = requiredId;
            if (InstanceHolder28.Invoke(ref requiredDongleId))
            {
                if (matchFilterCache == null)
                {
                    matchFilterCache = new Func<Dongle, bool>(MatchesRequiredDongle);
                }
                dongleFilter = matchFilterCache;
            }
            // The same check as above, negated, so the registry is read only when the filter was
            // not set up.
            if (!InstanceHolder28.Invoke(ref requiredDongleId))
            {
                // Any registry or parsing exception is swallowed, which leaves registryDongleId
                // unchanged.
                try
                {
                    RegistryKey key = InstanceHolder16.Apply(Registry.CurrentUser, RegistryKeyPath);
                    try
                    {
                        if (key != null)
                        {
                            string s = RegistryValueReader.Apply(key, StringTable.GetString(947), null) as string;
                            // Starting value for the parser's ref output; registryDongleId is
                            // assigned only when the parser reports success.
                            int result = ConstantPool.GetInt32(168);
                            if (s != null)
                            {
                                if (NumberParser.Invoke(s, (NumberStyles)ConstantPool.GetInt32(172), CultureProvider.Invoke(), ref result))
                                {
                                    registryDongleId = new int?(result);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Disposes the key on every path, including when reading or parsing
                        // throws.
                        if (key != null)
                        {
                            ResourceDisposer.Apply(key);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Callers never receive null: a missing dongle is represented by the shared
        /// Dongle.NoDongle value.
        /// </summary>
        internal static Dongle GetDongle()
        {
            Dongle dongle = FindDongle();
            if (dongle == null)
            {
                return Dongle.NoDongle;
            }
            return dongle;
        }

        private static void VerifyNativeLibrary()
        {
            try
            {
                // The library path combines a location derived from an assembly with a file name
                // from the string table.
                string path = PathHelper.Invoke(AssemblyLocationReader.Apply(InstanceHolder04.Invoke()), StringTable.GetString(954));
                int expectedSize;
                // The expected byte length differs by bitness because a different library file is
                // loaded in each case.
                if (!EnvironmentFlags.Is64Bit)
                {
                    expectedSize = ConstantPool.GetInt32(176);
                }
                else
                {
                    expectedSize = ConstantPool.GetInt32(180);
                }
                long expectedLength = expectedSize;
                FileInfo info = FileInfoFactory.Invoke(path);
                // The cheap length check comes first, so a file of the wrong size fails before it
                // is hashed.
                if (InstanceHolder02.Apply(info) != expectedLength)
                {
                    throw new InvalidDataException();
                }
                Stream stream = InstanceHolder24.Invoke(path, (FileMode)ConstantPool.GetInt32(184), (FileAccess)ConstantPool.GetInt32(188));
                try
                {
                    // The file's hash bytes are turned into text and adjusted with a table string,
                    // then compared with the expected text for the current bitness.
                    string hash = InstanceHolder40.Apply(BytesToStringConverter.Invoke(HashAlgorithmRunner.Apply(HashAlgorithmFactory.Invoke(), stream)), StringTable.GetString(1011), string.Empty);
                    if (!StringEqualityChecker.Invoke(hash, EnvironmentFlags.Is64Bit ? StringTable.GetString(1144) : StringTable.GetString(1014)))
                    {
                        throw new InvalidDataException();
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        ResourceDisposer.Apply(stream);
                    }
                }
            }
            catch
            {
                // Any failure, including the thrown InvalidDataException, leads to
                // InstanceHolder07 being called with the code from ExitCodeProvider, followed by a
                // pause of pooled length in finally.
                try
                {
                    InstanceHolder07.Apply(ExitCodeProvider.Invoke());
                }
                finally
                {
                    ThreadSleeper.Invoke(ConstantPool.GetInt32(192));
                }
            }
        }

        /// <summary>
        /// Marshals one driver call. Working copies of every ref argument and of the buffer's
        /// leading bytes go to the native function, and results are written back only after it
        /// returns, so an exception leaves the caller's variables and buffer untouched. The library
        /// is verified before each call.
        /// </summary>
        private static ushort CallDriver(ushort function, ref ushort handle, ref uint lp1, ref uint lp2, ref ushort p1, ref ushort p2, ref ushort p3, ref ushort p4, byte[] buffer)
        {
            ushort count;
            ushort handleCopy;
            uint lp1Copy;
            uint lp2Copy;
            ushort p1Copy;
            ushort p2Copy;
            ushort p3Copy;
            ushort p4Copy;
            int length;
            byte[] data;
            int index;
            int end;
            ushort status;
            int backIndex;
            int backEnd;
            ushort returnValue;
            ScopeHandle scope = new ScopeHandle();
            try
            {
                count = (ushort)ConstantPool.GetInt32(196);
                handleCopy = handle;
                lp1Copy = lp1;
                lp2Copy = lp2;
                p1Copy = p1;
                p2Copy = p2;
                p3Copy = p3;
                p4Copy = p4;
                length = buffer.Length;
                // The copy length starts from a pooled value and becomes the buffer length when
                // the buffer is shorter than a second pooled bound.
                if (ConstantPool.GetInt32(200) > length)
                {
                    count = (ushort)length;
                }
                data = new byte[count];
                index = ConstantPool.GetInt32(204);
                end = count;
                // The guard keeps the do-while from running its body when the end does not exceed
                // a pooled bound.
                if (ConstantPool.GetInt32(208) < end)
                {
                    do
                    {
                        data[index] = buffer[index];
                        index += ConstantPool.GetInt32(212);
                    }
                    while (index < end);
                }
                status = (ushort)ConstantPool.GetInt32(216);
                // The library check and the native entry point are both chosen by process bitness,
                // so the matching library is used.
                if (EnvironmentFlags.Is64Bit)
                {
                    VerifyNativeLibrary();
                    status = NativeCall64(function, ref handleCopy, ref lp1Copy, ref lp2Copy, ref p1Copy, ref p2Copy, ref p3Copy, ref p4Copy, data);
                }
                else
                {
                    VerifyNativeLibrary();
                    status = NativeCall32(function, ref handleCopy, ref lp1Copy, ref lp2Copy, ref p1Copy, ref p2Copy, ref p3Copy, ref p4Copy, data);
                }
                // Copies the driver's output back into the same leading range of the caller's
                // buffer.
                backIndex = ConstantPool.GetInt32(220);
                backEnd = count;
                if (ConstantPool.GetInt32(224) < backEnd)
                {
                    do
                    {
                        buffer[backIndex] = data[backIndex];
                        backIndex += ConstantPool.GetInt32(228);
                    }
                    while (backIndex < backEnd);
                }
                // Ref results are published only here, after the native call has returned a
                // status.
                handle = handleCopy;
                lp1 = lp1Copy;
                lp2 = lp2Copy;
                p1 = p1Copy;
                p2 = p2Copy;
                p3 = p3Copy;
                p4 = p4Copy;
                returnValue = status;
            }
            finally
            {
                // The ScopeHandle is disposed whether the call succeeds or throws.
                if (scope != null)
                {
                    ResourceDisposer.Apply(scope);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Runs the driver function sequence for one probe. The first call uses one of two function
        /// codes, chosen by useSecondaryCommand, and later calls reuse the same handle and
        /// parameters. Every out value starts from a pooled default, so each one is assigned even
        /// when the method returns early.
        /// </summary>
        private static bool TryReadDongle(bool useSecondaryCommand, ProbeEntry probe, out uint dongleId, out uint userId, out int dongleVersion, out int buildFlags)
        {
            dongleId = (uint)ConstantPool.GetInt32(280);
            userId = (uint)ConstantPool.GetInt32(284);
            dongleVersion = ConstantPool.GetInt32(288);
            buildFlags = ConstantPool.GetInt32(292);
            byte[] buffer = new byte[ConstantPool.GetInt32(296)];
            ushort handle = (ushort)ConstantPool.GetInt32(300);
            ushort p1 = probe.Primary;
            ushort p2 = probe.Secondary;
            ushort p3 = (ushort)ConstantPool.GetInt32(304);
            ushort p4 = (ushort)ConstantPool.GetInt32(308);
            int timeout = probe.Timeout;
            uint lp1 = (uint)ConstantPool.GetInt32(312);
            uint lp2 = (uint)ConstantPool.GetInt32(316);
            uint hardwareId = (uint)ConstantPool.GetInt32(320);
            // lp1 carries a pooled starting value into the first call, which may overwrite it.
            lp1 = hardwareId;
            ushort status = (ushort)ConstantPool.GetInt32(324);
            status = CallDriver((ushort)(useSecondaryCommand ? ConstantPool.GetInt32(332) : ConstantPool.GetInt32(328)), ref handle, ref lp1, ref lp2, ref p1, ref p2, ref p3, ref p4, buffer);
            // A failed first or second call returns before the try block, so the call in finally
            // is not issued for them.
            if (status != 0)
            {
                return ConstantPool.GetInt32(336) != 0;
            }
            hardwareId = lp1;
            status = CallDriver((ushort)ConstantPool.GetInt32(340), ref handle, ref lp1, ref lp2, ref p1, ref p2, ref p3, ref p4, buffer);
            if (status != 0)
            {
                return ConstantPool.GetInt32(344) != 0;
            }
            try
            {
                status = CallDriver((ushort)ConstantPool.GetInt32(348), ref handle, ref lp1, ref lp2, ref p1, ref p2, ref p3, ref p4, buffer);
                // The value left in lp1 must reach a pooled minimum; below it the read is
                // rejected.
                if ((status != 0) || (lp1 < (uint)ConstantPool.GetInt32(352)))
                {
                    return ConstantPool.GetInt32(356) != 0;
                }
                // lp1 selects one of two build flag bits by comparison with a pooled threshold.
                if (lp1 >= (uint)ConstantPool.GetInt32(360))
                {
                    buildFlags |= ConstantPool.GetInt32(364);
                }
                else
                {
                    buildFlags |= ConstantPool.GetInt32(368);
                }
                // The remainder of lp1 by a pooled modulus adds a further flag bit when it falls
                // in either of two inclusive pooled ranges.
                int remainder = (int)(lp1 % (uint)ConstantPool.GetInt32(372));
                if (((remainder >= ConstantPool.GetInt32(376)) && (remainder <= ConstantPool.GetInt32(380))) || ((remainder >= ConstantPool.GetInt32(384)) && (remainder <= ConstantPool.GetInt32(388))))
                {
                    buildFlags |= ConstantPool.GetInt32(392);
                }
                status = CallDriver((ushort)ConstantPool.GetInt32(396), ref handle, ref lp1, ref lp2, ref p1, ref p2, ref p3, ref p4, buffer);
                bool extended;
                int extendedStatus;
                // When this call fails, dongleVersion keeps its default and the method still
                // reaches its final return.
                if (status == 0)
                {
                    dongleVersion = (int)lp2;
                    extended = (byte)ConstantPool.GetInt32(400) != 0;
                    // Only versions at or above a pooled level get the extra query, which reuses
                    // p1 and p2 with pooled values and may change the extended flag.
                    if (lp2 >= (uint)ConstantPool.GetInt32(404))
                    {
                        p1 = (ushort)ConstantPool.GetInt32(408);
                        p2 = (ushort)ConstantPool.GetInt32(412);
                        extendedStatus = CallDriver((ushort)ConstantPool.GetInt32(416), ref handle, ref lp1, ref lp2, ref p1, ref p2, ref p3, ref p4, buffer);
                        if (extendedStatus == 0)
                        {
                            extended = (byte)ConstantPool.GetInt32(420) != 0;
                        }
                    }
                    // The extended flag decides whether pooled bits are set in the version or
                    // masked out of it.
                    if (extended)
                    {
                        dongleVersion |= ConstantPool.GetInt32(424);
                    }
                    else
                    {
                        dongleVersion &= ConstantPool.GetInt32(428);
                    }
                }
                // dongleId comes from lp1 as returned by the first call, and userId from lp1 as
                // left by the later calls.
                dongleId = hardwareId;
                userId = lp1;
                return ConstantPool.GetInt32(432) != 0;
            }
            finally
            {
                // Issued whenever the try block was entered, including after the early return
                // above; its status is ignored.
                CallDriver((ushort)ConstantPool.GetInt32(436), ref handle, ref lp1, ref lp2, ref p1, ref p2, ref p3, ref p4, buffer);
            }
        }

        /// <summary>
        /// A zero dongleId yields Dongle.NoDongle. Otherwise UserId is reduced modulo a pooled
        /// value, while UserIdRaw and UserIdOriginal keep the unreduced id.
        /// </summary>
        private static Dongle CreateDongle(uint dongleId, uint userId, int buildDongleType, int dongleVersion, List<int> options)
        {
            uint rawUserId = userId;
            if (dongleId == 0)
            {
                return Dongle.NoDongle;
            }
            Dongle dongle = new Dongle
            {
                Id = dongleId,
                UserId = userId % (uint)ConstantPool.GetInt32(440),
                BuildDongleType = buildDongleType,
                DongleVersion = dongleVersion,
                UserIdRaw = rawUserId,
                UserIdOriginal = new uint?(rawUserId)
            };
            return dongle;
        }

        /// <summary>
        /// Serves as the filter delegate: a null dongle gives a pooled result, and otherwise the id
        /// is compared with the value read from requiredDongleId.
        /// </summary>
        private static bool MatchesRequiredDongle(Dongle dongle)
        {
            if (dongle != null)
            {
                return (dongle.Id == UserIdReader.Invoke(ref requiredDongleId));
            }
            return ConstantPool.GetInt32(444) != 0;
        }

        /// <summary>
        /// Both imports bind export ordinal 1 of their library with stdcall; only the library name
        /// differs, and CallDriver picks one by bitness.
        /// </summary>
        [DllImport("SolneNorBase64.dll", EntryPoint = "#1", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern ushort NativeCall64(ushort function, ref ushort handle, ref uint lp1, ref uint lp2, ref ushort p1, ref ushort p2, ref ushort p3, ref ushort p4, byte[] buffer);
        [DllImport("SolneNorBase.dll", EntryPoint = "#1", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern ushort NativeCall32(ushort function, ref ushort handle, ref uint lp1, ref uint lp2, ref ushort p1, ref ushort p2, ref ushort p3, ref ushort p4, byte[] buffer);

        // Nested Types
        private class ProbeEntry
        {
            public ushort Primary { get; set; }

            public ushort Secondary { get; set; }

            public int Timeout { get; set; }

            /// <summary>
            /// Builds a new list of eight probes on every access, so a caller can change it without
            /// affecting later reads.
            /// </summary>
            public static List<ProbeEntry> DefaultProbes
            {
                get
                {
                    List<ProbeEntry> probes = new List<ProbeEntry>();
                    probes.Add(new ProbeEntry { Primary = (ushort)ConstantPool.GetInt32(448), Secondary = (ushort)ConstantPool.GetInt32(452), Timeout = ConstantPool.GetInt32(456) });
                    probes.Add(new ProbeEntry { Primary = (ushort)ConstantPool.GetInt32(460), Secondary = (ushort)ConstantPool.GetInt32(464), Timeout = ConstantPool.GetInt32(468) });
                    probes.Add(new ProbeEntry { Primary = (ushort)ConstantPool.GetInt32(472), Secondary = (ushort)ConstantPool.GetInt32(476), Timeout = ConstantPool.GetInt32(480) });
                    probes.Add(new ProbeEntry { Primary = (ushort)ConstantPool.GetInt32(484), Secondary = (ushort)ConstantPool.GetInt32(488), Timeout = ConstantPool.GetInt32(492) });
                    probes.Add(new ProbeEntry { Primary = (ushort)ConstantPool.GetInt32(496), Secondary = (ushort)ConstantPool.GetInt32(500), Timeout = ConstantPool.GetInt32(504) });
                    probes.Add(new ProbeEntry { Primary = (ushort)ConstantPool.GetInt32(508), Secondary = (ushort)ConstantPool.GetInt32(512), Timeout = ConstantPool.GetInt32(516) });
                    probes.Add(new ProbeEntry { Primary = (ushort)ConstantPool.GetInt32(520), Secondary = (ushort)ConstantPool.GetInt32(524), Timeout = ConstantPool.GetInt32(528) });
                    probes.Add(new ProbeEntry { Primary = (ushort)ConstantPool.GetInt32(532), Secondary = (ushort)ConstantPool.GetInt32(536), Timeout = ConstantPool.GetInt32(540) });
                    return probes;
                }
            }
        }
    }
}
