/*
 * Helps an attached crawler haul itself along with its hands by pulling every rig body toward
 * where the gripping hands hold. HandAssist gives each hand's offset from its controller to a
 * world grip or a surface anchor, and keeps that hand's anchor state in the ref flag and point
 * that live across steps. ApplyHandOverHand sums both offsets, scales them by HandPullStrength and
 * caps them at MaxAssistAccel.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Player = BoneLib.Player;

namespace XenoCrawler;

public static partial class SurfaceCrawler
{
    // Hand-over-hand: gripping hands anchored on a surface pull the body toward them.
    private static void ApplyHandOverHand(PhysicsRig pr, float dt)
    {
        if (!CrawlSettings.HandOverHand.Value)
            return;

        if (OffSurface)
        {
            _leftAnchored = _rightAnchored = false;
            return;
        }

        if ((pr.torso != null ? pr.torso.rbPelvis : null) == null)
            return;

        var pull = Vector3.zero;
        // The ref fields persist the anchor across steps, so a hand stays anchored at the spot it
        // first touched.
        pull += HandAssist(Player.LeftHand, Player.LeftController, CrawlInput.LeftGrip, ref _leftAnchored, ref _leftAnchor);
        pull += HandAssist(Player.RightHand, Player.RightController, CrawlInput.RightGrip, ref _rightAnchored, ref _rightAnchor);
        if (pull == Vector3.zero)
            return;

        // E.g. offsets summing to 0.5 m with strength 20 give 10 m/s^2, while 2 m would give 40,
        // capped to 25.
        pull = Vector3.ClampMagnitude(pull * CrawlSettings.HandPullStrength.Value, MaxAssistAccel);
        foreach (var rb in RigBodies.Get(pr, ref _bodies).All)
            if (rb != null)
                rb.AddForce(pull, ForceMode.Acceleration);
    }

    // Offset from the controller to where the hand holds (a world grip) or where it was anchored on a surface.
    private static Vector3 HandAssist(Hand? hand, BaseController? controller, float grip, ref bool anchored, ref Vector3 anchor)
    {
        if (hand == null || controller == null)
        {
            anchored = false;
            return Vector3.zero;
        }

        // A hand engaged by the ambush grab contributes nothing and loses its anchor.
        if (AmbushGrab.IsEngaged(hand == Player.LeftHand))
        {
            anchored = false;
            return Vector3.zero;
        }

        var controllerPos = controller.transform.position;
        if (IsWorldGrip(hand))
        {
            anchored = false;
            // A world grip pulls by how far the held hand trails its controller.
            return hand.transform.position - controllerPos;
        }

        // Needs grip above GripOn and an empty hand; otherwise the anchor is cleared so the next
        // grip anchors afresh.
        if (!(grip > GripOn && Player.GetObjectInHand(hand) == null))
        {
            anchored = false;
            return Vector3.zero;
        }

        if (!anchored)
        {
            var handPos = hand.transform.position;
            // A new anchor is set only where a ProbeRadius sphere at the hand overlaps surface
            // layers, and it then stays put until the grip ends.
            if (!Physics.CheckSphere(handPos, ProbeRadius, SurfaceMask, QueryTriggerInteraction.Ignore))
                return Vector3.zero;

            anchored = true;
            anchor = handPos;
        }

        if (CrawlSettings.DebugRays.Value)
            DebugRays.Queue(anchor, controllerPos - anchor, (controllerPos - anchor).magnitude, DebugRays.Normal);

        return anchor - controllerPos;
    }
}
