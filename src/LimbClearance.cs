/*
 * Probes along −up from a rigidbody's combined collider bounds to find the surface beneath it, and
 * turns the measured gap into accelerations. TryGetGapCached wraps TryGetGap with a per-body cache
 * used in performance mode, extrapolating the stored gap by the body's normal velocity. GapSpring
 * returns a damped spring acceleration toward a target gap, and AntiClip pushes the body out when
 * the gap drops below a skin depth. MeasureLegRest records knee and feet distances along the
 * pelvis-to-head axis, and StraightenLegs uses them to spring those bodies onto that axis.
 * Collider lists are cached per rigidbody pointer in a shared dictionary, which ClearCache empties
 * together with the gap cache.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace XenoCrawler
{
    /// <summary>
    /// Downward surface probes for limb clearance on walls, ceilings, and handrails.
    /// </summary>
    public static class LimbClearance
    {
        /// <summary>
        /// The cast starts this far beyond the top face of the bounds along up.
        /// </summary>
        private const float ProbeLift = 0.35f;
        /// <summary>
        /// The cast reaches this far below the bottom face of the bounds.
        /// </summary>
        private const float ProbeReach = 0.6f;
        private const float ProbeRadius = 0.04f;
        private const float MaxPushOut = 2.5f;

        public static bool TryGetGapCached(Rigidbody rb, Vector3 up, Transform ignoreRoot, float dt, out float gap)
        {
            int tick = PerfTick.Tick;
            // The cache is reused only if up has turned less than about 5.7 degrees, since the dot
            // product must be above 0.995.
            if (CrawlSettings.PerformanceMode.Value && _gaps.TryGetValue(rb.Pointer, out var e)
                && Vector3.Dot(e.Up, up) > 0.995f)
            {
                int age = tick - e.Tick;
                // Age is counted in PerfTick.Tick steps. A valid gap under 0.4 is reused for 2
                // ticks, anything else for 6. A cached miss returns false with gap 0.
                int interval = e.Valid && e.Gap < 0.4f ? 2 : 6;
                if (age >= 0 && age < interval)
                {
                    // Example: stored gap 0.3, normal velocity −1, dt 0.02, age 1 gives 0.3 − 0.02
                    // = 0.28.
                    gap = e.Valid ? e.Gap + Vector3.Dot(rb.velocity, up) * dt * age : 0f;
                    return e.Valid;
                }
            }
            // Misses are cached too, so a body with no surface below is not probed on every tick.
            bool ok = TryGetGap(rb, up, ignoreRoot, out gap, out _);
            _gaps[rb.Pointer] = new GapEntry { Tick = tick, Gap = gap, Valid = ok, Up = up };
            return ok;
        }

        /// <summary>Measures gap from the body's lower bounds edge along −up to the first surface hit.</summary>
        public static bool TryGetGap(Rigidbody rb, Vector3 up, Transform ignoreRoot, out float gap,
            out Vector3 surfacePoint)
        {
            gap = 0f;
            surfacePoint = Vector3.zero;
            if (!TryGetBounds(rb, out var bounds)) return false;

            Vector3 ext = bounds.extents;
            // Half the extent of the axis-aligned bounds projected onto up. For up (0,1,0) and
            // extent y 0.2, r is 0.2.
            float r = Mathf.Abs(up.x) * ext.x + Mathf.Abs(up.y) * ext.y + Mathf.Abs(up.z) * ext.z;
            Vector3 castStart = bounds.center + up * (r + ProbeLift);
            // With r 0.2, the cast starts 0.55 above the centre and travels 1.35, ending 0.6 below
            // the bottom face.
            float dist = r * 2f + ProbeLift + ProbeReach;

            if (!Physics.SphereCast(castStart, ProbeRadius, -up, out var hit,
                dist, SurfaceCrawler.SurfaceMask, QueryTriggerInteraction.Ignore))
                return false;

            if (hit.collider == null) return false;
            // Hits on the body's own hierarchy, or on a non-kinematic rigidbody, are treated as no
            // surface.
            if (ignoreRoot != null && hit.collider.transform.IsChildOf(ignoreRoot)) return false;
            if (hit.rigidbody != null && !hit.rigidbody.isKinematic) return false;

            surfacePoint = hit.point;
            Vector3 center = bounds.center - up * r;
            // Measured from the bottom face of the bounds. The gap is positive above the hit point
            // and negative once the body sinks past it.
            gap = Vector3.Dot(center - hit.point, up);
            return true;
        }

        public static Vector3 GapSpring(Rigidbody rb, Vector3 up, float gap, float targetGap,
            float stiffness, float maxAccel)
        {
            float vN = Vector3.Dot(rb.velocity, up);
            // Damping 1.6·√k is 0.8 of the critical 2·√k. With stiffness 100, gap 0.1, target 0.05
            // and vN 0, the acceleration is −5 along up before clamping.
            float damp = 1.6f * Mathf.Sqrt(stiffness);
            float mag = Mathf.Clamp(-stiffness * (gap - targetGap) - damp * vN, -maxAccel, maxAccel);
            return up * mag;
        }

        public static void AntiClip(Rigidbody rb, Vector3 up, float gap, float skin, float dt)
        {
            if (gap >= skin) return;
            float vN = Vector3.Dot(rb.velocity, up);
            float posPush = (skin - gap) * 400f;
            // Adds half the per-step rate needed to cancel the inward speed. With skin 0.05, gap
            // 0.02, vN −1 and dt 0.02, this gives 12 + 25 = 37, capped at 150.
            float closing = vN < 0f ? -vN / Mathf.Max(dt, 0.0001f) * 0.5f : 0f;
            float mag = Mathf.Min(posPush + closing, 150f);
            rb.AddForce(up * mag, ForceMode.Acceleration);
        }

        /// <summary>
        /// Knee and Feet are distances from the pelvis centre of mass along the head-to-pelvis
        /// direction.
        /// </summary>
        public struct LegRest
        {
            public bool Valid;
            public float Knee;
            public float Feet;
        }

        private static readonly Dictionary<nint, List<Collider>> _colliders = new();
        private static readonly Dictionary<nint, GapEntry> _gaps = new();

        private struct GapEntry
        {
            public int Tick;
            public float Gap;
            public bool Valid;
            public Vector3 Up;
        }

        public static void ClearCache()
        {
            _colliders.Clear();
            _gaps.Clear();
        }

        public static List<Collider> CollidersOf(Rigidbody rb)
        {
            // The list is rebuilt when it is missing, empty, or its first collider is destroyed; a
            // body with no colliders is rescanned on every call.
            if (!_colliders.TryGetValue(rb.Pointer, out var list) || list.Count == 0 || list[0] == null)
            {
                list = new List<Collider>();
                foreach (var c in rb.GetComponentsInChildren<Collider>(false))
                {
                    if (c == null || c.isTrigger || c.attachedRigidbody != rb) continue;
                    list.Add(c);
                }
                _colliders[rb.Pointer] = list;
            }
            return list;
        }

        private static bool TryGetBounds(Rigidbody rb, out Bounds bounds)
        {
            bounds = default;
            if (!_colliders.TryGetValue(rb.Pointer, out var list) || list.Count == 0 || list[0] == null)
            {
                list = new List<Collider>();
                foreach (var c in rb.GetComponentsInChildren<Collider>(false))
                {
                    if (c == null || c.isTrigger || c.attachedRigidbody != rb) continue;
                    list.Add(c);
                }
                _colliders[rb.Pointer] = list;
            }

            bool have = false;
            foreach (var c in list)
            {
                // Disabled colliders are left out of the bounds; with none enabled, TryGetGap
                // reports no gap.
                if (c == null || !c.enabled) continue;
                if (!have) { bounds = c.bounds; have = true; }
                else bounds.Encapsulate(c.bounds);
            }
            return have;
        }

        public static LegRest MeasureLegRest(PhysicsRig pr)
        {
            LegRest r = default;
            if (pr == null || pr.torso == null || pr.torso.rbPelvis == null || pr.m_head == null) return r;
            if (pr.rbKnee == null || pr._feetRb == null) return r;

            var pelvis = pr.torso.rbPelvis;
            Vector3 p0 = pelvis.worldCenterOfMass;
            Vector3 axis = pr.m_head.position - p0;
            if (axis.sqrMagnitude < 0.0001f) return r;
            axis.Normalize();
            r.Knee = Vector3.Dot(pr.rbKnee.worldCenterOfMass - p0, -axis);
            r.Feet = Vector3.Dot(pr._feetRb.worldCenterOfMass - p0, -axis);
            // Valid only when the knee is over 0.1 below the pelvis, the feet lie beyond the knee,
            // and the feet are under 1.6 away.
            r.Valid = r.Knee > 0.1f && r.Feet > r.Knee && r.Feet < 1.6f;
            return r;
        }

        public static void StraightenLegs(PhysicsRig pr, float strength, LegRest rest = default, float axialLock = 0f)
        {
            if (strength <= 0f || pr == null || pr.torso == null) return;
            var pelvis = pr.torso.rbPelvis;
            if (pelvis == null || pr.m_head == null) return;
            Vector3 p0 = pelvis.worldCenterOfMass;
            Vector3 axis = pr.m_head.position - p0;
            if (axis.sqrMagnitude < 0.0001f) return;
            axis.Normalize();

            // Lateral spring: strength 0.5 gives k 40 and c about 12.6, which is critical damping.
            float k = 80f * strength;
            float c = 2f * Mathf.Sqrt(k);
            // The axial hold is active only with a valid rest measurement and a positive
            // axialLock.
            float kA = rest.Valid ? 120f * axialLock : 0f;
            float cA = 2f * Mathf.Sqrt(kA);
            Straighten(pr.rbKnee,  pelvis, p0, axis, k, c, strength, rest.Knee, kA, cA);
            Straighten(pr._feetRb, pelvis, p0, axis, k, c, strength, rest.Feet, kA, cA);
        }

        private static void Straighten(Rigidbody rb, Rigidbody pelvis, Vector3 p0, Vector3 axis,
            float k, float c, float strength, float restDist, float kA, float cA)
        {
            if (rb == null) return;
            if (kA > 0f)
            {
                Vector3 distal = -axis;
                float dA = Vector3.Dot(rb.worldCenterOfMass - p0, distal);
                float vA = Vector3.Dot(rb.velocity - pelvis.velocity, distal);
                // The axial spring keeps restDist along the leg, uses velocity relative to the
                // pelvis, and is clamped to ±60.
                float fA = Mathf.Clamp(-kA * (dA - restDist) - cA * vA, -60f, 60f);
                rb.AddForce(distal * fA, ForceMode.Acceleration);
            }
            // The lateral offset from the axis line is sprung to zero, capped at 60.
            Vector3 lat = Vector3.ProjectOnPlane(rb.worldCenterOfMass - p0, axis);
            Vector3 vLat = Vector3.ProjectOnPlane(rb.velocity - pelvis.velocity, axis);
            rb.AddForce(Vector3.ClampMagnitude(-k * lat - c * vLat, 60f), ForceMode.Acceleration);
            // Pulls the body's spin toward the pelvis's angular velocity.
            rb.AddTorque((pelvis.angularVelocity - rb.angularVelocity) * (6f * strength),
                         ForceMode.Acceleration);
        }
    }
}
