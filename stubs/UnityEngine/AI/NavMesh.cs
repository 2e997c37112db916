// Stand-in for UnityEngine.AI (Unity navigation module): NavMeshAgent walks its transform straight toward the
// destination at its speed each frame, turning to face where it goes. As on a baked NavMesh, a point it is given
// (a destination, a warp, NavMesh.SamplePosition) is put on the ground: the first static surface below it.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = OnGround(sourcePosition) };
            return true;
        }

        // Bodies, characters and agents move and are not baked into a NavMesh; colliders around the point are skipped.
        internal static Vector3 OnGround(Vector3 point)
            => Physics.Sweep(point, Vector3.down, 0f, Vector3.zero, float.PositiveInfinity,
                c => !c.attachedRigidbody && c is not CharacterController && !c.GetComponent<NavMeshAgent>(), out RaycastHit ground)
                ? ground.point : point;
    }

    public class NavMeshAgent : Behaviour
    {
        bool hasPath;
        Vector3 destination;

        [field: SerializeField] public float speed { get; set; } = 3.5f;
        [field: SerializeField] public float angularSpeed { get; set; } = 120f;
        [field: SerializeField] public float acceleration { get; set; } = 8f;
        [field: SerializeField] public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 velocity { get; private set; }
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = NavMesh.OnGround(target);
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = NavMesh.OnGround(newPosition);
            ResetPath();
            return true;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            Vector3 offset = destination - transform.position;
            float distance = offset.magnitude;
            if (!hasPath || isStopped || distance <= Mathf.Max(stoppingDistance, 1e-3f) || dt <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 wanted = offset / distance * speed;
            velocity = Vector3.MoveTowards(velocity, wanted, acceleration * dt);
            Vector3 step = Vector3.ClampMagnitude(velocity * dt, distance);
            transform.position += step;
            Vector3 facing = new(velocity.x, 0f, velocity.z);
            if (facing.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(facing), angularSpeed * dt);
        }
    }
}
