/*
 * Registers PurrNet full and delta packers for Actors.ActorTaskResult, a byte-backed enum with
 * four values, pointing them at the Write, WriteDelta, Read and ReadDelta methods of this partial
 * class.
 */
using PurrNet.Packing;
using PurrNet.Packing.ExtendedEquality;
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::UnityEngine.Scripting;
using global::System.Collections.Generic;

namespace Actors.PurrNet.CodeGen.Serializers
{
    [UnityEngine.Scripting.Preserve]
    [global::PurrNet.Packing.GeneratedByIL]
    public static partial class Actors_ActorTaskResult_Serializer
    {
        /// <summary>
        /// Runs through the RegisterPackers attribute rather than by a direct call in the shown
        /// code.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Actors.ActorTaskResult>.RegisterWriter(new WriteFunc<global::Actors.ActorTaskResult>(Write));

            // Shared by DeltaPacker and NativeDeltaPacker, so both write deltas with the same
            // method.
            var deltaWriter = new DeltaWriteFunc<global::Actors.ActorTaskResult>(WriteDelta);

            DeltaPacker<global::Actors.ActorTaskResult>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Actors.ActorTaskResult>.RegisterWriter(deltaWriter);
            Packer<global::Actors.ActorTaskResult>.RegisterReader(new ReadFunc<global::Actors.ActorTaskResult>(Read));

            var deltaReader = new DeltaReadFunc<global::Actors.ActorTaskResult>(ReadDelta);

            DeltaPacker<global::Actors.ActorTaskResult>.RegisterReader(deltaReader);
            // Only packers are registered for this type; no PurrCopy or PurrEquality override
            // follows.
            NativeDeltaPacker<global::Actors.ActorTaskResult>.RegisterReader(deltaReader);
        }
    }
}
