// Stand-in for PurrNet's UnityProxy and its transform / rigidbody / bones sync components (PurrNet networking
// library): the components keep what is set on them and move their own body. The side with authority over a
// NetworkTransform (its owner, or the server when it has none) sends its pose, with a rigidbody's velocity and
// isKinematic, to the others once a tick when it has moved or is forced to (NetworkManager.Remote.cs); the others take
// it as it comes.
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

    public class NetworkTransform : NetworkIdentity
    {
        internal float forceSyncUntil = -1f;
        internal bool syncRequested;
        Vector3 sentPosition;
        Quaternion sentRotation;
        bool sent;

        public void ForceSync() => syncRequested = true;

        internal bool TakePoseToSend(out Vector3 position, out Quaternion rotation, out Vector3 velocity, out bool kinematic)
        {
            transform.GetPositionAndRotation(out position, out rotation);
            velocity = TryGetComponent(out Rigidbody rb) && this is NetworkRigidbody ? rb.linearVelocity : Vector3.zero;
            kinematic = rb && rb.isKinematic;
            if (sent && !syncRequested && Time.time >= forceSyncUntil && position == sentPosition && rotation.Equals(sentRotation)) return false;
            (sent, syncRequested, sentPosition, sentRotation) = (true, false, position, rotation);
            return true;
        }

        internal void ApplyPose(Vector3 position, Quaternion rotation, Vector3 velocity, bool kinematic)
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

    public sealed class NetworkBones : NetworkIdentity { }
}
