// The movement bay of the gameplay scene (../shared/SCENE.md): a loose crate light enough to push and a moving
// platform whose deck is low enough to step onto.
using Player;
using UnityEngine;

namespace Design
{
    internal static class MovementBay
    {
        internal static void Build()
        {
            BuildList.Entrance("Movement", new Vector3(8f, 0.05f, 0f), Vector3.right);
            var crate = BuildList.Prop("Crate", null, new Vector3(11f, 0.4f, 0f), new Vector3(0.8f, 0.8f, 0.8f), typeof(Rigidbody));
            crate.GetComponent<Rigidbody>().mass = 4f;
            crate.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            var platform = BuildList.Prop("MovingPlatform", null, new Vector3(11f, 0.1f, 2.5f), new Vector3(2f, 0.2f, 2f), typeof(MovingPlatform));
            platform.GetComponent<MovingPlatform>().Set("localOffset", new Vector3(0f, 0f, 3f)).Set("period", 6f);
        }
    }
}
