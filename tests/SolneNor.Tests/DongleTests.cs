/*
 * Checks the values Dongle derives from its settable fields with no dongle attached: Key fills the
 * inputs, and each case compares a derived property with an expected number, flag or string.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace SolneNor.Tests
{
    public class DongleTests
    {
        /// <summary>
        /// Version and flags default to zero, so a case sets only the inputs it varies.
        /// </summary>
        private static Dongle Key(int buildDongleType, uint userIdRaw, int dongleVersion = 0, int dongleFlags = 0)
        {
            return new Dongle { BuildDongleType = buildDongleType, UserIdRaw = userIdRaw, DongleVersion = dongleVersion, DongleFlags = dongleFlags };
        }

        [Theory]
        [InlineData(214, 1216u, 0x600, 1250)] // kind 16: 246, then 250 with bit 0x600, then 1250
        [InlineData(214, 1216u, 0, 1246)]
        [InlineData(270, 1216u, 0, 1500)]     // only the hundreds of the build type are kept
        [InlineData(214, 1220u, 0, 1214)]     // kind 20 is not branded
        [InlineData(214, 4294967216u, 0x600, 1250)] // above int.MaxValue the kind is still 16
        public void DongleTypeWithBrandingFollowsTheKind(int build, uint userIdRaw, int version, int expected)
        {
            Assert.Equal(expected, Key(build, userIdRaw, version).DongleTypeWithBranding);
        }

        [Fact]
        public void TypeRules()
        {
            // The same build type 214 gives opposite answers here, so the raw user id alone
            // decides these two cases.
            Assert.True(Key(214, 1276).IsDongleTypeWithoutCADByDefault);
            Assert.False(Key(214, 10076).IsDongleTypeWithoutCADByDefault);
            Assert.True(Key(214, 10000, dongleFlags: 1).IsDongleTypeWithoutCADByDefault);

            Assert.True(Key(214, 1290).IsBasicAdvancedDongleType);
            Assert.True(Key(214, 4294967279u).IsBasicAdvancedDongleType);
            Assert.False(Key(214, 1280).IsBasicAdvancedDongleType);

            // Only the version bit 0x600 separates these two keys, so it alone turns pay-per-use
            // on.
            Assert.True(Key(214, 1216, 0x600).IsPayPerUseDongle);
            Assert.False(Key(214, 1216).IsPayPerUseDongle);
            Assert.True(Key(800, 1200).IsPurpleDongle);
            Assert.False(Key(214, 1216).IsNOCADDongle);
            Assert.True(Key(1300, 1200).IsDemoDongle);
            Assert.True(Key(490, 1200).IsDemoDongle);
            Assert.False(Key(214, 1216).IsDemoDongle);
        }

        [Fact]
        public void ExtendedSerialHexHasItsFormAndKnownValue()
        {
            // Kind 16 with version bit 0x600 gives branded type 1250, as in the first theory case.
            var key = Key(214, 1216, 0x600);
            key.Id = 0x12345678;
            key.UserId = 1216;
            // The first part is Id in decimal, so 0x12345678 shows as 305419896; the letters must
            // be upper case.
            Assert.Matches(new Regex("^[0-9]+-[0-9A-F]{4}-[0-9A-F]{6}$"), key.ExtendedSerialHex);
            // Worked out from the algorithm with another tool: branded type 1250, so 0xC1 + 1250 wraps to 0xA3.
            Assert.Equal("305419896-FF4B-535AA6", key.ExtendedSerialHex);
        }
    }
}
