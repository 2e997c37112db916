using UnityEngine;

namespace Actors
{
    /// <summary>
    /// A kind of point of interest: "Chair", "Table", "Bed", "TV".
    /// <para>
    /// An actor never needs to know what a Chair is; it is given a list of types and may use
    /// exactly those and nothing else.
    /// </para>
    /// </summary>
    [CreateAssetMenu(menuName = "Project S/Actors/Point Of Interest Type")]
    public sealed class PointOfInterestType : ScriptableObject
    {
    }
}
