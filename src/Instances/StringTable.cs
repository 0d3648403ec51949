using System;

namespace Instances
{
    /// <summary>
    /// Placeholder for the strings that DongleGuard hides from a reader. Their values are not part
    /// of this source, so every call throws.
    /// </summary>
    internal static class StringTable
    {
        internal static string GetString(int offset)
        {
            throw new NotSupportedException("The string at offset " + offset + " is not part of this source.");
        }
    }
}
