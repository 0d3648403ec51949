using SolneNor;

namespace Instances
{
    internal static partial class DongleGuard
    {
        /// <summary>
        /// Tries each probe in order, the primary command first and the secondary one when that
        /// fails. Keys that dongleFilter refuses are passed over; the key whose Id is
        /// registryDongleId wins, else the first key read. Null when no key is read.
        /// </summary>
        private static Dongle FindDongle()
        {
            Dongle first = null;
            foreach (ProbeEntry probe in ProbeEntry.DefaultProbes)
            {
                uint dongleId;
                uint userId;
                int dongleVersion;
                int buildFlags;
                if (!TryReadDongle(false, probe, out dongleId, out userId, out dongleVersion, out buildFlags)
                    && !TryReadDongle(true, probe, out dongleId, out userId, out dongleVersion, out buildFlags))
                {
                    continue;
                }
                Dongle dongle = CreateDongle(dongleId, userId, buildFlags, dongleVersion, null);
                if (dongleFilter != null && !dongleFilter(dongle))
                {
                    continue;
                }
                if (dongle.Id == registryDongleId)
                {
                    return dongle;
                }
                if (first == null)
                {
                    first = dongle;
                }
            }
            return first;
        }
    }
}
