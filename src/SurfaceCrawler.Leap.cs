using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace XenoCrawler;

public static partial class SurfaceCrawler
{
    // Surface leap: while attached, jump toward the wall or ceiling the head is aimed at and latch onto it
    // a few metres away - no need to come down to a floor.
    public static bool IsLeaping { get; private set; }
    private const float LeapMinAngle = 25f; // surface must turn this far from where we're stood to count as a jump
    private const float LeapMinDistance = 1.2f; // the same surface this close already is where you're standing
    private const float LeapGain = 3f;        // 1/s: velocity toward the landing point per metre of distance
    private const float LeapMaxAccel = 60f;   // m/s^2
    private const float LeapArrive = 0.3f;    // landed if the body is this close to the landing point

    private static Vector3 _leapNormal;
    private static Vector3 _leapPoint;
    private static Vector3 _leapDest;
    private static float _leapTime;
    private static float _leapMaxTime;
    private static float _leapRest;
    private static bool _leapTurns;

    // Gravity is off during a leap - the leap commands the arc.
    public static bool OffSurface => IsLeaping || AmbushGrab.Hanging;
    /// <summary>
    /// During a leap no surface gravity is applied; ApplyLeap steers the arc instead.
    /// </summary>
    public static float GravityScale => IsLeaping ? 0f : AmbushGrab.GravityScale;

    private static void TryStartLeap(RigManager rm, PhysicsRig pr)
    {
        if (IsLeaping || AmbushGrab.Engaged)
            return;

        var head = pr.m_head;
        var pelvisBody = pr.torso != null ? pr.torso.rbPelvis : null;
        if (head == null || pelvisBody == null)
            return;

        var range = CrawlSettings.LeapRange.Value;
        // A sphere of radius 0.1 along the head's facing, up to LeapRange.
        if (!Physics.SphereCast(head.position, 0.1f, head.forward, out var hit, range,
                SurfaceMask, QueryTriggerInteraction.Ignore) || hit.collider == null ||
            hit.collider.transform.IsChildOf(rm.transform))
        {
            ServerPolicy.Notify("XenoCrawler", "No wall or ceiling there to leap to.", BoneLib.Notifications.NotificationType.Information);
            return; // nothing to leap to - aim wider or get closer
        }

        // Moving bodies are rejected without a notice.
        if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
            return;

        var surfaceNormal = hit.normal;
        // Surfaces within about 46° of level are floors.
        if (Vector3.Dot(surfaceNormal, Vector3.up) > 0.7f)
        {
            ServerPolicy.Notify("XenoCrawler", "That's the floor - tap A to drop.", BoneLib.Notifications.NotificationType.Information);
            return; // that's a floor you drop to, not a leap
        }

        // If the surface is the one we're on and it's right there, nothing to do.
        if (Vector3.Angle(surfaceNormal, SurfaceUp) < LeapMinAngle && hit.distance < LeapMinDistance)
            return;

        // Land at the same height above the new surface as the body holds above the current one.
        _leapRest = Mathf.Clamp(Vector3.Dot(pelvisBody.worldCenterOfMass - SurfacePoint, SurfaceUp), 0.25f, 0.9f);
        _leapNormal = surfaceNormal;
        _leapPoint = hit.point;
        _leapDest = hit.point + surfaceNormal * _leapRest;
        _leapTime = 0f;
        // Only turning leaps may end by reaching landing height above the new plane.
        _leapTurns = Vector3.Angle(surfaceNormal, SurfaceUp) >= LeapMinAngle;
        // Travel time plus 1.5 s, with speed floored at 0.5 m/s. For example, 6 m at 4 m/s gives
        // 3.0 s.
        _leapMaxTime = Vector3.Distance(pelvisBody.worldCenterOfMass, _leapDest) /
                       Mathf.Max(0.5f, CrawlSettings.LeapSpeed.Value) + 1.5f;
        // A leap replaces any corner commit.
        _committed = false;
        IsLeaping = true;
        Main.Log.Msg($"Surface leap: to {surfaceNormal} ({hit.distance:F1} m)");
    }

    private static void UpdateLeap(PhysicsRig pr, float dt)
    {
        _leapTime += dt;
        _lostTimer = 0f;

        SurfacePoint = _leapPoint;
        _filteredTarget = Vector3.Slerp(_filteredTarget, _leapNormal, 1f - Mathf.Exp(-dt / TargetFilterTime))
            .normalized;
        SurfaceUp = SmoothDirection(SurfaceUp, _filteredTarget, ref _upVelocity, dt);

        var pelvisBody = pr.torso != null ? pr.torso.rbPelvis : null;
        if (pelvisBody == null)
        {
            EndLeap();
            return;
        }

        // Arrived, or (on a turning leap) already as close to the new surface as the landing height, or out of time.
        var com = pelvisBody.worldCenterOfMass;
        // A leap ends within 0.3 m of the destination, within landing height plus 0.1 of the new
        // plane on a turning leap, or after the time limit.
        if ((com - _leapDest).magnitude < LeapArrive
            || (_leapTurns && Vector3.Dot(com - _leapPoint, _leapNormal) < _leapRest + 0.1f)
            || _leapTime > _leapMaxTime)
            EndLeap();
    }

    private static void EndLeap()
    {
        if (!IsLeaping)
            return;

        // The player stays attached after a leap. The leap normal becomes the grace normal and is
        // held for AttachGraceTime.
        IsLeaping = false;
        _attachNormal = _leapNormal;
        _attachedTime = 0f; // fresh grace while surface probes re-acquire around the new body position
        _filteredTarget = _leapNormal;
    }

    private static void ApplyLeap(RigBodies? bodies)
    {
        if (bodies == null || bodies.Pelvis == null)
            return;
        var pelvis = bodies.Pelvis;

        // Steer toward the landing point, capped at the configured leap speed.
        var velocityError = Vector3.ClampMagnitude((_leapDest - pelvis.worldCenterOfMass) * LeapGain, CrawlSettings.LeapSpeed.Value) - pelvis.velocity;
        // The error is multiplied by 8 and the result capped at 60 m/s².
        var correction = Vector3.ClampMagnitude(velocityError * 8f, LeapMaxAccel);

        // Cancel gravity on the bodies that still use it.
        var gravity = Physics.gravity;
        // Hands are left free. Only bodies that still have useGravity on get gravity cancelled.
        foreach (var rb in bodies.All)
            if (rb != null && !bodies.IsHand(rb))
                rb.AddForce(correction + (rb.useGravity ? -gravity : Vector3.zero), ForceMode.Acceleration);
    }
}
