using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;
using BoneLib;
using BoneLib.Notifications;

namespace XenoCrawler;

/// <summary>
/// The headbite strike. Fired by the bite button, by pulling both triggers, or by a quick
/// forward thrust of the head, depending on the input mode; it kills the nearest NPC or permitted
/// remote player in front of the head.
/// </summary>
public static class Headbite
{
    /// <summary>
    /// A head faster than 8 m/s is treated as a teleport and never counts as a thrust.
    /// </summary>
    private const float MaxPlausibleSpeed = 8f;
    /// <summary>
    /// The forward speed must stay above ThrustSpeed for 0.02 s of consecutive frames.
    /// </summary>
    private const float ThrustHold = 0.02f;
    // How long a headbite stays armed waiting for its target's body to be locally owned.
    private const float PendingKillTimeout = 1.5f;

    // Thrust detection state + bite cooldown.
    private static Vector3 _lastHead;
    private static bool _haveLast;
    private static float _thrustTime;
    private static float _cooldown;
    // Right after a grab engages, strikes are suppressed for a short grace window.
    private static float _grabGrace;
    private static bool _wasEngaged;
    private const float GrabGrace = 1.0f;

    /// <summary>Both triggers held last frame; a bite fires only on the frame both become pulled.</summary>
    private static bool _prevBothTriggers;

    private static bool RisingTriggerBite()
    {
        bool both = CrawlInput.LeftTrigger && CrawlInput.RightTrigger;
        bool fire = both && !_prevBothTriggers;
        // This is updated on every call, so the triggers must be released before another pull can
        // fire.
        _prevBothTriggers = both;
        if (!fire) { return false; }
        return HandFreeForBite(BoneLib.Player.LeftHand, true)
               && HandFreeForBite(BoneLib.Player.RightHand, false);
    }

    // One button press: in B/Y mode any press bites; otherwise the pressing hand must be free.
    private static bool PressedBite()
    {
        if (!CrawlInput.ConsumeBitePress(out var leftPressed, out var rightPressed)) { return false; }
        if (CrawlSettings.BiteButton.Value == BiteButtonMode.BOrY) { return true; }
        return (leftPressed && HandFreeForBite(BoneLib.Player.LeftHand, true))
            || (rightPressed && HandFreeForBite(BoneLib.Player.RightHand, false));
    }

    /// <summary>
    /// A null hand, or one engaged in an ambush grab, counts as free, so holding prey never blocks
    /// the bite.
    /// </summary>
    private static bool HandFreeForBite(Hand hand, bool left) =>
        hand == null || AmbushGrab.IsEngaged(left) || BoneLib.Player.GetObjectInHand(hand) == null;

    public static bool CanBite =>
        CrawlSettings.HeadbiteEnabled.Value                      // the Setup toggle for the xeno headbite itself
        && ServerPolicy.HeadbiteAllowed
        && BoneLib.Player.RigManager != null;

