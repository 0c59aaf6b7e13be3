using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace XenoCrawler;

public static partial class SurfaceCrawler
{
    // Attaching to whatever is nearest meant brushing a shoulder on a wall dragged you up that wall.
    // Now the player has to be pressing toward it, falling into it, or holding onto it.
    // An attached crawler stays attached.
    private static void TryAttach(PhysicsRig pr, ProbeResult probe, Vector3 moveDir)
    {
        // Blocked for 0.25 s after a drop, or 0.15 s after a pounce.
        if (_cooldown > 0f)
            return;

        if (CrawlSettings.Latch.Value == LatchMode.GripOverWall)
        {
            // A grip release has to land before a grip can attach again.
            if (_needGripRelease)
            {
                _gripSearchTimer = 0f;
                return;
            }

            // Only searches while grip is actually pressed with a free (or world-gripping) hand.
            var leftGrip = CrawlInput.LeftGrip > GripOn && BoneLib.Player.LeftHand != null &&
                           (BoneLib.Player.GetObjectInHand(BoneLib.Player.LeftHand) == null || IsWorldGrip(BoneLib.Player.LeftHand));
            var rightGrip = CrawlInput.RightGrip > GripOn && BoneLib.Player.RightHand != null &&
                            (BoneLib.Player.GetObjectInHand(BoneLib.Player.RightHand) == null || IsWorldGrip(BoneLib.Player.RightHand));
            if (!leftGrip && !rightGrip)
            {
                _gripSearchTimer = 0f;
                return;
            }

            // The grip search runs at most every 0.1 s.
            _gripSearchTimer -= Time.fixedDeltaTime;
            if (_gripSearchTimer <= 0f)
            {
                _gripSearchTimer = GripSearchInterval;

                var wallThr = CrawlSettings.WallThreshold.Value;
                // The left hand is searched first when both grip; the right hand only if the left
                // finds no wall.
                var grabHand = leftGrip ? BoneLib.Player.LeftHand : BoneLib.Player.RightHand;
                var rm = BoneLib.Player.RigManager;
                if (rm != null && pr.m_head != null &&
                    SurfaceAssist.FindGripSurface(pr.m_head.position, grabHand.transform.position, rm.transform,
                        out var gripNormal, out var gripPoint) &&
                    Vector3.Dot(gripNormal, Vector3.up) < wallThr)
                {
                    Attach(gripNormal, gripPoint);
                    return;
                }

                if (leftGrip && rightGrip && rm != null && pr.m_head != null &&
                    SurfaceAssist.FindGripSurface(pr.m_head.position, BoneLib.Player.RightHand.transform.position,
                        rm.transform, out gripNormal, out gripPoint) &&
                    Vector3.Dot(gripNormal, Vector3.up) < wallThr)
                {
                    Attach(gripNormal, gripPoint);
                    return;
                }
            }

            // While grip is held, a probed wall also latches, between searches or when they fail.
            if (probe.HasWall)
                Attach(probe.WallNormal, probe.WallPoint);
            return;
        }

        // The other latch modes need a probed wall.
        if (!probe.HasWall)
            return;

        var intoWall = -probe.WallNormal;
        var pelvisBody = pr.torso != null ? pr.torso.rbPelvis : null;
        var velocity = pelvisBody != null ? pelvisBody.velocity : Vector3.zero;
        var grounded = pr.physG != null && pr.physG.isGrounded;

        // Pressing means the stick is over half tilt and points within about 73° of into the wall.
        var pressing = moveDir.sqrMagnitude > 0.25f && Vector3.Dot(moveDir.normalized, intoWall) > 0.3f;
        var fallingInto = (CrawlSettings.AirLatch.Value || _airLatchTimer > 0f) && !grounded &&
                          Vector3.Dot(velocity, intoWall) > 0.75f;
        var holding = (BoneLib.Player.LeftHand != null && IsWorldGrip(BoneLib.Player.LeftHand)) ||
                      (BoneLib.Player.RightHand != null && IsWorldGrip(BoneLib.Player.RightHand));

        // Inside the air-latch window after a pounce, any wall latches.
        if (pressing || fallingInto || holding || _airLatchTimer > 0f)
            Attach(probe.WallNormal, probe.WallPoint);
    }

    // Latch the crawler onto a surface; re-measures leg rest and re-probes fresh.
    private static void Attach(Vector3 initialTargetNormal, Vector3 point)
    {
        IsAttached = true;
        _attachedTime = 0f;
        _floorTimer = 0f;
        _lostTimer = 0f;
        _airLatchTimer = 0f;
        _returningUpright = false;
        _attachNormal = initialTargetNormal;
        _committed = false;
        _haveLastProbe = false; // attach from a fresh raycast, never a reused one

        var rest = LimbClearance.MeasureLegRest(BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig : null);
        // An invalid measurement keeps the previous leg rest.
        if (rest.Valid)
            LegRest = rest;

        // This also resets the filtered target, so the up-vector eases over
        // instead of inheriting whichever state ended last.
        _filteredTarget = initialTargetNormal;
        _upVelocity = Vector3.zero;
        _gripReleasedTimer = 0f;
        // Clears buttons so a press from the latch step isn't read as a tap.
        CrawlInput.ClearButtons();

        // Without instant snap, SurfaceUp starts at world up and eases toward the normal.
        SurfaceUp = CrawlSettings.InstantSnap.Value ? initialTargetNormal : Vector3.up;
        SurfacePoint = point;

        Main.Log.Msg($"Attached to surface (normal {initialTargetNormal}).");
    }
}
