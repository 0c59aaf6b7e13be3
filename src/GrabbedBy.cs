using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace XenoCrawler;

/// <summary>
/// Being held by another player's crawler. While the grabber keeps sending its carry state, the local
/// body is carried as one toward the grabber's target (<see cref="AmbushGrab.WholeBodyCarry"/>). The grab
/// is let go when the messages stop, when the grabber releases, when the server disallows it, when the
/// body is pulled too far from the target, or when the body moves dangerously fast.
/// </summary>
public static class GrabbedBy
{
    /// <summary>
    /// A grab is dropped when no carry message arrives for 0.4 s. After the current grabber has
    /// been silent that long, another crawler may take over.
    /// </summary>
    private const float Timeout = 0.4f;
    private const float MaxStiffness = 200f;
    private const float MaxPullDistance = 2.5f;
    private const float MaxSafeSpeed = 12f;

    private static readonly List<Collider> _mine = new List<Collider>();
    private static readonly List<Collider> _theirs = new List<Collider>();

    /// <summary>True while another player's crawler holds us.</summary>
    public static bool IsGrabbed => _active;

    private static bool _active;
    private static byte _grabber;
    private static Vector3 _target;
    private static float _strength;
    private static float _lastHeard;

    private static CollisionGuard.Token _guard;
    private static RigBodies _bodies;

    /// <summary>Called from the network message with the sender's current carry state.</summary>
    internal static void Receive(byte sender, bool active, Vector3 target, float strength)
    {
        // This is computed before the release check, so a release from the grabber is still
        // honoured after grabbing has been disallowed.
        bool allowed = ServerPolicy.PlayerGrabAllowed && CrawlSettings.CanBeGrabbed.Value;
        if (!active)
        {
            // Only the current grabber can release. A release message from any other sender is
            // ignored.
            if (_active && sender == _grabber) { Release(); }
            return;
        }
        if (!allowed) { return; }
        // A nonfinite arrival could drive a body to an invalid position.
        if (!IsFinite(target) || float.IsNaN(strength) || float.IsInfinity(strength)) { return; }
        // While the current grabber is still sending, other crawlers are turned away.
        if (_active && sender != _grabber && Time.time - _lastHeard < Timeout) { return; } // one crawler at a time
        // Collision ignoring is rebuilt only for a new grab or a change of grabber, not for every
        // message.
        if (!_active || sender != _grabber)
        {
            // The warning is shown only on a fresh grab, not when one grabber takes over from
            // another.
            if (!_active) { ServerPolicy.Notify("XenoCrawler", "A Xenomorph has grabbed you!", NotificationType.Warning); }
            IgnoreGrabber(sender);
        }
        _active = true;
        _grabber = sender;
        _target = target;
        // The strength is clamped to 0..200. A negative value becomes 0, which makes the carry
        // unbound.
        _strength = Mathf.Clamp(strength, 0f, MaxStiffness);
        _lastHeard = Time.time;
    }

    // Only one grabber is ignored at a time, so drop whatever the previous grabber left.
    private static void IgnoreGrabber(byte sender)
    {
        CollisionGuard.Release(_guard);
        _guard = null;
        var mine = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig : null;
        // If either rig is missing, the grab still goes ahead, just without collision ignoring.
        // The previous guard has already been released above.
        if (mine == null || !Main.TryGetPlayerRig(sender, out var theirs) || theirs == null) { return; }
        CollisionGuard.CollectRig(mine, _mine);
        CollisionGuard.CollectRig(theirs.physicsRig, _theirs);
        _guard = CollisionGuard.Acquire(_mine, _theirs);
    }

    /// <summary>Called from the physics tick: carries the whole body toward the grabber's target
    /// (<see cref="AmbushGrab.WholeBodyCarry"/>). Abandoned if the grab went stale or became unsafe.</summary>
    public static void FixedTick(float dt)
    {
        if (!_active) { return; }
        if (Time.time - _lastHeard > Timeout || !ServerPolicy.PlayerGrabAllowed || !CrawlSettings.CanBeGrabbed.Value)
        {
            Release();
            return;
        }
        var rig = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig : null;
        var pelvis = rig != null && rig.torso != null ? rig.torso.rbPelvis : null;
        if (pelvis == null) { return; }                                    // between rigs - skip this frame, keep the grab
        // Speeds over 12 m/s release the grab. Before that, every body is capped at 2 m/s and any
        // nonfinite velocity is zeroed, so the player is not let go mid-fling.
        if (!IsFinite(pelvis.position) || !IsFinite(pelvis.velocity) || pelvis.velocity.magnitude > MaxSafeSpeed)
        {
            Main.Log.Warning("Grabbed: body moving too fast - releasing to keep you safe.");
            foreach (var rb in RigBodies.Get(rig, ref _bodies).All)
            {
                if (rb != null && !rb.isKinematic)
                { rb.velocity = Vector3.ClampMagnitude(IsFinite(rb.velocity) ? rb.velocity : Vector3.zero, 2f); }
            }
            Release();
            return;
        }
        // A bound carry that has lost the body by more than the pull distance is let go.
        bool bound = _strength > 0f;
        // For example, a target 3 m from the centre of mass exceeds 2.5 m and ends the grab.
        if (bound && (_target - pelvis.worldCenterOfMass).magnitude > MaxPullDistance)
        {
            Release();
            return;
        }
        AmbushGrab.WholeBodyCarry(RigBodies.Get(rig, ref _bodies).All, pelvis, _target, _strength,
                                  bound ? 1f : 0f, 1f, Vector3.zero, 0f);
    }

    private static bool IsFinite(Vector3 v) =>
        !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
        !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

    public static void Release()
    {
        // The notification only fires if we were held. Calling this while not grabbed just clears
        // the guard.
        if (_active) { ServerPolicy.Notify("XenoCrawler", "You broke free.", NotificationType.Success); }
        _active = false;
        CollisionGuard.Release(_guard);
        _guard = null;
    }

    /// <summary>
    /// Unlike Release, this sends no notification and does not call CollisionGuard.Release. It also
    /// drops the cached body list.
    /// </summary>
    public static void ResetState()
    {
        _active = false;
        _guard = null;
        _bodies = null;
    }
}
