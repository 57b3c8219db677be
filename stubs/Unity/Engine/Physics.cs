// Stand-in for Unity's physics queries: sphere, capsule and box colliders, tested by layer mask
// with plain geometry; Rigidbody moves its object by its velocity each frame (Frames.Step).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Queries measure each live collider's distance through its ClosestPoint, checking every
    /// object on the scene with no broad phase and no contact solving.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        /// <summary>The layer names the game uses, in its order.</summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item",
            "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small",
            "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) { int mask = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; } return mask; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class Collider : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool Live => !destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;
        /// <summary>The point of the collider nearest to p (p itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 p) => transform.position;
        /// <summary>
        /// The box spans the collider's points nearest two far diagonal corners, so for spheres and
        /// capsules it is smaller than Unity's world box, which fully encloses the collider.
        /// </summary>
        public Bounds bounds { get { var b = new Bounds(ClosestPoint(transform.position - Vector3.one * 1e4f), Vector3.zero); b.Encapsulate(ClosestPoint(transform.position + Vector3.one * 1e4f)); return b; } }
        /// <summary>Distance from p to the collider's surface; 0 inside.</summary>
        internal float DistanceTo(Vector3 p) => Vector3.Distance(ClosestPoint(p), p);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), d = p - c;
            float r = WorldRadius;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Mathf.Max(0f, height / 2f - radius);
            Vector3 a = transform.TransformPoint(center + axis * half), b = transform.TransformPoint(center - axis * half);
            // The radius scales by the larger of the x and z scales whatever the direction, where
            // Unity uses the two axes across the capsule's direction.
            Vector3 s = transform.lossyScale; float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            Vector3 q = PhysicsMath.ClosestOnSegment(a, b, p), d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p) - center, h = size * 0.5f;
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return transform.TransformPoint(clamped + center);
        }
    }

    /// <summary>A mesh collider without a mesh: a unit box around its object.</summary>
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            return transform.TransformPoint(new Vector3(Mathf.Clamp(local.x, -0.5f, 0.5f), Mathf.Clamp(local.y, -0.5f, 0.5f), Mathf.Clamp(local.z, -0.5f, 0.5f)));
        }
    }

    public sealed class PhysicsMaterial : Object { }

    public sealed class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        /// <summary>
        /// Moves the object at once, where Unity moves the body at the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        /// <summary>
        /// Changes velocity at once, even on kinematic bodies, which ignore forces in Unity; Force
        /// and Acceleration add one fixed step's worth, so a force of 10 on mass 2 with a 0.02 step
        /// adds 0.1.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.VelocityChange) linearVelocity += force;
            else if (mode == ForceMode.Impulse) linearVelocity += force / mass;
            else linearVelocity += force / (mode == ForceMode.Acceleration ? 1f : mass) * Time.fixedDeltaTime;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        /// <summary>
        /// UseGlobal acts as Ignore here and drops triggers, while Unity's default global setting
        /// lets queries hit triggers.
        /// </summary>
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            GameObject.All.ToList().Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.Components).OfType<Collider>().Where(c => c.Live && (!c.isTrigger || q == QueryTriggerInteraction.Collide));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => c.DistanceTo(position) <= radius).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => SegmentDistance(c, point0, point1) <= radius).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, origin, 0f, direction, maxDistance, layerMask, q);
            hitInfo = hits.Length > 0 ? hits.OrderBy(h => h.distance).First() : default;
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, origin, radius, direction, maxDistance, layerMask, q);
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(point1, point2, radius, direction, maxDistance, layerMask, q);

        /// <summary>Sweeps a capsule (a sphere or a ray when the points meet and the radius is 0) along
        /// direction in small steps and reports each collider at the first step that touches it.</summary>
        private static RaycastHit[] Cast(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            direction = direction.normalized;
            if (direction == Vector3.zero) return Array.Empty<RaycastHit>();
            // Rays and sweeps reach at most 1000 units here, where Unity has no such cap.
            if (float.IsInfinity(maxDistance) || maxDistance > 1000f) maxDistance = 1000f;
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(mask, q))
            {
                for (float d = 0f; d <= maxDistance + 1e-4f;)
                {
                    Vector3 a = p1 + direction * d, b = p2 + direction * d;
                    float gap = SegmentDistance(c, a, b) - radius;
                    if (d == 0f && radius == 0f && gap <= 0f) break;
                    if (gap <= 1e-3f)
                    {
                        Vector3 center = PhysicsMath.ClosestOnSegment(a, b, c.ClosestPoint((a + b) * 0.5f));
                        Vector3 point = c.ClosestPoint(center);
                        hits.Add(new RaycastHit { collider = c, distance = d, point = point, normal = (center - point).sqrMagnitude > 1e-8f ? (center - point).normalized : -direction });
                        break;
                    }
                    // The minimum step of 0.01 can carry the shape past first contact, so hit
                    // distances may be off by up to about 0.01, while Unity reports exact ones.
                    d += Mathf.Max(gap, 0.01f);
                }
            }
            return hits.ToArray();
        }

        private static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
        {
            Vector3 p = PhysicsMath.ClosestOnSegment(a, b, c.ClosestPoint((a + b) * 0.5f));
            for (int i = 0; i < 3; i++) p = PhysicsMath.ClosestOnSegment(a, b, c.ClosestPoint(p));
            return c.DistanceTo(p);
        }

    }

    internal static class PhysicsMath
    {
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float len = ab.sqrMagnitude;
            if (len < 1e-10f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
    }
}
