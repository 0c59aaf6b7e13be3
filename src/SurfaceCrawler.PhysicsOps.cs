/*
 * Holds the state changes that end or reset crawling, and the impulses that go with them. Pounce
 * detaches through ForceDetach, launches all bodies away from the surface and opens the air-latch
 * window. ForceDetach clears attach state, starts the drop cooldown and settle period, optionally
 * pushes or brakes the bodies, then restores world gravity and leg friction. ResetState clears
 * everything, including the cached rig bodies. RestoreGravity undoes the useGravity changes made
 * while attached.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Player = BoneLib.Player;

namespace XenoCrawler;

public static partial class SurfaceCrawler
{
    /// <summary>
    /// Zeroes feet and knee spin, and with matchPelvis also gives them the pelvis velocity so the
    /// legs move with the body.
    /// </summary>
    private static void StopLegSpin(RigBodies? bodies, bool matchPelvis)
    {
        if (bodies == null)
            return;

        var pelvisVel = bodies.Pelvis != null ? bodies.Pelvis.velocity : Vector3.zero;
        foreach (var limb in new[] { bodies.Feet, bodies.Knee })
        {
            if (limb == null)
                continue;
            limb.angularVelocity = Vector3.zero;
            if (matchPelvis && bodies.Pelvis != null)
                limb.velocity = pelvisVel;
        }
    }

    private static void Pounce(PhysicsRig pr, float charge)
    {
        // Away from the surface: along the head's facing, bent away from the surface if the player is pointing at it.
        var awayDir = pr.m_head.forward;
        // Aim less than 0.2 along up is tilted away from the surface; e.g. a gaze parallel to the
        // wall ends up about 31 degrees off it.
        if (Vector3.Dot(awayDir, SurfaceUp) < 0.2f)
            awayDir = (awayDir + SurfaceUp * 0.6f).normalized;

        var strength = Mathf.Lerp(CrawlSettings.PounceMinSpeed.Value, CrawlSettings.PounceMaxSpeed.Value, charge);
        // ForceDetach(false) adds no push of its own, and the settle timer it starts is cleared so
        // leg damping doesn't fight the launch.
        ForceDetach(false);
        _settleTimer = 0f; // the launch itself is the intent

        foreach (var rb in RigBodies.Get(pr, ref _bodies).All)
            if (rb != null)
                rb.AddForce(awayDir * strength, ForceMode.VelocityChange);

        // For AirLatchWindow seconds, TryAttach can latch onto a wall flown into even with
        // AirLatch off.
        _airLatchTimer = AirLatchWindow;
        // Replaces the longer DropCooldown that ForceDetach just set, so a latch can come sooner
        // after a pounce.
        _cooldown = 0.15f;
        Main.Log.Msg($"Pounce! charge {charge:P0}, {strength:F1} m/s");
    }

    public static void ForceDetach(bool pushOff = false, float extraPush = 0f, bool calm = false)
    {
        if (!IsAttached)
            return;

        IsAttached = false;
        IsScuttling = false;
        IsLeaping = false;
        _strandedTimer = 0f;
        _cooldown = DropCooldown;
        _returningUpright = true;
        // Both grips must drop below GripOff before grip latching can attach again.
        _needGripRelease = true;
        _upVelocity = Vector3.zero;
        _committed = false;
        _leftAnchored = _rightAnchored = false;

        var pr = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig : null;
        if (pr != null)
        {
            var bodies = RigBodies.Get(pr, ref _bodies);

            // Kill the leg spin now and keep calming it until the player moves again.
            StopLegSpin(bodies, true);
            _settleTimer = SettleTime;

            var push = pushOff
                ? SurfaceUp * (CrawlSettings.DropPush.Value + extraPush)
                : Vector3.zero;
            // A calm drop removes 85% of the pelvis velocity from every body, added in the same
            // impulse as any push.
            var brake = calm
                ? -(bodies.Pelvis != null ? bodies.Pelvis.velocity : Vector3.zero) * 0.85f
                : Vector3.zero;
            if (push != Vector3.zero || brake != Vector3.zero)
                foreach (var rb in bodies.All)
                    if (rb != null)
                        rb.AddForce(brake + push, ForceMode.VelocityChange);
        }

        RestoreGravity();
        LegFriction.Disable(_friction);
    }

    public static void ResetState()
    {
        RestoreGravity();
        IsAttached = false;
        IsLeaping = false;
        SurfaceUp = Vector3.up;
        _hasDesiredRoot = false;
        _returningUpright = true; // keep easing off any tilt
        _cooldown = 0f;
        _strandedTimer = 0f;
        _airLatchTimer = 0f;
        _scuttleTimer = 0f;
        _leftAnchored = _rightAnchored = false;
        _haveLastProbe = false;
        _settleTimer = 0f;
        LegFriction.Disable(_friction);
        _bodies = null; // component references are about to go stale

        CrawlInput.Clear();
    }

    /// <summary>
    /// Only bodies recorded in _gravityDisabled are switched back on, and the record is emptied.
    /// </summary>
    private static void RestoreGravity()
    {
        foreach (var rb in _gravityDisabled.Values)
            if (rb != null)
                rb.useGravity = true;
        _gravityDisabled.Clear();
    }
}
