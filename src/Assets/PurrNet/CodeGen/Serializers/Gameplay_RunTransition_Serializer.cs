/*
 * Registers Gameplay.RunTransition with PurrNet: Write and Read for full values, and WriteDelta
 * and ReadDelta for deltas in DeltaPacker and NativeDeltaPacker. It also adds an equality override
 * through PurrEquality.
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
    public static partial class Gameplay_RunTransition_Serializer
    {
        /// <summary>
        /// Picked up by PurrNet's registration pass via the RegisterPackers attribute.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.RunTransition>.RegisterWriter(new WriteFunc<global::Gameplay.RunTransition>(Write));

            // Passed to both delta packers so that they share one writer.
            var deltaWriter = new DeltaWriteFunc<global::Gameplay.RunTransition>(WriteDelta);

            DeltaPacker<global::Gameplay.RunTransition>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Gameplay.RunTransition>.RegisterWriter(deltaWriter);
            Packer<global::Gameplay.RunTransition>.RegisterReader(new ReadFunc<global::Gameplay.RunTransition>(Read));

            var deltaReader = new DeltaReadFunc<global::Gameplay.RunTransition>(ReadDelta);

            DeltaPacker<global::Gameplay.RunTransition>.RegisterReader(deltaReader);
            NativeDeltaPacker<global::Gameplay.RunTransition>.RegisterReader(deltaReader);
            // Equality is overridden for this type; no PurrCopy override is registered.
            PurrEquality.Override<global::Gameplay.RunTransition>();
        }
    }
}
