// Stand-in for Unity's physics: box colliders as world axis-aligned boxes, rigidbodies moved by
// gravity, forces and drag and pushed out of what they overlap, raycasts, sphere overlaps and
// trigger entry. It is not Unity or PhysX: no rotation dynamics, only the members that the plugin,
// the example and the tests call.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force,
        Impulse
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        ContinuousDynamic
    }

    public enum PhysicMaterialCombine
    {
        Average,
        Minimum
    }

    /// <summary>
    /// Surface settings; kept, not simulated.
    /// </summary>
    public class PhysicMaterial : Object
    {
        public PhysicMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; }
        public float staticFriction { get; set; }
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    /// <summary>
    /// Where a ray met a collider.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>
    /// A shape that blocks bodies, or a trigger that reports them.
    /// </summary>
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    /// <summary>
    /// Its world bounds are the axis-aligned box around its transformed corners.
    /// </summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Physics.WorldBounds(transform, new Bounds(center, size));
    }

    /// <summary>
    /// A body that physics moves unless it is kinematic.
    /// </summary>
    public class Rigidbody : Component
    {
        private Vector3 _force;

        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        /// <summary>
        /// interpolation, collisionDetectionMode and maxDepenetrationVelocity are only stored and
        /// the step never reads them, while Unity uses all three.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxDepenetrationVelocity { get; set; }
        /// <summary>
        /// This stub takes the transform's position. Unity computes the centre of mass from the
        /// attached colliders unless it is set.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse)
            {
                velocity += force / mass;
            }
            else
            {
                _force += force;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // Torque is divided by mass here, where Unity uses the inertia tensor. ForceMode.Force
            // is scaled by the fixed step at once rather than during the step.
            angularVelocity += torque / mass * (mode == ForceMode.Impulse ? 1f : Time.fixedDeltaTime);
        }

        internal void Integrate(float dt)
        {
            velocity += (Physics.gravity + (_force / mass)) * dt;
            _force = Vector3.zero;
            velocity *= Mathf.Clamp01(1f - (drag * dt));
            angularVelocity *= Mathf.Clamp01(1f - (angularDrag * dt));
            transform.position += velocity * dt;
        }
    }

    /// <summary>
    /// Queries and the physics step.
    /// </summary>
    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>();
        private static readonly HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float nearest = maxDistance;
            foreach (Collider collider in Colliders())
            {
                if ((collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) || ((1 << collider.gameObject.layer) & layerMask) == 0)
                {
                    continue;
                }

                // Each collider is tested as its world axis-aligned bounds, so a rotated box is
                // hit as the larger box around it. Unity tests the collider's own shape.
                Bounds b = collider.bounds;
                float enter = float.NegativeInfinity;
                float exit = float.PositiveInfinity;
                for (int axis = 0; axis < 3; axis++)
                {
                    if (Mathf.Abs(dir[axis]) < 1e-6f)
                    {
                        if (origin[axis] < b.min[axis] || origin[axis] > b.max[axis])
                        {
                            exit = float.NegativeInfinity;
                        }
                        continue;
                    }
                    float t1 = (b.min[axis] - origin[axis]) / dir[axis];
                    float t2 = (b.max[axis] - origin[axis]) / dir[axis];
                    enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                    exit = Mathf.Min(exit, Mathf.Max(t1, t2));
                }

                // As in Unity, a ray that starts inside a collider does not hit it.
                if (enter >= 0f && enter <= exit && enter <= nearest)
                {
                    nearest = enter;
                    hitInfo = new RaycastHit { point = origin + (dir * enter), collider = collider };
                }
            }
            return hitInfo.collider != null;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            // No layer mask or trigger option is taken here. Each collider counts as its world
            // bounds rather than its shape, as it would in Unity.
            return Colliders().Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                _ignored.Add((collider1, collider2));
                _ignored.Add((collider2, collider1));
            }
            else
            {
                _ignored.Remove((collider1, collider2));
                _ignored.Remove((collider2, collider1));
            }
        }

        internal static Bounds WorldBounds(Transform transform, Bounds local)
        {
            var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                Vector3 e = local.extents;
                Vector3 offset = new Vector3((corner & 1) == 0 ? -e.x : e.x, (corner & 2) == 0 ? -e.y : e.y, (corner & 4) == 0 ? -e.z : e.z);
                world.Encapsulate(transform.TransformPoint(local.center + offset));
            }
            return world;
        }

        /// <summary>
        /// Moves each non-kinematic body, pushes it out of every solid collider it overlaps along
        /// the shortest way, then reports the triggers it has started to overlap.
        /// </summary>
        internal static void Step(float dt)
        {
            Collider[] colliders = Colliders().ToArray();
            Dictionary<Collider, Rigidbody> owner = colliders.ToDictionary(c => c, c => c.attachedRigidbody);
            Dictionary<Collider, Bounds> bounds = colliders.ToDictionary(c => c, c => c.bounds);
            // Kinematic bodies are skipped, so they get no trigger messages, unlike Unity, which
            // also sends trigger events for a kinematic rigidbody. Only OnTriggerEnter is ever
            // sent, never Stay or Exit.
            foreach (Rigidbody body in Object.Live.OfType<Rigidbody>().Where(b => b && !b.isKinematic && b.gameObject.activeInHierarchy).ToArray())
            {
                body.Integrate(dt);
                Collider[] own = colliders.Where(c => owner[c] == body).ToArray();
                foreach (Collider mine in own)
                {
                    bounds[mine] = mine.bounds;
                }
                foreach (Collider mine in own.Where(c => !c.isTrigger))
                {
                    foreach (Collider other in colliders)
                    {
                        if (!other.isTrigger && owner[other] != body && !_ignored.Contains((mine, other)) && PushOut(body, bounds[mine], bounds[other]))
                        {
                            foreach (Collider moved in own)
                            {
                                bounds[moved] = moved.bounds;
                            }
                        }
                    }
                }

                foreach (Collider mine in own)
                {
                    foreach (Collider trigger in colliders.Where(c => c.isTrigger && owner[c] != body))
                    {
                        if (!bounds[mine].Intersects(bounds[trigger]))
                        {
                            _touching.Remove((mine, trigger));
                        }
                        else if (_touching.Add((mine, trigger)))
                        {
                            SendTriggerEnter(trigger, mine);
                            SendTriggerEnter(mine, trigger);
                        }
                    }
                }
            }
        }

        internal static void Reset()
        {
            _ignored.Clear();
            _touching.Clear();
        }

        private static bool PushOut(Rigidbody body, Bounds mine, Bounds other)
        {
            Vector3 normal = Vector3.zero;
            float depth = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float up = other.max[axis] - mine.min[axis];
                float down = mine.max[axis] - other.min[axis];
                if (up <= 0f || down <= 0f)
                {
                    return false;
                }
                if (Mathf.Min(up, down) < depth)
                {
                    depth = Mathf.Min(up, down);
                    normal = Vector3.zero;
                    normal[axis] = up < down ? 1f : -1f;
                }
            }

            body.transform.position += normal * depth;
            float into = Vector3.Dot(body.velocity, normal);
            if (into < 0f)
            {
                body.velocity -= normal * into;
            }
            return true;
        }

        private static void SendTriggerEnter(Collider receiver, Collider other)
        {
            foreach (MonoBehaviour behaviour in receiver.gameObject.Components.OfType<MonoBehaviour>().ToArray())
            {
                PlayerLoop.Send(behaviour, "OnTriggerEnter", other);
            }
        }

        private static IEnumerable<Collider> Colliders()
        {
            return Object.Live.OfType<Collider>().Where(c => c && c.enabled && c.gameObject.activeInHierarchy);
        }
    }
}
