// Stand-in for the Unity engine's navigation (UnityEngine.AI). Not the real engine: the whole world is walkable.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        private Vector3[] points = new Vector3[0];
        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;
        internal void Set(Vector3[] p, NavMeshPathStatus s) { points = p; status = s; }
    }

    public static class NavMesh
    {
        /// <summary>Every point is on the mesh, so the nearest mesh point is the source itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = 0f, hit = maxDistance >= 0f && areaMask != 0 };
            return hit.hit;
        }

        /// <summary>With nothing in the way the path is the straight walk from source to target.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            bool ok = areaMask != 0;
            path.Set(ok ? new[] { sourcePosition, targetPosition } : new Vector3[0], ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid);
            return ok;
        }
    }
}
