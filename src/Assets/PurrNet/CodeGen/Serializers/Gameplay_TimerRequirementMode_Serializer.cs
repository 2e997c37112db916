/*
 * Registers PurrNet packers for Gameplay.TimerRequirementMode. Full-value packing points at Write
 * and Read, and delta packing, for both DeltaPacker and NativeDeltaPacker, points at WriteDelta
 * and ReadDelta of this partial class.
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
    public static partial class Gameplay_TimerRequirementMode_Serializer
    {
        /// <summary>
        /// The RegisterPackers attribute puts this method in PurrNet's registration pass.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.TimerRequirementMode>.RegisterWriter(new WriteFunc<global::Gameplay.TimerRequirementMode>(Write));

            var deltaWriter = new DeltaWriteFunc<global::Gameplay.TimerRequirementMode>(WriteDelta);

            DeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterWriter(deltaWriter);
            Packer<global::Gameplay.TimerRequirementMode>.RegisterReader(new ReadFunc<global::Gameplay.TimerRequirementMode>(Read));

            // Shared by both delta packers, matching the writer side.
            var deltaReader = new DeltaReadFunc<global::Gameplay.TimerRequirementMode>(ReadDelta);

            DeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterReader(deltaReader);
            // Nothing beyond packers is registered; there is no copy or equality override.
            NativeDeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterReader(deltaReader);
        }
    }
}
