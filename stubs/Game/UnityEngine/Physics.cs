// Stand-in for Unity's engine API: Physics (queries against world-axis boxes, and a small explicit-Euler Simulate).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = -1;

    internal static readonly List<Collider> colliders = new();
    internal static readonly List<Rigidbody> bodies = new();
    static readonly HashSet<(nint, nint)> _ignored = new();

    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

    // ---- collision filtering ----

    static (nint, nint) Key(Collider a, Collider b) => a.Pointer < b.Pointer ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);

    /// <summary>Stops (or restores) contacts between the two colliders in Simulate.</summary>
    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
    {
        if (a is null || b is null) return;
        if (ignore) _ignored.Add(Key(a, b));
        else _ignored.Remove(Key(a, b));
    }

    static bool Live(Collider c) => !c.destroyed && c.gameObject != null && c.enabled && c.gameObject.activeInHierarchy;

    static bool Queryable(Collider c, int mask, QueryTriggerInteraction qti) =>
        Live(c) && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && qti == QueryTriggerInteraction.Ignore);

    // ---- rays ----

    /// <summary>Nearest box the ray enters within maxDistance; boxes holding the origin are not hit (as Unity).</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        bool found = false;
        foreach (var hit in RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
        {
            if (found && hit.distance >= hitInfo.distance) continue;
            hitInfo = hit;
            found = true;
        }
        return found;
    }

    /// <summary>Every box the ray enters, nearest first.</summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).ToArray();

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var d = end - start;
        return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
    }

    static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction qti)
    {
        var hits = new List<RaycastHit>();
        var dir = direction.normalized;
        if (dir.sqrMagnitude == 0f) return hits;
        foreach (var c in colliders)
        {
            if (!Queryable(c, mask, qti)) continue;
            var b = c.bounds;
            if (!RayBox(origin, dir, b.min, b.max, out float t, out _, out Vector3 n) || t < 0f || t > maxDistance) continue;
            hits.Add(new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c });
        }
        return hits;
    }

    /// <summary>Slab test: entry distance, exit distance and entry face normal. False when the line misses the box.</summary>
    static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out float tExit, out Vector3 normal)
    {
        tEnter = float.NegativeInfinity;
        tExit = float.PositiveInfinity;
        normal = Vector3.zero;
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(d[i]) < 1e-9f)
            {
                if (o[i] < min[i] || o[i] > max[i]) return false;
                continue;
            }
            float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
            float near = MathF.Min(t1, t2), far = MathF.Max(t1, t2);
            if (near > tEnter)
            {
                tEnter = near;
                normal = Vector3.zero;
                normal[i] = d[i] > 0f ? -1f : 1f;
            }
            tExit = MathF.Min(tExit, far);
            if (tEnter > tExit) return false;
        }
        return tExit >= 0f;
    }

    // ---- spheres ----

    /// <summary>
    /// Swept sphere: the ray against each box grown by the radius, then advanced until the sphere really touches the box.
    /// Boxes the sphere already overlaps at the origin are not hit (as Unity). hit.point lies on the box surface.
    /// </summary>
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        bool found = false;
        var dir = direction.normalized;
        if (dir.sqrMagnitude == 0f) return false;
        var grow = new Vector3(radius, radius, radius);
        foreach (var c in colliders)
        {
            if (!Queryable(c, layerMask, queryTriggerInteraction)) continue;
            var b = c.bounds;
            if ((b.ClosestPoint(origin) - origin).sqrMagnitude <= radius * radius) continue;
            if (!RayBox(origin, dir, b.min - grow, b.max + grow, out float t, out float tExit, out Vector3 faceNormal)) continue;
            t = MathF.Max(t, 0f);
            if (t > maxDistance || (found && t >= hitInfo.distance)) continue;
            // Inside the grown box the true (rounded) shape may still be ahead: step on by the remaining gap.
            bool touched = false;
            Vector3 centre = default, point = default;
            for (int i = 0; i < 32 && t <= tExit && t <= maxDistance; i++)
            {
                centre = origin + dir * t;
                point = b.ClosestPoint(centre);
                float gap = (centre - point).magnitude - radius;
                if (gap <= 1e-4f) { touched = true; break; }
                t += gap;
            }
            if (!touched || t > maxDistance || (found && t >= hitInfo.distance)) continue;
            var n = centre - point;
            n = n.sqrMagnitude > 1e-10f ? n.normalized : faceNormal;
            hitInfo = new RaycastHit { point = point, normal = n, distance = t, collider = c };
            found = true;
        }
        return found;
    }

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var found = new List<Collider>();
        foreach (var c in colliders)
            if (Queryable(c, layerMask, queryTriggerInteraction) && (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                found.Add(c);
        return found.ToArray();
    }

    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

    // ---- simulation ----

    /// <summary>
    /// One step, called by the host after each fixed update. For each non-kinematic body on an active object:
    /// velocities from gravity and the accumulated forces, explicit Euler for position and rotation, then contacts that push
    /// its boxes out of static and kinematic boxes along the least penetration, cancel the inward velocity and apply friction.
    /// Bodies are moved parents first; each body's own world pose is set absolutely, so parent motion does not carry it.
    /// </summary>
    public static void Simulate(float dt)
    {
        var shapes = new List<(Collider c, Rigidbody rb)>();
        foreach (var c in colliders)
            if (Live(c) && !c.isTrigger) shapes.Add((c, c.attachedRigidbody));
        var obstacles = shapes.Where(s => s.rb == null || s.rb.isKinematic).ToList();

        var moving = new List<(Rigidbody rb, Vector3 pos, Quaternion rot, int depth)>();
        foreach (var rb in bodies)
        {
            if (rb.isKinematic || rb.gameObject == null || !rb.gameObject.activeInHierarchy) continue;
            int depth = 0;
            for (var t = rb.transform.parentRaw; t != null; t = t.parentRaw) depth++;
            moving.Add((rb, rb.transform.position, rb.transform.rotation, depth));
        }

        foreach (var (rb, pos, rot, _) in moving.OrderBy(m => m.depth))
        {
            var v = rb.velocity + rb.accel * dt + rb.deltaV;
            if (rb.useGravity) v += gravity * dt;
            var w = rb.angularVelocity + rb.angAccel * dt + rb.angDeltaV;
            w *= Mathf.Clamp01(1f - rb.angularDrag * dt);

            var tr = rb.transform;
            tr.position = pos + v * dt;
            float speed = w.magnitude;
            tr.rotation = speed > 1e-6f ? Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * rot : rot;

            foreach (var (own, ownRb) in shapes)
            {
                if (!ReferenceEquals(ownRb, rb)) continue;
                foreach (var (other, otherRb) in obstacles)
                {
                    if (ReferenceEquals(otherRb, rb) || _ignored.Contains(Key(own, other))) continue;
                    v = Contact(tr, own, other, v);
                }
            }
            rb.velocity = v;
            rb.angularVelocity = w;
        }

        foreach (var rb in bodies) rb.ClearAccumulators();
    }

    /// <summary>Pushes the body out of the obstacle if their boxes overlap; returns the velocity after the contact.</summary>
    static Vector3 Contact(Transform body, Collider own, Collider other, Vector3 v)
    {
        Bounds a = own.bounds, b = other.bounds;
        Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
        int axis = -1;
        float depth = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float overlap = MathF.Min(amax[i], bmax[i]) - MathF.Max(amin[i], bmin[i]);
            if (overlap <= 0f) return v;
            if (overlap < depth) { depth = overlap; axis = i; }
        }
        var n = Vector3.zero;
        n[axis] = a.center[axis] >= b.center[axis] ? 1f : -1f;
        body.position += n * depth;

        float vn = Vector3.Dot(v, n);
        if (vn >= 0f) return v;
        v -= n * vn;
        var vt = v - n * Vector3.Dot(v, n);
        float slow = Friction(own.sharedMaterial, other.sharedMaterial) * -vn;
        float st = vt.magnitude;
        return st <= slow ? v - vt : v - vt * (slow / st);
    }

    /// <summary>Dynamic friction of the pair (default 0.6): the lower one where either combines by Minimum, else the average.</summary>
    static float Friction(PhysicMaterial a, PhysicMaterial b)
    {
        float fa = a != null ? a.dynamicFriction : 0.6f, fb = b != null ? b.dynamicFriction : 0.6f;
        bool min = (a != null && a.frictionCombine == PhysicMaterialCombine.Minimum)
                   || (b != null && b.frictionCombine == PhysicMaterialCombine.Minimum);
        return min ? MathF.Min(fa, fb) : (fa + fb) * 0.5f;
    }
}