    public static void Update(float dt)
    {
        // The timers count down even on frames with no headset.
        if (_cooldown > 0f) { _cooldown -= dt; }
        if (_grabGrace > 0f) { _grabGrace -= dt; }
        ProcessPendingKills();
        // The grace window opens on the engage edge.
        bool engaged = AmbushGrab.IsEngaged(true) || AmbushGrab.IsEngaged(false);
        if (engaged && !_wasEngaged) { _grabGrace = GrabGrace; }
        _wasEngaged = engaged;

        // The press is consumed every frame, even without a head or permission, so a press is
        // never carried over to a later frame.
        bool pressed = PressedBite();
        var controllerRig = BoneLib.Player.ControllerRig;
        var head = controllerRig != null && controllerRig.headset != null ? controllerRig.headset.transform : null;
        if (head == null) { _haveLast = false; return; }

        if (pressed && CanBite)
        {
            // Recording the head here keeps the next thrust velocity from spanning the button
            // frame. A press during cooldown is swallowed, and the thrust check is skipped that
            // frame.
            _lastHead = head.position;
            _haveLast = true;
            if (_cooldown > 0f) { return; }
            _thrustTime = 0f;
            _cooldown = CrawlSettings.BiteCooldown.Value;
            Strike(head);
            return;
        }

        // Head velocity needs a previous position; the first frame only records it.
        Vector3 pos = head.position;
        // On a zero dt, the position is recorded and the division is avoided.
        if (!_haveLast || dt <= 0f) { _lastHead = pos; _haveLast = true; return; }
        var mode = CrawlSettings.BiteInput.Value;
        if (mode is BiteInputMode.TriggerPull or BiteInputMode.TriggersOrThrust)
        {
            if (RisingTriggerBite() && CanBite)
            {
                if (_cooldown > 0f) { return; }
                _thrustTime = 0f;
                _cooldown = CrawlSettings.BiteCooldown.Value;
                _lastHead = pos;
                Strike(head);
                return;
            }
        }

        // For example, 0.05 m in 0.0125 s gives 4 m/s.
        Vector3 headVel = (pos - _lastHead) / dt;
        _lastHead = pos;
        if (mode == BiteInputMode.TriggerPull) { _thrustTime = 0f; return; }
        if (headVel.magnitude > MaxPlausibleSpeed) { _thrustTime = 0f; return; }   // a teleport, not a thrust

        var physRig = BoneLib.Player.RigManager.physicsRig;
        Vector3 bodyVel = physRig != null && physRig.torso != null && physRig.torso.rbPelvis != null
            ? physRig.torso.rbPelvis.velocity : Vector3.zero;
        // Subtracting the body's velocity means only head motion relative to the body, along the
        // look direction, counts. Simply crawling forward does not.
        float forward = Vector3.Dot(headVel - bodyVel, head.forward);
        if (!CanBite) { _thrustTime = 0f; return; }
        _thrustTime = forward > CrawlSettings.ThrustSpeed.Value ? _thrustTime + dt : 0f;
        if (_thrustTime < ThrustHold || _cooldown > 0f) { return; }
        _thrustTime = 0f;
        _cooldown = CrawlSettings.BiteCooldown.Value;
        Strike(head);
    }

    private static void Strike(Transform head)
    {
        // Callers have already started the cooldown, so a strike suppressed by the grace window
        // still costs a cooldown but no stamina.
        if (_grabGrace > 0f) { return; }                // just grabbed - do NOT strike yet
        // Stamina is paid and the bite broadcast before any target search, so a miss still costs
        // and still shows.
        if (!Stamina.TrySpend(CrawlSettings.BiteStaminaCost.Value))
        {
            ServerPolicy.Notify("XenoCrawler", "Too tired to bite.", NotificationType.Warning);
            return;
        }
        Vector3 origin = head.position;
        Vector3 dir = head.forward;
        Main.BroadcastBite(origin, dir);
        if (!FindTarget(origin, dir, out var target, out bool isPlayer, out byte playerId)) { return; }
        if (isPlayer)
        {
            Main.SendLethalBite(playerId, origin, dir);
            Main.Log.Msg("Headbite: player " + playerId);
        }
        else { KillNpc(target); }
    }

