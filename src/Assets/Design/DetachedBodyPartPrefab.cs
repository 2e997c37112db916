// The detached body part prefab (Assets/Design/Prefabs/DetachedBodyPart.prefab) that NetworkDismemberment spawns for a
// severed limb: a networked body, its Rigidbody with a blank placeholder box (its renderer in the colour of the body it
// left), seeded from the limb it replaces, whose NetworkTransform sends the server's pose to the clients.
using Physical;
using PurrNet;
using UnityEngine;

namespace Design
{
    internal static class DetachedBodyPartPrefab
    {
        private static DetachedBodyPart prefab;

        internal static DetachedBodyPart Get() => prefab ??= Engine.Asset(Build);

        private static DetachedBodyPart Build()
        {
            var part = BuildList.Prop("DetachedBodyPart", null, Vector3.zero, new Vector3(0.15f, 0.6f, 0.15f), typeof(Rigidbody), typeof(DetachedBodyPart), typeof(NetworkTransform));
            return part.GetComponent<DetachedBodyPart>()
                .Set("bodies", new[] { part.GetComponent<Rigidbody>() })
                .Set("colliders", new Collider[] { part.GetComponent<BoxCollider>() })
                .Set("renderers", new Renderer[] { part.GetComponent<MeshRenderer>() });
        }
    }
}
