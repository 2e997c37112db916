/*
 * Registers Actors.ObservedActor with PurrNet: Write and Read for full values, and WriteDelta and
 * ReadDelta for deltas in both DeltaPacker and NativeDeltaPacker. It also adds an equality
 * override through PurrEquality.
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
    public static partial class Actors_ObservedActor_Serializer
    {
        /// <summary>
        /// Picked up by PurrNet through the RegisterPackers attribute; the shown code never calls
        /// it by name.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Actors.ObservedActor>.RegisterWriter(new WriteFunc<global::Actors.ObservedActor>(Write));

            var deltaWriter = new DeltaWriteFunc<global::Actors.ObservedActor>(WriteDelta);

            DeltaPacker<global::Actors.ObservedActor>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Actors.ObservedActor>.RegisterWriter(deltaWriter);
            Packer<global::Actors.ObservedActor>.RegisterReader(new ReadFunc<global::Actors.ObservedActor>(Read));

            var deltaReader = new DeltaReadFunc<global::Actors.ObservedActor>(ReadDelta);

            // One ReadDelta delegate is reused for both delta packers, mirroring the writer side
            // above.
            DeltaPacker<global::Actors.ObservedActor>.RegisterReader(deltaReader);
            NativeDeltaPacker<global::Actors.ObservedActor>.RegisterReader(deltaReader);
            // Only equality is overridden here; no PurrCopy override is registered for this type.
            PurrEquality.Override<global::Actors.ObservedActor>();
        }
    }
}
