/*
 * Registers Gameplay.RunTransitionTrigger with PurrNet packing. Write and Read of this partial
 * class handle full values, and WriteDelta and ReadDelta handle deltas for both delta packers.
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
    public static partial class Gameplay_RunTransitionTrigger_Serializer
    {
        /// <summary>
        /// Reached through the RegisterPackers attribute, not through a direct call in the shown
        /// code.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.RunTransitionTrigger>.RegisterWriter(new WriteFunc<global::Gameplay.RunTransitionTrigger>(Write));

            var deltaWriter = new DeltaWriteFunc<global::Gameplay.RunTransitionTrigger>(WriteDelta);

            DeltaPacker<global::Gameplay.RunTransitionTrigger>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Gameplay.RunTransitionTrigger>.RegisterWriter(deltaWriter);
            Packer<global::Gameplay.RunTransitionTrigger>.RegisterReader(new ReadFunc<global::Gameplay.RunTransitionTrigger>(Read));

            // One delegate instance backs the reader in both DeltaPacker and NativeDeltaPacker.
            var deltaReader = new DeltaReadFunc<global::Gameplay.RunTransitionTrigger>(ReadDelta);

            DeltaPacker<global::Gameplay.RunTransitionTrigger>.RegisterReader(deltaReader);
            // No PurrCopy or PurrEquality override is registered for this type.
            NativeDeltaPacker<global::Gameplay.RunTransitionTrigger>.RegisterReader(deltaReader);
        }
    }
}
