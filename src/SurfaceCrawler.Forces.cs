/*
 * Applies the per-step forces that hold the rig on a surface while attached. Each body gets
 * acceleration along -SurfaceUp in place of world gravity, and non-hand bodies get a
 * velocity-change steer toward the stick direction. Leg bodies get an extra pull scaled by their
 * gap, limbs get clearance handling and the legs are straightened. After the per-body loop come
 * the pounce-charge press, either leap or ambush-hang forces, and a pull that brings a drifting
 * pelvis back in. Bodies whose useGravity is switched off are recorded in _gravityDisabled so
 * RestoreGravity can switch it back on.
 */
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Player = BoneLib.Player;

namespace XenoCrawler;

public static partial class SurfaceCrawler
{
    // Surface gravity, crawl steering, leg stickiness and clearance for every rig body.
    private static void ApplyBodyForces(PhysicsRig pr, ProbeResult probe, Vector3 moveDir, float dt)
    {
        var up = SurfaceUp;
        var offSurface = OffSurface;
        var gravityScale = GravityScale;
        var gravity = CrawlSettings.SurfaceGravity.Value * gravityScale;

        var pelvis = pr.torso != null ? pr.torso.rbPelvis : null;
        if (pelvis == null)
            return;

        // Full stick held for a moment (with stamina left) ramps up the scuttle.
        if (CrawlInput.MoveStick.magnitude > 0.95f && Stamina.CanScuttle)
            _scuttleTimer += dt;
        else
            _scuttleTimer = 0f;

        // Scuttle ramps from 1 to ScuttleMultiplier over 0.4 s once the stick has been full for
        // ScuttleDelay; e.g. a timer of 0.55 gives (0.55-0.35)/0.4 = 0.5, halfway.
        var scuttle = Mathf.Lerp(1f, CrawlSettings.ScuttleMultiplier.Value,
            Mathf.Clamp01((_scuttleTimer - ScuttleDelay) / 0.4f));
        IsScuttling = scuttle > 1.01f;

        var charge = CrawlInput.ChargeFraction;
        // Speed falls linearly to zero as the pounce charge reaches 1.
        var speed = CrawlSettings.CrawlSpeed.Value * scuttle * Stamina.SpeedMultiplier * LightSense.SpeedMultiplier *
                    (1f - charge);
        var desired = moveDir * speed;
        var planar = Vector3.ProjectOnPlane(pelvis.velocity, up);
        // Only the planar velocity error is corrected, and it is clamped to CrawlAcceleration*dt
        // per step, so this steer acts as an acceleration capped at CrawlAcceleration.
        var steer = Vector3.ClampMagnitude(desired - planar, CrawlSettings.CrawlAcceleration.Value * dt);

        var bodies = RigBodies.Get(pr, ref _bodies);
        var feet = bodies.Feet;
        var knee = bodies.Knee;
        var root = Player.RigManager != null ? Player.RigManager.transform : null;
        var skin = CrawlSettings.LimbSkin.Value;
        var antiClip = CrawlSettings.LimbAntiClip.Value;
        // 0.0225 is 0.15 squared; when the ambush grab steers planar motion, crawl steering only
        // applies with stick input above 0.15.
        var steering = !IsLeaping && (!AmbushGrab.SteersPlanar || moveDir.sqrMagnitude >= 0.0225f);

        if (CrawlSettings.SlipperyFeet.Value)
        {
            LegFriction.Enable(bodies, _friction);
            foreach (var leg in new[] { bodies.Feet, bodies.Knee })
                if (leg != null)
                    leg.AddTorque(-leg.angularVelocity * 15f, ForceMode.Acceleration);
        }
        else
            LegFriction.Disable(_friction);

        foreach (var rb in bodies.All)
        {
            if (rb == null)
                continue;

            // Each body is recorded once, and only if it had gravity on, so RestoreGravity touches
            // only bodies this code switched off.
            if (!_gravityDisabled.ContainsKey(rb.Pointer) && rb.useGravity)
            {
                rb.useGravity = false;
                _gravityDisabled[rb.Pointer] = rb;
            }

            if (gravity > 0f)
                rb.AddForce(-up * gravity, ForceMode.Acceleration);

            // Hands get surface gravity but no steering, leg pull or clearance.
            if (bodies.IsHand(rb))
                continue;

            if (steering)
                rb.AddForce(steer, ForceMode.VelocityChange);

            var isLeg = rb == feet || rb == knee;
            if (!antiClip && !isLeg)
                continue;

            if (!LimbClearance.TryGetGapCached(rb, up, root, dt, out var gap))
                continue;

            if (isLeg)
            {
                // Leg pull ramps from zero at gap == skin to full Stickiness at skin + 0.3; e.g.
                // skin 0.05 and gap 0.2 give half of Stickiness.
                var stick = CrawlSettings.Stickiness.Value * gravityScale * Mathf.Clamp01((gap - skin) / 0.3f);
                rb.AddForce(-up * stick, ForceMode.Acceleration);
            }

            if (antiClip)
                LimbClearance.AntiClip(rb, up, gap, skin * 0.5f, dt);
        }

        LimbClearance.StraightenLegs(pr, CrawlSettings.LegStraighten.Value, LegRest,
            OnCeiling ? CrawlSettings.CeilingLegLock.Value : 0f);

        // Charging a pounce presses the body down onto the surface.
        if (charge > 0f && !offSurface)
            pelvis.AddForce(-up * (20f * charge), ForceMode.Acceleration);

        if (IsLeaping)
            ApplyLeap(bodies);
        else
            AmbushGrab.ApplyHang(bodies, moveDir, dt);

        // Pull the pelvis back in when it drifts too far from the surface.
        if (!offSurface && probe.PelvisDistance < float.PositiveInfinity)
        {
            // PositiveInfinity means the pelvis ray missed. Beyond 80% of ProbeDistance, the pull
            // is 60 per metre of excess, capped at Stickiness; e.g. ProbeDistance 1 and pelvis at
            // 0.9 give 0.1 excess and 6 m/s^2.
            var excess = probe.PelvisDistance - CrawlSettings.ProbeDistance.Value * 0.8f;
            if (excess > 0f)
                pelvis.AddForce(-up * Mathf.Min(CrawlSettings.Stickiness.Value, excess * 60f), ForceMode.Acceleration);
        }
    }
}
