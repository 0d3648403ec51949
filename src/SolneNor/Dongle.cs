/*
 * Holds the identifiers read from a hardware key and derives from them its licensed type and a
 * printable serial. The last two digits of UserIdRaw, BuildDongleType and bits of DongleVersion
 * feed CalculateExtendedLocalDongleTypeWith. Its result, DongleTypeWithBranding, drives the
 * pay-per-use, purple, no-CAD and demo checks. ExtendedSerialHex mixes Id and UserId with 16-bit
 * rotations and a SHA-1 hash and folds the branded type into its last part. Nothing is cached, so
 * each derived property is recomputed on every read.
 */
using System;
using System.Security.Cryptography;

namespace SolneNor
{
    public sealed class Dongle
    {
        /// <summary>
        /// Read on every call of the derived properties, so changing it changes each derived result
        /// at once.
        /// </summary>
        public int BuildDongleType;

        public uint? UserIdOriginal = default(uint?);

        internal Dongle()
        {
        }

        /// <summary>
        /// Shared placeholder with everything at zero; its branded type works out to 1000 (0 is
        /// below 1300 and below 400, so 1000 is added).
        /// </summary>
        public static readonly Dongle NoDongle = new Dongle() { Id = 0, UserId = 0 };

        public uint Id { get; internal set; }
        public uint UserId { get; internal set; }
        public int DongleVersion { get; internal set; }
        public int DongleFlags { get; internal set; }
        public uint UserIdRaw { get; internal set; }

        #region Extended Crypt Algo New

        /// <summary>
        /// Это - Dongle на котором нет платной опции CAD
        /// </summary>
        public bool IsDongleTypeWithoutCADByDefault
        {
            get
            {
                var val = this.UserIdRaw;

                // Small raw ids carry the flag in their last two digits, e.g. 1276 gives 76 and so
                // true; from 10000 up, the lowest bit of DongleFlags decides instead.
                if (val < 10000)
                {
                    return val % 100 == 76;
                }
                else
                {
                    return unchecked((uint)(DongleFlags)) % 2 == 1;
                }
            }
        }

        /// <summary>
        /// Возвращает тип ключа
        /// </summary>
        public int DongleTypeWithBranding
        {
            get
            {
                int cryptedBuffImp = (int)(UserIdRaw % 100);
                int BUILD_DONGLE_TYPE = this.BuildDongleType;
                return CalculateExtendedLocalDongleTypeWith(cryptedBuffImp, BUILD_DONGLE_TYPE, DongleVersion);
            }
        }
        private int CalculateExtendedLocalDongleTypeWith(int cryptedBuff, int BUILD_DONGLE_TYPE, int dongleVersion)
        {
            int lDongleType = BUILD_DONGLE_TYPE;
            int lTypeKind = cryptedBuff % 100;

            // Taken from the build type before the corrections below, so the later +1000 step
            // still applies when they raise the value.
            bool lowTypeSetPlus = (lDongleType < 1300) == true;
            // Корректировка типа ключа для брендированных версий
            if (lTypeKind >= 14 && lTypeKind <= 17 ||
                lTypeKind >= 54 && lTypeKind <= 57)
            {
                if (lDongleType % 100 == 0 || lDongleType % 100 == 70)
                {
                    // Keeps the hundreds and moves them above 1300, e.g. build 270 becomes 1300 +
                    // 200 = 1500.
                    lDongleType = 1300 + lDongleType / 100 * 100;
                }
                else
                    if (lDongleType % 100 == 14 || lDongleType % 100 == 54)
                    {
                        // E.g. 214 becomes 246, which lands in the 44–48 range checked next.
                        lDongleType += 32;
                    }
            }
            // Корректировка типа ключа для брендированной версии
            if (lDongleType % 100 >= 44 && lDongleType % 100 <= 48 && (dongleVersion & 0x600) != 0)
            {
                // Bits 0x200 or 0x400 of the version shift the 44–48 endings by four, e.g. 246
                // becomes 250, which IsPayPerUseDongle treats as pay per use.
                lDongleType += 4;
            }

            if (IsDongleTypeWithoutCADByDefault || lowTypeSetPlus)
            {
                if (lDongleType < 400)
                {
                    // Only values under 400 are raised, e.g. 250 becomes 1250; the last two digits
                    // stay, so the % 100 checks elsewhere give the same answer.
                    lDongleType += 1000;
                }
            }
            return lDongleType;
        }

