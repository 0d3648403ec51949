using System;

namespace Instances
{
    /// <summary>
    /// Placeholder for the numbers that DongleGuard hides from a reader. Their values are not part
    /// of this source, so every call throws.
    /// </summary>
    internal static class ConstantPool
    {
        internal static int GetInt32(int offset)
        {
            throw new NotSupportedException("The number at offset " + offset + " is not part of this source.");
        }
    }
}
