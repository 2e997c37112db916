/*
 * Registers PurrNet packers for Actors.PointOfInterestPose, the byte enum with Stand and Sit. Full
 * values are routed to Write and Read and deltas to WriteDelta and ReadDelta in this partial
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
    public static partial class Actors_PointOfInterestPose_Serializer
    {
        /// <summary>
        /// Invoked by PurrNet's registration pass because of the RegisterPackers attribute.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Actors.PointOfInterestPose>.RegisterWriter(new WriteFunc<global::Actors.PointOfInterestPose>(Write));

            // The same delegate is handed to both DeltaPacker and NativeDeltaPacker.
            var deltaWriter = new DeltaWriteFunc<global::Actors.PointOfInterestPose>(WriteDelta);

            DeltaPacker<global::Actors.PointOfInterestPose>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Actors.PointOfInterestPose>.RegisterWriter(deltaWriter);
            Packer<global::Actors.PointOfInterestPose>.RegisterReader(new ReadFunc<global::Actors.PointOfInterestPose>(Read));

            var deltaReader = new DeltaReadFunc<global::Actors.PointOfInterestPose>(ReadDelta);

            DeltaPacker<global::Actors.PointOfInterestPose>.RegisterReader(deltaReader);
            // Ends with reader registration only; no copy or equality override is set for this
            // enum.
            NativeDeltaPacker<global::Actors.PointOfInterestPose>.RegisterReader(deltaReader);
        }
    }
}