        public bool IsBasicAdvancedDongleType
        {
            get
            {
                uint lastTwoDigits = unchecked(UserIdRaw % 100);
                // Uses the raw id alone, not BuildDongleType or flags, e.g. 1375 ends in 75 and so
                // returns true.
                if (lastTwoDigits == 90 || lastTwoDigits >= 70 && lastTwoDigits <= 79)
                {
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        ///Бесплатный ключ (Pay Per Use)
        /// </summary>
        public bool IsPayPerUseDongle
        {
            get
            {
                return DongleTypeWithBranding % 100 == 50;
            }
        }

        public bool IsPurpleDongle
        {
            get
            {
                return DongleTypeWithBranding == 800 || DongleTypeWithBranding == 810;
            }
        }


        /// <summary>
        ///Простой без платных опций ключ
        /// </summary>
        public bool IsNOCADDongle
        {
            get
            {
                return (DongleTypeWithBranding < 200) == true;
            }
        }
        public bool IsDemoDongle
        {
            get
            {
                // Either build type is enough on its own; otherwise the branded result must be
                // exactly 490 or 830, so 1490 does not match.
                if (BuildDongleType == 1300 || BuildDongleType == 1830 || DongleTypeWithBranding == 490 || DongleTypeWithBranding == 830)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        #endregion


        /// <summary>
        /// Упрощенный для печати Hex номер ключа
        /// </summary>
        public string ExtendedSerialHex
        {
            get { return CalculateExtendedSerialHex((int)UserId, Id, DongleVersion); }
        }

        /// <summary>
        /// Алгоритм шифрования номера ключа
        /// </summary>
        private string CalculateExtendedSerialHex(int clientId, uint int_key, int DVer)
        {
            // First part is the Id in plain decimal, e.g. 305419896 for 0x12345678.
            var mainPart = string.Format("{0}", int_key); // упрощенный номер

            // The 32-bit Id is split into its low half here and its high half in skKod; only the
            // low 16 bits of clientId are used.
            UInt16 lshort = (UInt16)int_key;
            UInt16 sp_sh = (UInt16)clientId;
            UInt16 skKod = (UInt16)(int_key >> 16);

            // Rotations and XORs mix the three halves into one 16-bit code; changing any amount or
            // the order changes every serial produced.
            lshort = SpinLeftShort(lshort, 3);
            UInt16 sp_code = (UInt16)(sp_sh ^ lshort);
            sp_code = SpinLeftShort(sp_code, 6);
            skKod = SpinLeftShort(skKod, 8);
            sp_code ^= skKod;
            sp_code = SpinLeftShort(sp_code, 4);
            // GetBytes follows the machine's byte order, so on little-endian hardware the low byte
            // prints first.
            byte[] byte_kod = BitConverter.GetBytes(sp_code);

            string hex_short = "";
            foreach (var _byte in byte_kod)
            {
                hex_short += _byte.ToString("X2");
            }

            var bytesKey = BitConverter.GetBytes(int_key);
            // The hash input is the 4 bytes of Id followed by the 2 code bytes, 6 bytes in all.
            var byDtxt = new byte[bytesKey.Length + byte_kod.Length];
            Buffer.BlockCopy(bytesKey, 0, byDtxt, 0, bytesKey.Length);
            Buffer.BlockCopy(byte_kod, 0, byDtxt, bytesKey.Length, byte_kod.Length);

            var hash = new SHA1Managed().ComputeHash(byDtxt);

            string ch = "";
            byte optZX = 0xc1;

            int setType = DongleTypeWithBranding;
            
            // Types 0, 100 and 300, and 1300 for the listed client ids, all share the mask of type
            // 300.
            if (setType == 0 || setType == 100 || setType == 300 ||
                    setType == 1300 && (clientId == 12780 || clientId == 17373 || clientId == 20726 || clientId == 21319))
            {
                setType = 300;
            }

            // E.g. for type 300: (193 + 300) % 256 = 237, that is 0xED.
            optZX = (byte)((optZX + setType) % 256);

            // SHA-1 gives 20 bytes and j takes 19, 15 and 11, so the last part is three masked
            // bytes, six hex digits.
            for (long j = hash.Length - 1; j >= 11; j -= 4)
            {
                ch += ((byte)(hash[j] ^ optZX)).ToString("X2");
            }
            return mainPart + "-" + hex_short + "-" + ch;
        }

        private static UInt16 SpinLeftShort(UInt16 srt, UInt16 spin)
        {
            // Only the low four bits of spin count; at 0 the right shift by 16 leaves nothing, so
            // the value comes back unchanged, and the cast drops bits pushed above 16.
            spin = (ushort)(spin & 0x0f);
            return (UInt16)((srt << (spin & 0x0f)) | (srt >> (0x10 - spin)));
        }
        private static UInt32 SpinLeftShort(UInt32 srt, UInt32 spin)
        {
            spin = (ushort)(spin & 0x0f);
            return (UInt16)((srt << (int)(spin & 0x0f)) | (srt >> ((int)(0x10 - spin))));
        }

        internal bool IsSameAs(Dongle obj)
        {
            if (obj == null) return false;
            // Only Id, UserIdRaw and DongleVersion are compared; UserId, flags and BuildDongleType
            // are ignored.
            return (obj.Id == Id &&
                   obj.UserIdRaw == UserIdRaw
                   && obj.DongleVersion == DongleVersion);
        }
    }
}
