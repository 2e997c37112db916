// The NPCs bay of the gameplay scene (../shared/SCENE.md): points of interest with their types (a chair to sit on, a
// table, a route point and an exit), the wanderer, the courier and the guard, a wall to one side of the guard that
// muffles sound, and a loose crate whose knocks are seen and heard. Scene objects spawn in creation order, so the points of
// interest come before the NPCs and, on each NPC, BasicActor before what drives it.
using System;
using System.Linq;
using Actors;
using Perception;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.AI;

namespace Design
{
    internal static class NpcsBay
    {
        internal static void Build()
        {
            BuildList.Entrance("NPCs", new Vector3(0f, 0.05f, 18f), Vector3.forward);
            PointOfInterestType chair = ScriptableObject.CreateInstance<PointOfInterestType>(), table = ScriptableObject.CreateInstance<PointOfInterestType>(),
                route = ScriptableObject.CreateInstance<PointOfInterestType>(), exit = ScriptableObject.CreateInstance<PointOfInterestType>();
            Point("Chair", new Vector3(-6f, 0.25f, 25f), new Vector3(0.5f, 0.5f, 0.5f), chair).Set("pose", PointOfInterestPose.Sit);
            Point("Table", new Vector3(-4.5f, 0.4f, 26f), new Vector3(1.2f, 0.8f, 0.8f), table);
            Point("RoutePoint", new Vector3(-5f, 0.01f, 22f), new Vector3(0.8f, 0.02f, 0.8f), route);
            Point("Exit", new Vector3(-7f, 0.01f, 28f), new Vector3(1.2f, 0.02f, 0.4f), exit);

            Npc("Wanderer", new Vector3(-6f, 0f, 21.5f), typeof(Wanderer), typeof(ActorPresentation))
                .GetComponent<Wanderer>().Set("acceptedTypes", new[] { chair, table });

            var guard = Npc("Guard", new Vector3(-2.3f, 0f, 24f), typeof(ActorBlackboard), typeof(NormalServiceState), typeof(InvestigateState),
                typeof(FleeState), typeof(UnableState), typeof(PerceptionSensor), typeof(ActorBrain), typeof(NetworkHealth),
                typeof(PerceptionDebugReaction), typeof(ActorPresentation));
            guard.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            var eye = BuildList.Node("Eye", guard.transform, typeof(Transform)).transform;
            eye.localPosition = new Vector3(0f, 1.6f, 0f);
            var sensor = guard.GetComponent<PerceptionSensor>().Set("eye", eye);
            guard.GetComponent<ActorBrain>().Set("states", new ActorState[]
            {
                guard.GetComponent<NormalServiceState>(),
                guard.GetComponent<InvestigateState>().Set("priority", 10),
                guard.GetComponent<FleeState>().Set("priority", 20).Set("fleeDistance", 4f),
                guard.GetComponent<UnableState>().Set("priority", 100),
            });
            guard.GetComponent<PerceptionDebugReaction>().Set("sensor", sensor).Set("visual", eye);

            Npc("Courier", new Vector3(-5f, 0f, 28f), typeof(ActorTaskDemo), typeof(ActorPresentation))
                .GetComponent<ActorTaskDemo>().Set("routeType", route).Set("exitType", exit).Set("lookTarget", guard.transform);

            BuildList.Prop("Wall", null, new Vector3(-0.3f, 1.25f, 24f), new Vector3(0.2f, 2.5f, 6f), typeof(AcousticOccluder));
            var crate = BuildList.Prop("Crate", null, new Vector3(-1.5f, 0.3f, 21f), new Vector3(0.6f, 0.6f, 0.6f),
                typeof(Rigidbody), typeof(PerceptionStimulus), typeof(CollisionStimulusEmitter));
            crate.GetComponent<Rigidbody>().mass = 4f;
            crate.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            crate.GetComponent<PerceptionStimulus>().Set("type", ScriptableObject.CreateInstance<PerceptionEventType>());
        }

        private static PointOfInterest Point(string name, Vector3 position, Vector3 size, PointOfInterestType type)
            => BuildList.Prop(name, null, position, size, typeof(PointOfInterest)).GetComponent<PointOfInterest>().Set("type", type);

        /// <summary>A standing placeholder body, feet at <paramref name="position"/>, moved by its NavMeshAgent and BasicActor on the server,
        /// whose NetworkTransform sends its pose to the clients.</summary>
        private static GameObject Npc(string name, Vector3 position, params Type[] components)
        {
            var npc = BuildList.Prop(name, null, position, new Vector3(0.5f, 1.8f, 0.5f), new[] { typeof(NavMeshAgent), typeof(BasicActor), typeof(NetworkTransform) }.Concat(components).ToArray());
            npc.GetComponent<BoxCollider>().center = new Vector3(0f, 0.9f, 0f);
            return npc;
        }
    }
}
