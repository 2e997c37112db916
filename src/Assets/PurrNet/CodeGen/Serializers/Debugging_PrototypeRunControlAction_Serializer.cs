/*
 * Registers PurrNet packers for Debugging.PrototypeRunControlAction, the byte enum with Start,
 * Reset and AdvancePhase. Its values can then be packed in full by Write and Read or as deltas by
 * WriteDelta and ReadDelta.
 */
using PurrNet.Packing;
using PurrNet.Packing.ExtendedEquality;
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::UnityEngine.Scripting;
using global::System.Collections.Generic;

namespace Debugging.PurrNet.CodeGen.Serializers
{
    [UnityEngine.Scripting.Preserve]
    [global::PurrNet.Packing.GeneratedByIL]
    public static partial class Debugging_PrototypeRunControlAction_Serializer
    {
        /// <summary>
        /// Runs in PurrNet's packer registration pass, reached through the RegisterPackers
        /// attribute.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Debugging.PrototypeRunControlAction>.RegisterWriter(new WriteFunc<global::Debugging.PrototypeRunControlAction>(Write));

            var deltaWriter = new DeltaWriteFunc<global::Debugging.PrototypeRunControlAction>(WriteDelta);

            DeltaPacker<global::Debugging.PrototypeRunControlAction>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<global::Debugging.PrototypeRunControlAction>.RegisterWriter(deltaWriter);
            Packer<global::Debugging.PrototypeRunControlAction>.RegisterReader(new ReadFunc<global::Debugging.PrototypeRunControlAction>(Read));

            // Both delta packers share this reader, so deltas are read by the same method in
            // either packer.
            var deltaReader = new DeltaReadFunc<global::Debugging.PrototypeRunControlAction>(ReadDelta);

            DeltaPacker<global::Debugging.PrototypeRunControlAction>.RegisterReader(deltaReader);
            // No PurrCopy or PurrEquality override is added for this type.
            NativeDeltaPacker<global::Debugging.PrototypeRunControlAction>.RegisterReader(deltaReader);
        }
    }
}
