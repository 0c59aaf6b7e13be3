using System;
using System.Collections.Generic;
using LabFusion.Entities;
using LabFusion.Network;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace XenoCrawler
{
    // Remote spiders: synced players who crawl are held to their surface with their own gravity on our side
    internal static class RemoteCrawlers
    {
        /// <summary>
        /// At 0.1 s per update, 1.5 s allows about 15 consecutive missed packets before a crawler
        /// is dropped.
        /// </summary>
        private const float Timeout = 1.5f;   // seconds without packets - the remote player left
        private const float ClingStiffness = 160f;
        private const float RotStiffness = 400f;     // pelvis rotation stiffness
        private const float MaxAngularAccel = 200f;  // angular acceleration cap, rad/s²

        private class Entry
        {
            public CrawlStateData Data;
            public RigManager Rig;
            public NetworkPlayer Player; // source of the synced pelvis pose

            public float LastHeard;

            public readonly LegFriction.State Friction = new LegFriction.State();
            public readonly List<Rigidbody> GravityDisabled = new List<Rigidbody>();
            /// <summary>
            /// Keyed by the native pointer, so each body's useGravity is inspected only once per
            /// rig instance.
            /// </summary>
            public readonly HashSet<IntPtr> GravityHandled = new HashSet<IntPtr>(); // whose useGravity we already checked

            public LimbClearance.LegRest LegRest; // the body's default leg pose (for leg straightening)
            public RigBodies Bodies;              // rig Rigidbody list, reused every frame
        }

        private static readonly Dictionary<byte, Entry> _entries = new Dictionary<byte, Entry>();
        private static readonly List<byte> _toRemove = new List<byte>();

        // Remote player's data
        public static void Receive(byte playerId, CrawlStateData data)
        {
            NetworkPlayer player;
            if (!NetworkPlayerManager.TryGetPlayer(playerId, out player))
            {
                return;
            }

            if (!player.HasRig)
            {
                return;
            }

            // Our own rig: not needed
            if (player.NetworkEntity.IsOwner)
            {
                return;
            }

            var rig = player.RigRefs.RigManager;

            // A detached packet removes the entry at once and restores the remote rig's gravity.
            if (!data.Attached)
            {
                Remove(playerId);
                return;
            }

            Entry e;
            if (!_entries.TryGetValue(playerId, out e))
            {
                e = new Entry();
                _entries[playerId] = e;
                e.LegRest = LimbClearance.MeasureLegRest(rig != null ? rig.physicsRig : null);
            }
            else if (e.Rig != rig)
            {
                // New rig instance for the same player
                RestoreGravity(e);
                e.LegRest = LimbClearance.MeasureLegRest(rig != null ? rig.physicsRig : null);
            }

            e.Data = data;
            e.Rig = rig;
            e.Player = player;   // for the pelvis rotation
            e.LastHeard = Time.time;
        }

        // Apply the remote crawl state: gravity and limb clearance on all of the rig's bodies
        public static void Apply(float dt)
        {
            if (_entries.Count == 0)
            {
                return;
            }

            // Removals are collected and applied after the loop, because changing the dictionary
            // inside the foreach would throw.
            _toRemove.Clear();
            foreach (var pair in _entries)
            {
                var e = pair.Value;
                if (e.Rig == null || e.Rig.physicsRig == null || Time.time - e.LastHeard > Timeout)
                {
                    _toRemove.Add(pair.Key);
                    continue;
                }

                var physics = e.Rig.physicsRig;

                var data = e.Data;
                // Guard against a zero or corrupted SurfaceUp: fall back to world up
                var surfaceUp = data.SurfaceUp.sqrMagnitude > 0.5f ? data.SurfaceUp.normalized : Vector3.up;

                var root = e.Rig.transform;

                // Cached rig Rigidbody list, reused every frame
                var allBodies = RigBodies.Get(physics, ref e.Bodies);

                var limbClimb = data.Clinging || data.Skin > 0f;

                // Slippery feet: the same friction as ours, applied to the remote rig. Client-local, no sync.
                if (CrawlSettings.SlipperyFeet.Value)
                {
                    LegFriction.Enable(allBodies, e.Friction);

                    // Damp the spin of the feet and knee
                    foreach (var leg in new[] { allBodies.Feet, allBodies.Knee })
                    {
                        if (leg != null)
                        {
                            // Acceleration mode ignores mass. At 10 rad/s this applies −150
                            // rad/s².
                            leg.AddTorque(-leg.angularVelocity * 15f, ForceMode.Acceleration);
                        }
                    }
                }
                else
                {
                    LegFriction.Disable(e.Friction);
                }

                foreach (var rb in allBodies.All)
                {
                    if (rb == null)
                    {
                        continue;
                    }

                    // Turn off the body's own gravity once and remember it so it can be restored
                    if (e.GravityHandled.Add(rb.Pointer) && rb.useGravity)
                    {
                        rb.useGravity = false;
                        e.GravityDisabled.Add(rb);
                    }

                    // Surface gravity as sent by the owner (already scaled)
                    rb.AddForce(-surfaceUp * data.Gravity, ForceMode.Acceleration);

                    // Limb clearance, identical to the owner so the remote rig doesn't clip the surface.
                    // Not for the hands or the pelvis.
                    if (!limbClimb || allBodies.IsHand(rb) || rb == allBodies.Pelvis
                        || !LimbClearance.TryGetGapCached(rb, surfaceUp, root, dt, out var gap))
                    {
                        continue;
                    }

                    if (data.Clinging)
                    {
                        rb.AddForce(LimbClearance.GapSpring(rb, surfaceUp, gap, data.Clearance,
                            ClingStiffness, 60f), ForceMode.Acceleration);
                    }

                    if (data.Skin > 0f)
                    {
                        // The remote side uses half the owner's skin.
                        LimbClearance.AntiClip(rb, surfaceUp, gap, data.Skin * 0.5f, dt);
                    }
                }
            }

            foreach (var id in _toRemove)
            {
                Remove(id);
            }

            // Pelvis rotation and leg straightening for the remaining entries
            foreach (var entry in _entries.Values)
            {
                if (entry.Rig == null || entry.Rig.physicsRig == null)
                {
                    continue;
                }

                // Pelvis correction and leg straightening in the remote player's SurfaceUp
                DrivePelvisRotation(entry);
                var remoteUp = entry.Data.SurfaceUp;
                // Uses the unnormalized SurfaceUp. For a unit vector, this means a surface normal
                // within 60° of straight down.
                var onCeiling = Vector3.Dot(remoteUp, Vector3.down) > 0.5f;
                LimbClearance.StraightenLegs(entry.Rig.physicsRig, CrawlSettings.LegStraighten.Value, entry.LegRest,
                    onCeiling ? CrawlSettings.CeilingLegLock.Value : 0f);
            }
        }

        // PD drive that turns the remote pelvis toward the synced pelvis pose, only while ball locomotion is on.
        // The torque is an angular acceleration, clamped to MaxAngularAccel.
        private static void DrivePelvisRotation(Entry e)
        {
            var physics = e.Rig.physicsRig;
            if (!physics.ballLocoEnabled)
            {
                return;
            }

            var player = e.Player;
            var pose = player != null ? player.RigPose : null;
            if (pose == null || pose.PelvisPose == null)
            {
                return;
            }

            var pelvis = RigBodies.Get(physics, ref e.Bodies).Pelvis;
            if (pelvis == null)
            {
                return;
            }

            // Target rotation from the synced pose; damping against the synced angular velocity
            var target = pose.PelvisPose.Rotation;
            // 2·√400 = 40.
            var damping = 2f * Mathf.Sqrt(RotStiffness); // critical damping

            var err = target * Quaternion.Inverse(pelvis.rotation);
            err.ToAngleAxis(out var errDeg, out var errAxis);
            // A degenerate axis, as from a near-zero error, is skipped so that no NaN or infinite
            // torque reaches the body.
            if (float.IsNaN(errAxis.x) || float.IsInfinity(errAxis.x) || errAxis.sqrMagnitude < 1e-6f)
            {
                return;
            }

            // ToAngleAxis returns 0..360°, so 350° becomes −10° about the same axis, taking the
            // shorter turn.
            if (errDeg > 180f)
            {
                errDeg -= 360f; // signed path (shortest one)
            }

            // Example: a 30° error gives 0.524 rad · 400 ≈ 209 rad/s². This is then clamped to 200
            // before damping is considered.
            var torque = errAxis.normalized * (errDeg * Mathf.Deg2Rad * RotStiffness)
                         - (pelvis.angularVelocity - pose.PelvisPose.AngularVelocity) * damping;
            pelvis.AddTorque(Vector3.ClampMagnitude(torque, MaxAngularAccel), ForceMode.Acceleration);
        }

        private static void Remove(byte id)
        {
            Entry e;
            if (_entries.TryGetValue(id, out e))
            {
                RestoreGravity(e);
                _entries.Remove(id);
            }
        }

        // When removed, return the rig's physics to normal
        private static void RestoreGravity(Entry e)
        {
            // Stop leftover spin of the feet and knee so the legs do not keep twisting after the crawl
            if (e.Bodies != null)
            {
                var feet = e.Bodies.Feet;
                if (feet != null) feet.angularVelocity = Vector3.zero;
                var knee = e.Bodies.Knee;
                if (knee != null) knee.angularVelocity = Vector3.zero;
            }

            foreach (var rb in e.GravityDisabled)
            {
                // Destroyed Unity objects compare equal to null, so bodies from a despawned rig
                // are skipped.
                if (rb != null)
                {
                    rb.useGravity = true;
                }
            }
            e.GravityDisabled.Clear();
            // Clearing the handled set lets the same rig be fully re-inspected if it starts
            // crawling again.
            e.GravityHandled.Clear();
            LegFriction.Disable(e.Friction);
        }

        public static int Count => _entries.Count;

        // All remote spiders removed (level change/disconnect)
        public static void Clear()
        {
            foreach (var e in _entries.Values)
            {
                // Gravity is restored on every rig before the entries are dropped, because the
                // lists are lost after that.
                RestoreGravity(e);
            }
            _entries.Clear();
        }
    }
}
