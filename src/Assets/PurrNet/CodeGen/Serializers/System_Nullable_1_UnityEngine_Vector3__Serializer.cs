/*
 * Registers PurrNet packing for nullable Vector3 values through PackCollections.RegisterNullable.
 */
using PurrNet.Packing;
using PurrNet.Packing.ExtendedEquality;
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::UnityEngine.Scripting;
using global::System.Collections.Generic;

namespace System.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Preserve keeps Unity's managed code stripping from removing the class, since no shown code
    /// refers to it by name.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    [global::PurrNet.Packing.GeneratedByIL]
    public static class System_Nullable_1_UnityEngine_Vector3__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterNullable<global::UnityEngine.Vector3>();
        }
    }
}
