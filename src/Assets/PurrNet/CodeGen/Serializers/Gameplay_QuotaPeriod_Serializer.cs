/*
 * Registers Gameplay.QuotaPeriod for PurrNet: full values through Write and Read, deltas through
 * WriteDelta and ReadDelta for both DeltaPacker and NativeDeltaPacker, and an equality override at
 * the end.
 */
using PurrNet.Packing;
using PurrNet.Packing.ExtendedEquality;
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::UnityEngine.Scripting;
using global::System.Collections.Generic;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    [UnityEngine.Scripting.Preserve]
    [global::PurrNet.Packing.GeneratedByIL]
    public static partial class Gameplay_QuotaPeriod_Serializer
    {
        /// <summary>
        /// The RegisterPackers attribute is what gets this method run; the shown code does not call
        /// it.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.QuotaPeriod>.RegisterWriter(new WriteFunc<global::Gameplay.QuotaPeriod>(Write));

            var deltaWriter = new DeltaWriteFunc<global::Gameplay.QuotaPeriod>(WriteDelta);

            DeltaPacker<global::Gameplay.QuotaPeriod>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Gameplay.QuotaPeriod>.RegisterWriter(deltaWriter);
            Packer<global::Gameplay.QuotaPeriod>.RegisterReader(new ReadFunc<global::Gameplay.QuotaPeriod>(Read));

            // One ReadDelta delegate is shared by both delta packers.
            var deltaReader = new DeltaReadFunc<global::Gameplay.QuotaPeriod>(ReadDelta);

            DeltaPacker<global::Gameplay.QuotaPeriod>.RegisterReader(deltaReader);
            NativeDeltaPacker<global::Gameplay.QuotaPeriod>.RegisterReader(deltaReader);
            // Only PurrEquality is overridden; no PurrCopy override is registered for this type.
            PurrEquality.Override<global::Gameplay.QuotaPeriod>();
        }
    }
}
