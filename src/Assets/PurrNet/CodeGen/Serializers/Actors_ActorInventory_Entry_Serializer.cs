/*
 * Hooks Actors.ActorInventory.Entry into PurrNet packing. Full values go through this partial
 * class's Write and Read, and deltas go through WriteDelta and ReadDelta. DeltaPacker and
 * NativeDeltaPacker share one delegate of each delta kind, and copy and equality for the type are
 * switched to overrides.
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
    public static partial class Actors_ActorInventory_Entry_Serializer
    {
        /// <summary>
        /// The attribute marks this method for PurrNet's packer registration pass; nothing in the
        /// shown code calls it directly.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Actors.ActorInventory.Entry>.RegisterWriter(new WriteFunc<global::Actors.ActorInventory.Entry>(Write));

            // One delegate instance serves both delta packers below, so both write deltas through
            // the same WriteDelta.
            var deltaWriter = new DeltaWriteFunc<global::Actors.ActorInventory.Entry>(WriteDelta);

            DeltaPacker<global::Actors.ActorInventory.Entry>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Actors.ActorInventory.Entry>.RegisterWriter(deltaWriter);
            Packer<global::Actors.ActorInventory.Entry>.RegisterReader(new ReadFunc<global::Actors.ActorInventory.Entry>(Read));

            var deltaReader = new DeltaReadFunc<global::Actors.ActorInventory.Entry>(ReadDelta);

            DeltaPacker<global::Actors.ActorInventory.Entry>.RegisterReader(deltaReader);
            NativeDeltaPacker<global::Actors.ActorInventory.Entry>.RegisterReader(deltaReader);
            PurrCopy.Override<global::Actors.ActorInventory.Entry>();
            PurrEquality.Override<global::Actors.ActorInventory.Entry>();
        }
    }
}
