/*
 * Eases the surface-up vector and the playspace rotation toward their targets each step, and turns
 * the VR root about the head so the player's up follows the attached surface, then returns it to
 * world up after letting go. SmoothDirection is a damped spring whose velocity the caller keeps
 * between steps, and AlignPlayspace drives SmoothRotation and stores each result in _desiredRoot.
 * ReassertPlayspace restores that stored rotation while attached. The _returningUpright flag
 * carries the return to upright across steps after detaching.
 */
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Player = BoneLib.Player;

namespace XenoCrawler;

public static partial class SurfaceCrawler
{
    /// <summary>
    /// Critically damped spring using the same exp(-omega*dt) polynomial as Unity's SmoothDamp;
    /// velocity is read and written through ref, so the caller must keep it between calls and zero
    /// it when the target jumps.
    /// </summary>
    internal static Vector3 SmoothDirection(Vector3 current, Vector3 target, ref Vector3 velocity, float dt)
    {
        if (CrawlSettings.InstantSnap.Value)
        {
            // Zeroing velocity stops stale momentum from carrying over if snapping is later
            // switched off.
            velocity = Vector3.zero;
            return target.normalized;
        }

        // Half the configured transition time, floored at 0.02 s so omega stays bounded; e.g.
        // TransitionTime 0.4 gives 0.2 and omega 10, and with dt 0.02 x is 0.2 and exp is about
        // 1/1.221, roughly 0.819.
        var transition = Mathf.Max(0.02f, CrawlSettings.TransitionTime.Value * 0.5f);
        var omega = 2f / transition;
        var x = omega * dt;
        var exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);

        var change = current - target;
        var temp = (velocity + omega * change) * dt;
        velocity = (velocity - omega * temp) * exp;

        var output = target + (change + temp) * exp;

        // Near-opposite directions pass close to zero; rotate toward the target instead.
        if (output.sqrMagnitude < 0.04f)
        {
            // The spring's momentum is dropped and the turn is a fixed rate of pi/TransitionTime
            // radians per second (TransitionTime floored at 0.1); e.g. TransitionTime 1 turns 180
            // degrees in one second.
            velocity = Vector3.zero;
            return Vector3.RotateTowards(current, target,
                    Mathf.PI / Mathf.Max(0.1f, CrawlSettings.TransitionTime.Value) * dt,
                    0f)
                .normalized;
        }

        return output.normalized;
    }

    // Quaternion analogue of SmoothDirection for the playspace rotation; quicker while attached.
    internal static Quaternion SmoothRotation(Quaternion current, Quaternion target, float dt)
    {
        if (CrawlSettings.InstantSnap.Value)
            return target;

        var transition = Mathf.Max(0.02f,
            CrawlSettings.TransitionTime.Value * (IsAttached ? 0.3f : 0.45f));
        // 1 - exp(-dt/transition) keeps the easing frame-rate independent; with TransitionTime 0.5
        // while attached, transition is 0.15 s, and dt 0.02 closes about 12.5% of the remaining
        // angle.
        return Quaternion.Slerp(current, target, 1f - Mathf.Exp(-dt / transition));
    }

    // Turns the playspace around the head so its up follows the surface, and back upright after letting go.
    internal static void AlignPlayspace(OpenControllerRig rig, float dt)
    {
        var root = rig.vrRoot.transform;
        // Without a head the pivot is the root itself, so turning never shifts its position.
        var head = rig.m_head != null ? rig.m_head.transform : root;

        // Detached and not yet returning: the stored rotation is dropped, and a return only starts
        // once the tilt exceeds 2 degrees.
        if (!IsAttached && !_returningUpright)
        {
            _hasDesiredRoot = false;
            if (Vector3.Angle(root.up, Vector3.up) > 2f)
                _returningUpright = true;
            else
                return;
        }

        var current = root.rotation;
        var targetUp = IsAttached ? SurfaceUp : Vector3.up;
        // Shortest turn that brings root.up onto targetUp, applied on top of the current rotation
        // so the heading around up is kept.
        var target = Quaternion.FromToRotation(root.up, targetUp) * current;
        var next = SmoothRotation(current, target, dt);

        // Stick turning about SurfaceUp past a 0.2 deadzone; AngleAxis takes degrees, so TurnSpeed
        // is degrees per second at full stick.
        if (IsAttached && Mathf.Abs(CrawlInput.TurnStick.x) > 0.2f)
            next = Quaternion.AngleAxis(CrawlInput.TurnStick.x * CrawlSettings.TurnSpeed.Value * dt, SurfaceUp) * next;

        var delta = next * Quaternion.Inverse(current);
        var pivot = head.position;
        // Rotating the root's offset from the head by the same delta keeps the head fixed in the
        // world while the playspace turns around it.
        root.position = pivot + delta * (root.position - pivot);
        root.rotation = next;

        _desiredRoot = next;
        // Only an attached rotation is reasserted, so nothing fights the return to upright.
        _hasDesiredRoot = IsAttached;

        // Within 0.5 degrees the rotation is snapped exactly upright, which ends the return and
        // resets SurfaceUp.
        if (!IsAttached && Vector3.Angle(root.up, Vector3.up) < 0.5f)
        {
            root.rotation = Quaternion.FromToRotation(root.up, Vector3.up) * root.rotation;
            _returningUpright = false;
            SurfaceUp = Vector3.up;
        }
    }

    // Puts the playspace rotation back if something else changed it while attached.
    internal static void ReassertPlayspace(OpenControllerRig rig)
    {
        if (!_hasDesiredRoot || !IsAttached)
            return;

        var root = rig.vrRoot.transform;
        // The 0.5-degree tolerance leaves tiny drift alone and only overwrites larger changes.
        if (Quaternion.Angle(root.rotation, _desiredRoot) > 0.5f)
            root.rotation = _desiredRoot;
    }
}
