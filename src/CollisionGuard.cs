/*
 * Keeps a reference count for pairs of colliders whose collisions are switched off. Acquire
 * switches off collisions for every non-null pair across two lists and returns a Token that
 * records each pair it took. Release gives those references back, and a pair with no references
 * left becomes pending. FixedTick ages pending pairs on every call. At a fixed cadence it turns
 * collision back on for pending pairs whose padded bounds no longer overlap, or that have waited
 * too long, and it drops pairs whose colliders are gone. CollectRig and CollectUnder build the
 * collider lists passed to Acquire.
 */
using System.Collections.Generic;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace XenoCrawler
{
    /// <summary>
    /// Collider ignore pairs with hysteresis and fixed probe cadence.
    /// </summary>
    internal static class CollisionGuard
    {
        /// <summary>
        /// Seconds between restore checks in FixedTick; pending ages still grow on every call.
        /// </summary>
        private const float CheckInterval = 0.2f;
        /// <summary>
        /// A pending pair older than this many seconds is restored even while the two colliders
        /// still overlap.
        /// </summary>
        private const float MaxRestoreWait = 4f;
        /// <summary>
        /// Overlaps expands by twice this value, and Bounds.Expand adds that amount to the size, so
        /// each face moves out by 0.03.
        /// </summary>
        private const float BoundsPadding = 0.03f;

        /// <summary>
        /// The key is an ordered pointer pair, so (a, b) and (b, a) map to the same entry.
        /// </summary>
        private static readonly Dictionary<(nint, nint), Pair> _pairs = new();
        /// <summary>
        /// Scratch list for keys to remove, because the dictionary cannot be changed while
        /// FixedTick enumerates it.
        /// </summary>
        private static readonly List<(nint, nint)> _done = new();

        private sealed class Pair
        {
            public Collider A, B;
            /// <summary>
            /// One count per key in every live Token; a pair listed twice in one Token counts
            /// twice.
            /// </summary>
            public int Refs;
            public bool Pending;       // refs hit zero; waiting to restore
            public float PendingTime;
        }

        internal sealed class Token
        {
            internal readonly List<(nint, nint)> Keys = new();
            public bool IsEmpty => Keys.Count == 0;
        }

        private static float _checkTimer;

        /// <summary>Ignore collisions between two sets of colliders (hysteresis).</summary>
        public static Token Acquire(List<Collider> mine, List<Collider> theirs)
        {
            var t = new Token();
            if (mine == null || theirs == null) return t;
            foreach (var a in mine)
            {
                if (a == null) continue;
                foreach (var b in theirs)
                {
                    if (b == null) continue;
                    // Acquire records one key per (mine, theirs) combination, including repeats,
                    // so Release gives back exactly what was taken.
                    var key = Key(a, b);
                    // Only the first holder calls IgnoreCollision. A pending pair is still
                    // ignored, so re-acquiring it just cancels the restore: Refs 0 pending becomes
                    // Refs 1 not pending.
                    if (!_pairs.TryGetValue(key, out var p))
                    {
                        p = new Pair { A = a, B = b };
                        _pairs[key] = p;
                        Physics.IgnoreCollision(a, b, true);
                    }
                    p.Refs++;
                    p.Pending = false;
                    t.Keys.Add(key);
                }
            }
            return t;
        }

        public static void Release(Token token)
        {
            if (token == null) return;
            foreach (var key in token.Keys)
            {
                if (!_pairs.TryGetValue(key, out var p)) continue;
                // Clamped so extra releases can never drive the count negative.
                p.Refs = Mathf.Max(0, p.Refs - 1);
                if (p.Refs == 0)
                {
                    p.Pending = true;
                    p.PendingTime = 0f;
                }
            }
            // Emptying the keys turns a second Release of the same token into a no-op.
            token.Keys.Clear();
        }

        /// <summary>Advance pending restores.</summary>
        public static void FixedTick(float dt)
        {
            if (_pairs.Count == 0) return;

            foreach (var p in _pairs.Values)
                if (p.Pending) p.PendingTime += dt;

            // With dt 0.02, the timer runs from 0.2 down to about zero in about ten calls, so the
            // checks run roughly every tenth tick.
            _checkTimer -= dt;
            if (_checkTimer > 0f) return;
            _checkTimer = CheckInterval;

            _done.Clear();
            foreach (var kv in _pairs)
            {
                var p = kv.Value;
                // A destroyed Unity object compares equal to null, so its entry is dropped without
                // calling IgnoreCollision.
                if (p.A == null || p.B == null)
                {
                    _done.Add(kv.Key);
                    continue;
                }
                if (!p.Pending) continue;

                if (!Overlaps(p.A, p.B) || p.PendingTime > MaxRestoreWait)
                {
                    Physics.IgnoreCollision(p.A, p.B, false);
                    _done.Add(kv.Key);
                }
            }
            // Removal happens after the loop so the enumeration is not invalidated.
            foreach (var key in _done) _pairs.Remove(key);
        }

        public static void Clear()
        {
            // The timer reset makes the first FixedTick after new acquires run a check at once.
            _pairs.Clear();
            _checkTimer = 0f;
        }

        private static bool Overlaps(Collider a, Collider b)
        {
            // A disabled collider counts as not overlapping, so its pair is restored at the next
            // check.
            if (!a.enabled || !b.enabled) return false;
            var ba = a.bounds;
            ba.Expand(BoundsPadding * 2f);
            return ba.Intersects(b.bounds);
        }

        private static (nint, nint) Key(Collider a, Collider b)
        {
            var pa = a.Pointer;
            var pb = b.Pointer;
            // Ordering by address makes the key independent of argument order.
            return pa.ToInt64() < pb.ToInt64() ? (pa, pb) : (pb, pa);
        }

        /// <summary>Rig colliders, excluding the hands (which must still be grabbable).</summary>
        public static void CollectRig(PhysicsRig pr, List<Collider> into)
        {
            into.Clear();
            if (pr == null) return;

            var handLf = pr.m_handLf != null ? pr.m_handLf.GetComponent<Rigidbody>() : null;
            var handRt = pr.m_handRt != null ? pr.m_handRt.GetComponent<Rigidbody>() : null;

            var all = pr.GetComponentsInChildren<Collider>();
            foreach (var c in all)
            {
                if (c == null || c.isTrigger) continue;
                var rb = c.attachedRigidbody;
                // Colliders on the hand rigidbodies are skipped; colliders without a rigidbody are
                // kept.
                if (rb != null && (rb == handLf || rb == handRt)) continue;
                into.Add(c);
            }
        }

        /// <summary>All non-trigger colliders with an attached rigidbody under a root.</summary>
        public static void CollectUnder(Transform root, List<Collider> into)
        {
            into.Clear();
            if (root == null) return;
            var all = root.GetComponentsInChildren<Collider>();
            foreach (var c in all)
            {
                if (c != null && !c.isTrigger && c.attachedRigidbody != null) into.Add(c);
            }
        }
    }
}
