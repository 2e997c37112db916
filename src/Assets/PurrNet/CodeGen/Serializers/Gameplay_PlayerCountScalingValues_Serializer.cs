/*
 * Registers Gameplay.PlayerCountScalingValues with PurrNet packing. This partial class's Write and
 * Read handle whole values, and WriteDelta and ReadDelta handle deltas through both DeltaPacker
 * and NativeDeltaPacker. An equality override from PurrEquality is added last.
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
    public static partial class Gameplay_PlayerCountScalingValues_Serializer
    {
        /// <summary>
        /// Marked for PurrNet's registration pass by the RegisterPackers attribute; it has no
        /// direct caller in the shown code.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.PlayerCountScalingValues>.RegisterWriter(new WriteFunc<global::Gameplay.PlayerCountScalingValues>(Write));

            // Built once and passed to both delta packers below.
            var deltaWriter = new DeltaWriteFunc<global::Gameplay.PlayerCountScalingValues>(WriteDelta);

            DeltaPacker<global::Gameplay.PlayerCountScalingValues>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Gameplay.PlayerCountScalingValues>.RegisterWriter(deltaWriter);
            Packer<global::Gameplay.PlayerCountScalingValues>.RegisterReader(new ReadFunc<global::Gameplay.PlayerCountScalingValues>(Read));

            var deltaReader = new DeltaReadFunc<global::Gameplay.PlayerCountScalingValues>(ReadDelta);

            DeltaPacker<global::Gameplay.PlayerCountScalingValues>.RegisterReader(deltaReader);
            NativeDeltaPacker<global::Gameplay.PlayerCountScalingValues>.RegisterReader(deltaReader);
            // Equality is overridden for this type, but no PurrCopy override is registered.
            PurrEquality.Override<global::Gameplay.PlayerCountScalingValues>();
        }
    }
}
