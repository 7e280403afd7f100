using System.Runtime.CompilerServices;

namespace Talvizo.Core.Simulation
{
    public static class InputBitsExtensions
    {
        /// <summary>
        /// The same input with left and right swapped; every other bit is kept.
        /// </summary>
        public static InputBits Mirrored(this InputBits bits) =>
            (InputBits)(((byte)bits & 0xFC)
                | (((bits & InputBits.Left) != 0 ? 1 : 0) << 1)
                | ((bits & InputBits.Right) != 0 ? (byte)InputBits.Left : (byte)0));
    }
}
