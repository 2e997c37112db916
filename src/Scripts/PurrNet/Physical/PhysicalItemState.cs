/*
 * Declares byte-backed enums for item state, carry mode, dismemberment region flags, dismemberment
 * cause and result, and condition failure kinds.
 */
using System;
using PurrNet.Packing;

namespace Physical
{
    public enum PhysicalItemState : byte
    {
        Free,
        Carried,
        CoCarried,
        Dragged,
        Socketed
    }

    public enum CarryMode : byte
    {
        Light,
        Heavy,
        TwoPlayer,
        DragOnly
    }

    /// <summary>
    /// Each region is one bit, so regions combine with bitwise OR. For example, Head | LeftArm is 1
    /// + 4 = 5, and all six regions together are 63, which fits in the byte.
    /// </summary>
    [Flags]
    public enum DismembermentRegion : byte
    {
        None = 0,
        Head = 1 << 0,
        Torso = 1 << 1,
        LeftArm = 1 << 2,
        RightArm = 1 << 3,
        LeftLeg = 1 << 4,
        RightLeg = 1 << 5
    }

    public enum DismembermentCause : byte
    {
        Force,
        Tool
    }

    public enum DismembermentResult : byte
    {
        Severed,
        Disabled,
        InvalidPart,
        AlreadySevered,
        InsufficientForce,
        InvalidTool,
        NotAuthoritative
    }

    public enum ConditionFailure : byte
    {
        Break,
        Useless,
        Degrade
    }
}
