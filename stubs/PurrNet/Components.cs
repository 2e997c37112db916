// Stand-in for PurrNet's UnityProxy and its transform / rigidbody / bones sync components (PurrNet networking
// library): the components keep what is set on them and move their own body. The side with authority over a
// NetworkTransform (its owner, or the server when it has none) sends its pose, with a rigidbody's velocity and
// isKinematic, to the others once a tick when it has moved or is forced to (NetworkManager.Remote.cs); the others take
// it as it comes. NetworkBones does the same for the bones of a body, from the server, while it is enabled.
using System.Linq;
using UnityEngine;

namespace PurrNet
{
    public static class UnityProxy
    {
        public static T Instantiate<T>(T original) where T : Object => Object.Instantiate(original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Object.Instantiate(original, position, rotation);
        public static void Destroy(Object obj) => Object.Destroy(obj);
        public static void Destroy(Object obj, float delay) => Object.Destroy(obj, delay);
        public static void DontDestroyOnLoad(Object target) => Object.DontDestroyOnLoad(target);
    }

    public enum RigidbodyRotationCorrection { None, ReferenceFrame }

    // What sends poses once a tick from the side with authority to the others (NetworkManager.Remote.cs), each by its
    // index: a NetworkTransform its own, NetworkBones one for each bone.
    internal interface IPoses
    {
        bool hasAuthority { get; }
        int count { get; }
        bool TakePoseToSend(int index, out Vector3 position, out Quaternion rotation, out Vector3 velocity, out bool kinematic);
        void ApplyPose(int index, Vector3 position, Quaternion rotation, Vector3 velocity, bool kinematic);
    }

    public class NetworkTransform : NetworkIdentity, IPoses
    {
        internal float forceSyncUntil = -1f;
        internal bool syncRequested;
        Vector3 sentPosition;
        Quaternion sentRotation;
        bool sent;

        public void ForceSync() => syncRequested = true;

        bool IPoses.hasAuthority => owner.HasValue ? isOwner : isServer;
        int IPoses.count => 1;

        bool IPoses.TakePoseToSend(int index, out Vector3 position, out Quaternion rotation, out Vector3 velocity, out bool kinematic)
        {
            transform.GetPositionAndRotation(out position, out rotation);
            velocity = TryGetComponent(out Rigidbody rb) && this is NetworkRigidbody ? rb.linearVelocity : Vector3.zero;
            kinematic = rb && rb.isKinematic;
            if (sent && !syncRequested && Time.time >= forceSyncUntil && position == sentPosition && rotation.Equals(sentRotation)) return false;
            (sent, syncRequested, sentPosition, sentRotation) = (true, false, position, rotation);
            return true;
        }

        void IPoses.ApplyPose(int index, Vector3 position, Quaternion rotation, Vector3 velocity, bool kinematic)
        {
            (sent, sentPosition, sentRotation) = (true, position, rotation);
            transform.SetPositionAndRotation(position, rotation);
            if (this is not NetworkRigidbody || !TryGetComponent(out Rigidbody rb)) return;
            rb.isKinematic = kinematic;
            if (!kinematic) rb.linearVelocity = velocity;
        }
    }

    public sealed class NetworkRigidbody : NetworkTransform
    {
        [SerializeField] RigidbodyRotationCorrection _rotationCorrection;
        [SerializeField] bool _isKinematic;

        Rigidbody body => GetComponent<Rigidbody>();
        public RigidbodyRotationCorrection rotationCorrection { get => _rotationCorrection; set => _rotationCorrection = value; }

        public bool isKinematic
        {
            get => body ? body.isKinematic : _isKinematic;
            set { _isKinematic = value; if (body) body.isKinematic = value; ForceSync(); }
        }

        public void ForceSyncFor(float seconds)
        {
            forceSyncUntil = Mathf.Max(forceSyncUntil, Time.time + seconds);
            ForceSync();
        }

        public void TeleportTo(Vector3 position, Quaternion rotation)
        {
            transform.SetPositionAndRotation(position, rotation);
            Rigidbody rb = body;
            if (rb && !rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            ForceSync();
        }
    }

    // The bones of a body are the rigidbodies under it (not on its own object, which a NetworkTransform moves). While it
    // is enabled, the server sends the pose of each bone that has moved (all of them again each time it is enabled), and
    // the others put the bone there.
    public sealed class NetworkBones : NetworkIdentity, IPoses
    {
        Transform[] bones;
        (Vector3 position, Quaternion rotation)?[] sent;

        Transform[] Bones => bones ??= GetComponentsInChildren<Rigidbody>(true).Select(b => b.transform).Where(b => b != transform).ToArray();

        void OnEnable() => sent = null;

        bool IPoses.hasAuthority => isServer;
        int IPoses.count => Bones.Length;

        bool IPoses.TakePoseToSend(int index, out Vector3 position, out Quaternion rotation, out Vector3 velocity, out bool kinematic)
        {
            Bones[index].GetPositionAndRotation(out position, out rotation);
            (velocity, kinematic) = (Vector3.zero, false);
            sent ??= new (Vector3, Quaternion)?[Bones.Length];
            if (sent[index] is { } last && last.position == position && last.rotation.Equals(rotation)) return false;
            sent[index] = (position, rotation);
            return true;
        }

        void IPoses.ApplyPose(int index, Vector3 position, Quaternion rotation, Vector3 velocity, bool kinematic)
            => Bones[index].SetPositionAndRotation(position, rotation);
    }
}
