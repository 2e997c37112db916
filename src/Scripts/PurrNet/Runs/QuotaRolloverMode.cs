/*
 * Byte-backed rollover choice: ResetToZero is 0, CarryExcess is 1.
 */
using PurrNet.Packing;

namespace Gameplay
{
    public enum QuotaRolloverMode : byte
    {
        ResetToZero,
        CarryExcess
    }
}
