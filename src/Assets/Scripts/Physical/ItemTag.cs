/*
 * An empty asset whose identity serves as a tag for socket matching.
 */
using UnityEngine;

namespace Physical
{
    [CreateAssetMenu(menuName = "Project S/Items/Tag")]
    public sealed class ItemTag : ScriptableObject
    {
    }
}
