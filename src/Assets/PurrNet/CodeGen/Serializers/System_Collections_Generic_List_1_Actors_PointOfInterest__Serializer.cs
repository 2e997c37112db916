/*
 * Registers PurrNet list packing for List<Actors.PointOfInterest> through
 * PackCollections.RegisterList.
 */
using PurrNet.Packing;
using PurrNet.Packing.ExtendedEquality;
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::UnityEngine.Scripting;
using global::System.Collections.Generic;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Preserve keeps Unity's code stripping from removing this class, which no shown code
    /// references by name.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    [global::PurrNet.Packing.GeneratedByIL]
    public static class System_Collections_Generic_List_1_Actors_PointOfInterest__Serializer
    {
        /// <summary>
        /// Runs through the RegisterPackers attribute.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<global::Actors.PointOfInterest>();
        }
    }
}
