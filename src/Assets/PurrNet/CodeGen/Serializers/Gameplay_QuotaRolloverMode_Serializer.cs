/*
 * Registers PurrNet packers for Gameplay.QuotaRolloverMode, routing full values to this partial
 * class's Write and Read and deltas to WriteDelta and ReadDelta.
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
    public static partial class Gameplay_QuotaRolloverMode_Serializer
    {
        /// <summary>
        /// Run by PurrNet's packer registration pass through the RegisterPackers attribute.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.QuotaRolloverMode>.RegisterWriter(new WriteFunc<global::Gameplay.QuotaRolloverMode>(Write));

            // Shared between DeltaPacker and NativeDeltaPacker, so both write deltas with the same
            // method.
            var deltaWriter = new DeltaWriteFunc<global::Gameplay.QuotaRolloverMode>(WriteDelta);

            DeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterWriter(deltaWriter);
            Packer<global::Gameplay.QuotaRolloverMode>.RegisterReader(new ReadFunc<global::Gameplay.QuotaRolloverMode>(Read));

            var deltaReader = new DeltaReadFunc<global::Gameplay.QuotaRolloverMode>(ReadDelta);

            DeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterReader(deltaReader);
            // Registration stops at the readers: no PurrCopy or PurrEquality override is set for
            // this type.
            NativeDeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterReader(deltaReader);
        }
    }
}
