using System.Linq;

namespace Tordalor
{
    public abstract partial class PlatformCommon
    {
        /// <summary>True when both are null, or both hold the same bytes in the same order.</summary>
        public static bool ArrayEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == b;
            return a.SequenceEqual(b);
        }
    }
}
