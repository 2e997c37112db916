/*
 * Registers PurrNet full and delta packers for Gameplay.RunTransitionOutcome, each pointing at the
 * matching Write, WriteDelta, Read or ReadDelta method of this partial class.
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
    public static partial class Gameplay_RunTransitionOutcome_Serializer
    {
        /// <summary>
        /// PurrNet calls this during its packer registration pass because of the RegisterPackers
        /// attribute.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.RunTransitionOutcome>.RegisterWriter(new WriteFunc<global::Gameplay.RunTransitionOutcome>(Write));

            // Created once so that DeltaPacker and NativeDeltaPacker hold the same writer.
            var deltaWriter = new DeltaWriteFunc<global::Gameplay.RunTransitionOutcome>(WriteDelta);

            DeltaPacker<global::Gameplay.RunTransitionOutcome>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Gameplay.RunTransitionOutcome>.RegisterWriter(deltaWriter);
            // Readers are registered after all writers, in the same full-then-delta order.
            Packer<global::Gameplay.RunTransitionOutcome>.RegisterReader(new ReadFunc<global::Gameplay.RunTransitionOutcome>(Read));

            var deltaReader = new DeltaReadFunc<global::Gameplay.RunTransitionOutcome>(ReadDelta);

            DeltaPacker<global::Gameplay.RunTransitionOutcome>.RegisterReader(deltaReader);
            // Only packers are registered; the type gets no copy or equality override here.
            NativeDeltaPacker<global::Gameplay.RunTransitionOutcome>.RegisterReader(deltaReader);
        }
    }
}
