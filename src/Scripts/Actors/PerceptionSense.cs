/*
 * Byte-backed senses in declaration order: Sight is 0, Hearing 1.
 */
using PurrNet.Packing;
using UnityEngine;

namespace Perception
{
    public enum PerceptionSense : byte
    {
        Sight,
        Hearing
    }
}
