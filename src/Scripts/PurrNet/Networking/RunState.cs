/*
 * Byte-backed run states; order fixes values, Idle 0 through Failed 3.
 */
using PurrNet.Packing;

namespace Gameplay
{
    public enum RunState : byte
    {
        Idle,
        Running,
        Succeeded,
        Failed
    }
}