    // Picks the closest NPC (or permitted remote player) in front of the head, ignoring our own rig.
    // A body already held near the jaws wins outright.
    private static bool FindTarget(Vector3 origin, Vector3 dir, out Collider target, out bool isPlayer,
                                   out byte playerId)
    {
        target = null; isPlayer = false; playerId = 0;
        var rig = BoneLib.Player.RigManager;
        float reach = CrawlSettings.BiteReach.Value;
        float best = float.MaxValue;
        bool playerBiteAllowed = Main.FusionPresent && ServerPolicy.HeadbiteAllowed;
        // A held body within twice the reach wins. A held player, when player bites are off, falls
        // through to the normal search.
        if (AmbushGrab.HeldNear(origin, reach * 2f, out target, out isPlayer, out playerId))
        {
            if (!isPlayer || playerBiteAllowed) { return true; }
            target = null; isPlayer = false; playerId = 0;
        }
        // For example, reach 1 puts the centre 0.5 m ahead with radius 0.6, spanning 0.1 m behind
        // to 1.1 m ahead. The reach and angle tests then trim this.
        foreach (var col in Physics.OverlapSphere(origin + dir * (reach * 0.5f), reach * 0.6f, -1, QueryTriggerInteraction.Ignore))
        {
            if (col == null || col.attachedRigidbody == null) { continue; }        // limbs are dynamic bodies - static geometry carries no rigidbody
            if (col.transform.IsChildOf(rig.transform)) { continue; }              // our own rig
            var toCol = col.ClosestPoint(origin) - origin;                         // the part nearest the jaws
            float distance = toCol.magnitude;
            if (distance > reach) { continue; }
            // A dot product of 0.5 means within 60° of the head's forward. Within 5 cm the
            // direction is unreliable, so the angle test is skipped.
            if (distance > 0.05f && Vector3.Dot(toCol / distance, dir) < 0.5f)     // roughly where the head points, never behind it
            { continue; }
            // The NPC test comes first. A collider under an AIBrain is never treated as a player.
            bool npcBrain = col.GetComponentInParent<AIBrain>() != null;
            bool remotePlayer = false;
            byte id = 0;
            if (!npcBrain && playerBiteAllowed)
            {
                var hitRig = col.GetComponentInParent<RigManager>();
                remotePlayer = hitRig != null && hitRig != rig && Main.TryGetPlayerId(hitRig, out id);
            }
            if ((npcBrain || remotePlayer) && distance < best)
            { best = distance; target = col; isPlayer = remotePlayer; playerId = id; }
        }
        return target != null;
    }

    private struct PendingKill
    {
        public PuppetMaster Puppet;
        public Rigidbody Body;
        public float Until;
    }

    // Kills waiting for their body to become locally owned.
    private static readonly List<PendingKill> _pending = new List<PendingKill>();

    private static void KillNpc(Collider col)
    {
        var puppet = col.GetComponentInParent<PuppetMaster>();
        if (puppet == null)
        {
            var brain = col.GetComponentInParent<AIBrain>();
            if (brain != null) { puppet = brain.GetComponentInChildren<PuppetMaster>(); }
        }
        if (puppet == null) { Main.Log.Warning("Headbite: couldn't find the NPC's PuppetMaster."); return; }

        Main.Log.Msg("Headbite: " + puppet.name);
        // Offline - kill locally. In a server only the body's owner may kill it, so take ownership and
        // retry each tick (ProcessPendingKills) until it is ours or the wait times out.
        if (!Main.FusionPresent || !Main.IsInServer)
        {
            puppet.Kill();
            return;
        }
        // Ownership is requested first, and the kill is then queued until the body is ours.
        Main.TryTakeOwnership(col.attachedRigidbody);
        _pending.Add(new PendingKill
        {
            Puppet = puppet,
            Body = col.attachedRigidbody,
            Until = Time.time + PendingKillTimeout,
        });
        ProcessPendingKills();   // a body we already own dies this frame
    }

    // Retries each pending kill once per tick; dropped once killed, or on timeout.
    private static void ProcessPendingKills()
    {
        // Iterating backwards lets RemoveAt run without skipping entries.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            var p = _pending[i];
            // A destroyed PuppetMaster compares equal to null and is dropped, as is any kill older
            // than 1.5 s.
            if (p.Puppet == null || Time.time > p.Until) { _pending.RemoveAt(i); continue; }
            if (!Main.IsOwnedLocally(p.Body)) { continue; }   // not ours yet - re-check next tick
            try { p.Puppet.Kill(); } catch (System.Exception ex) { Main.Log.Warning("Headbite kill failed: " + ex.Message); }
            // The entry is removed even if Kill threw, so a failed kill is not retried.
            _pending.RemoveAt(i);
        }
    }

    public static void ResetState()
    {
        _haveLast = false;
        _thrustTime = 0f;
        _cooldown = 0f;
        _prevBothTriggers = false;
        _grabGrace = 0f;
        _wasEngaged = false;
        _pending.Clear();
    }
}
