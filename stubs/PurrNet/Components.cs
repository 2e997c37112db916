// Stand-in for PurrNet's UnityProxy and its transform / rigidbody / bones sync components (PurrNet networking
// library): the components keep what is set on them and move their own body; poses are not sent between processes.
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

        public void ForceSync() => syncRequested = true;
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
            set { _isKinematic = value; if (body) body.isKinematic = value; }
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
