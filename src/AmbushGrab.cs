using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;

namespace XenoCrawler;

public static class AmbushGrab
{
    /// <summary>
    /// Grip hysteresis: a press counts only when the grip crosses 0.6 upward, and a grip-driven
    /// hold lets go only below 0.3. Readings in between keep the current state.
    /// </summary>
    private const float GripOn = 0.6f, GripOff = 0.3f;
    private const float AimAngle = 40f, AimFreeDistance = 0.5f;
    private const float DescendTimeout = 8f;
    private const float NativeGrace = 0.3f;
    private const float SoftBreak = 1f, SendInterval = 0.05f;
    private const float RefreshInterval = 1f;
    private const float RegripRange = 0.3f, RegripMemory = 3f;

    private static Transform _lastVictim;

    /// <summary>
    /// Cone half-angle for the grab button's search, measured from the surface normal, in degrees.
    /// </summary>
    private const float BelowAngle = 70f;
    private const float BelowRangeExtra = 1f;

    private const float ConfirmWindow = 1.2f;
    private const float MaxHoldOffset = 1.2f;
    private const float RetryInterval = 0.3f;
    /// <summary>
    /// Gap at which a modded player's hold settles as a soft hold without waiting.
    /// </summary>
    private const float TouchGap = 0.02f;

    private const float HandRadius = 0.06f;

    // Hang spring: critically damped, with its acceleration capped.
    private const float HangStiffness = 50f;
    private const float HangMaxAccel = 25f;

    // Descend speed per metre of vertical gap between the hand and its contact point.
    private const float DescendGain = 2.5f;

    // How hard the descend speed is tracked.
    private const float VelocityGain = 6f;

    // Planar assist while reaching: nudges the crawler sideways toward the contact,
    // up to a speed, and not too far from where the hang started.
    private const float PlanarAssist = 1f;
    private const float PlanarAssistSpeed = 0.5f;
    private const float PlanarAssistMax = 0.6f;

    // Holding in place: brakes planar motion, and pulls back toward the anchor so
    // the crawler doesn't slide off while dangling.
    private const float PlanarHoldStiffness = 20f;

    // Gravity is handed back in over a moment when the victim lets go.
    private const float RiseGravityRamp = 0.8f;
    private const float RiseTimeout = 2.5f;
    private const float RiseDone = 0.08f;

    /// <summary>
    /// None means gravity runs as normal. Active holds the crawler on the hang spring with gravity
    /// off. Rising hands gravity back while the spring returns to rest.
    /// </summary>
    private enum HangState { None, Active, Rising }
    private static HangState _hang = HangState.None;
    private static Vector3 _planePoint, _planeUp;
    private static float _restHeight, _holdHeight, _riseTime, _holdTime;
    private static Vector3 _hangStart, _planarAnchor;
    private static bool _atMaxDepth;

    private const float RiseWithVictimDelay = 0.6f;

    private const float CarryMaxAccel = 40f;

    private enum Phase { None, Descend, Hold }
    private enum ScoreMode { Nearest, Below }

    private struct Target
    {
        public Collider Collider;
        public Vector3 Point;
        public Component Brain;
        public RigManager Rig;
        public bool IsPlayer;
        public byte PlayerId;
    }

    private class Hold
    {
        public Phase Phase;
        public Hand Hand;
        public float Time, PrevGrip;

        public Transform Root;
        public Component Brain;      // AIBrain the target belongs to
        public RigManager Rig;       // victim's rig, when it's a player
        public bool IsPlayer;
        public byte TargetId;
        public bool TargetHasMod;    // confirmed once: skip native-grab probing on their hand
        public float RefreshTimer;
        public Rigidbody Part;       // rigidbody of the limb (the native grab point)
        public Vector3 ContactPoint; // where the hand's grip surface will sit
        public Vector3 Offset;
        public bool Native;          // true once the game has the limb in its hand grip
        public float SendTimer;
        public CollisionGuard.Token Guard;
        public bool ByButton;        // taken by the grab button (controllers carry this)

        // Whether the hold is settled: by the game's grip, or as a soft hold
        public bool Confirmed;
        public float RetryTimer;
        public GameObject Rejected;  // unrelated native grip - don't re-adopt every frame
        public bool Adopted;         // holding the game's own grip - don't shed it

        public readonly List<Collider> Colliders = new();
        public readonly List<Rigidbody> Body = new();
    }

    private static readonly Hold _left = new(), _right = new();

    public static bool IsEngaged(bool left) => (left ? _left : _right).Phase != Phase.None;
    public static bool Engaged => _left.Phase != Phase.None || _right.Phase != Phase.None || Hanging;

    public static bool Hanging => _hang != HangState.None;

    private static bool Reaching(Hold h) =>
        h.Phase == Phase.Descend || (h.Phase == Phase.Hold && !h.Confirmed);

    private static bool AnyConfirmed =>
        (_left.Phase == Phase.Hold && _left.Confirmed) || (_right.Phase == Phase.Hold && _right.Confirmed);

    private static bool HoldingPlayer =>
        (_left.Phase != Phase.None && _left.IsPlayer) || (_right.Phase != Phase.None && _right.IsPlayer);

    public static bool SteersPlanar => Reaching(_left) || Reaching(_right);

    /// <summary>
    /// Rising ramps linearly. For example, 0.4 s into the rise gives 0.4 / 0.8 = 0.5.
    /// </summary>
    public static float GravityScale => _hang switch
    {
        HangState.Active => 0f,
        HangState.Rising => Mathf.Clamp01(_riseTime / RiseGravityRamp),
        _ => 1f,
    };

    /// <summary>
    /// Only confirmed holds count. The search starts at maxDist, so a contact exactly at maxDist
    /// still qualifies. On equal distance the right hand's result replaces the left's.
    /// </summary>
    public static bool HeldNear(Vector3 p, float maxDist, out Collider col, out bool isPlayer, out byte playerId)
    {
        col = null;
        isPlayer = false;
        playerId = 0;
        float best = maxDist;
        foreach (var h in new[] { _left, _right })
        {
            if (h.Phase != Phase.Hold || !h.Confirmed)
                continue;
            if (NearestContact(h, p, out var c, out _, out var dist) && dist <= best)
            {
                best = dist;
                col = c;
                isPlayer = h.IsPlayer;
                playerId = h.TargetId;
            }
        }
        return col != null;
    }

    /// <summary>Grabbable by this hand, in its own grip range.</summary>
    public static bool TargetNear(Hand hand)
    {
        if (hand == null || !CrawlSettings.AmbushGrab.Value)
            return false;
        return FindTarget(hand, out _);
    }

    /// <summary>
    /// A surface whose normal is within 60° of straight down counts as a ceiling.
    /// </summary>
    private static bool OnCeiling => SurfaceCrawler.IsAttached && Vector3.Dot(SurfaceCrawler.SurfaceUp, Vector3.down) > 0.5f;

    // Walls count too, when Grab From Walls is on - anywhere long enough to hang
    // on. Not technical ground: no chasm to hang over.
    private static bool OnGrabSurface => OnCeiling ||
        (CrawlSettings.GrabFromWalls.Value && SurfaceCrawler.IsAttached &&
         Vector3.Dot(SurfaceCrawler.SurfaceUp, Vector3.up) < 0.7f);

    public static void FixedTick(float dt)
    {
        bool can = OnGrabSurface &&
                   CrawlSettings.AmbushGrab.Value && ServerPolicy.AmbushGrabAllowed &&
                   !SurfaceCrawler.IsLeaping;

        // The press is consumed before the mode check, so presses made while the button is Off are
        // dropped instead of queued. The button runs before the hand ticks, so a grab it starts
        // gets its first descend update in this same step.
        if (CrawlInput.ConsumeGrabPress() && CrawlSettings.GrabButton.Value != GrabButtonMode.Off)
            OnGrabButton(can);

        Tick(_left, Player.LeftHand, CrawlInput.LeftGrip, can, dt);
        Tick(_right, Player.RightHand, CrawlInput.RightGrip, can, dt);
        // The dangle ends with the surface it hangs from.
        if (!SurfaceCrawler.IsAttached)
            _hang = HangState.None;
        CollisionGuard.FixedTick(dt);
    }

    private static void Tick(Hold h, Hand hand, float grip, bool can, float dt)
    {
        // PrevGrip updates on every tick, engaged or not. A grip held through a hold can't
        // register as a fresh press afterwards.
        bool pressed = grip > GripOn && h.PrevGrip <= GripOn;
        h.PrevGrip = grip;

        if (h.Phase != Phase.None)
        {
            // Released from the grip (or away from the ceiling) lets go - but the
            // grip button holds on until tapped again.
            if (!can || (!h.ByButton && grip < GripOff) || hand == null)
                Release(h);
            else if (h.Phase == Phase.Descend)
                UpdateDescend(h, hand, dt);
            else
                UpdateHold(h, hand, dt);
            return;
        }

        if (!can || hand == null)
            return;

        var held = Player.GetObjectInHand(hand);
        if (held != null)
        {
            // Something in that hand. If the game has already taken one of their
            // limbs into its own grip, start tracking it.
            if (grip > GripOff && held != h.Rejected && !TryAdopt(h, hand, held))
                h.Rejected = held;
            return;
        }
        // Empty hand: forget the rejection, so the same object can be adopted if grabbed again.
        h.Rejected = null;

        // Descends on a grip *press* near them - then tracks until released.
        if (!pressed || !FindTarget(hand, out var t))
            return;
        // Pressed while the other hand is already holding this same target,
        // or right on it: a wrap-up, not a new grab - ride it out.
        if (IsWrapUp(h, hand, t))
            return;
        Begin(h, hand, t);
    }

    /// <summary>A press that's really a wrap-up of what's already held: the target is
    /// part of what the other hand holds, the victim just let go of, or already
    /// within reach of this hand.</summary>
    private static bool IsWrapUp(Hold h, Hand hand, Target t)
    {
        var part = t.Collider.transform;
        var other = ReferenceEquals(h, _left) ? _right : _left;
        if (other.Phase == Phase.Hold && other.Root != null && part.IsChildOf(other.Root))
            return true;

        // Just let go of this very body (within the memory window): don't start
        // a fresh descend on it.
        if (_lastVictim != null && Time.time - _lastVictimTime < RegripMemory &&
            part.IsChildOf(_lastVictim))
            return true;

        // A target already within 0.3 m is left to the game's own grab. TryAdopt can pick it up on
        // a later tick.
        return (t.Point - hand.transform.position).magnitude <= RegripRange;
    }

    private static bool TryAdopt(Hold h, Hand hand, GameObject held)
    {
        var player = Player.RigManager;
        // Your own rig is never adopted.
        if (player == null || held == null || held.transform.IsChildOf(player.transform))
            return false;

        var brain = held.GetComponentInParent<AIBrain>();
        RigManager rig = null;
        byte pid = 0;
        if (brain == null)
        {
            // Not an AI - see if it's another player's rig (ragdolled victim).
            if (!Main.FusionPresent || !CrawlSettings.GrabPlayers.Value || !ServerPolicy.PlayerGrabAllowed)
                return false;
            rig = held.GetComponentInParent<RigManager>();
            if (rig == null || rig == player || !Main.TryGetPlayerId(rig, out pid))
                return false;
        }

        var part = held.GetComponentInParent<Rigidbody>();
        if (part == null)
            return false;

        // Open the tracker on this grip and let the game keep it - don't touch
        // its weld/velocity/follow, just hang on.
        Setup(h, hand, brain, rig, pid, part, held.transform, part.worldCenterOfMass);
        h.Phase = Phase.Hold;
        h.Confirmed = true;
        h.Native = true;
        h.Offset = Vector3.zero;
        h.Adopted = true;

        // The other hand's soft hold on the same victim is surplus now.
        var other = ReferenceEquals(h, _left) ? _right : _left;
        // Only a soft hold on the same root is dropped. A native grip in the other hand stays.
        if (other.Phase != Phase.None && !other.Native && other.Root == h.Root)
            Release(other);

        Main.Log.Msg($"Grab: holding {(h.IsPlayer ? $"player {h.TargetId}" : h.Root.name)} (your own grip, no pull)");
        return true;
    }

    private static void OnGrabButton(bool can)
    {
        // The button toggles. A second press releases every button hold before the surface is even
        // checked.
        if (_left.ByButton || _right.ByButton)
        {
            if (_left.ByButton) Release(_left);
            if (_right.ByButton) Release(_right);
            return;
        }

        if (!can)
        {
            // Only say no when you're actually on a surface - in the air the
            // button does nothing and needs no apology.
            if (SurfaceCrawler.IsAttached)
                ServerPolicy.Notify("XenoCrawler", "Grab from a ceiling (or a wall with Grab From Walls on).", NotificationType.Information);
            return;
        }

        if (!FindBelowTarget(out var t))
        {
            ServerPolicy.Notify("XenoCrawler", "Nobody below you to grab.", NotificationType.Information);
            return;
        }

        var rightHand = Player.RightHand;
        var leftHand = Player.LeftHand;
        bool leftFree = leftHand != null && _left.Phase == Phase.None && Player.GetObjectInHand(leftHand) == null;
        bool rightFree = rightHand != null && _right.Phase == Phase.None && Player.GetObjectInHand(rightHand) == null;
        if (!leftFree && !rightFree)
        {
            ServerPolicy.Notify("XenoCrawler", "Empty a hand to grab.", NotificationType.Information);
            return;
        }

        // The closer free hand takes it. When both are equally close, the right hand is chosen.
        bool chooseLeft = leftFree && (!rightFree ||
            (leftHand.transform.position - t.Point).sqrMagnitude <
            (rightHand.transform.position - t.Point).sqrMagnitude);

        Begin(chooseLeft ? _left : _right, chooseLeft ? leftHand : rightHand, t, byButton: true);
    }

    /// <summary>Nearest thing below, within reach plus a little.</summary>
    private static bool FindBelowTarget(out Target best)
    {
        best = default;
        var player = Player.RigManager;
        var rig = player != null ? player.physicsRig : null;
        var pelvis = rig != null && rig.torso != null ? rig.torso.rbPelvis : null;
        if (pelvis == null)
            return false;

        var pelvisCom = pelvis.worldCenterOfMass;
        var up = SurfaceCrawler.SurfaceUp;
        float radius = CrawlSettings.DescendReach.Value + BelowRangeExtra;
        // The sphere sits half a radius out from the surface. For example, with reach 2 the radius
        // is 3 and the centre is 1.5 m off the pelvis along the surface normal. A free distance of
        // 0 applies the 70° cone to everything.
        return FindTargetFrom(pelvisCom + up * (radius * 0.5f), radius, pelvisCom, up,
            BelowAngle, 0f, ScoreMode.Below, out best);
    }

    /// <summary>Nearest valid thing in reach of this hand: AI limbs, or other
    /// players' rigs when player grabs are allowed. Your own body is excluded,
    /// and so is anything outside the aim cone from your head past a short
    /// distance.</summary>
    private static bool FindTarget(Hand hand, out Target best)
    {
        best = default;
        var player = Player.RigManager;
        var rig = player != null ? player.physicsRig : null;
        if (hand == null || rig == null || rig.m_head == null)
            return false;

        var handPos = hand.transform.position;
        var head = rig.m_head.position;
        // Aim runs from head through hand. Anything within 0.5 m of the hand skips the 40° cone.
        return FindTargetFrom(handPos, CrawlSettings.DescendReach.Value,
            head, handPos - head, AimAngle, AimFreeDistance, ScoreMode.Nearest, out best);
    }

    /// <summary>Shared overlap search. Nearest mode scores by distance from the
    /// center. Below mode scores from the head, favouring targets close to the aim
    /// line, and skips targets a wall linecast finds occluded.</summary>
    private static bool FindTargetFrom(Vector3 center, float radius, Vector3 head, Vector3 aim,
        float aimAngle, float aimFreeDistance, ScoreMode mode, out Target best)
    {
        best = default;
        var player = Player.RigManager;
        if (player == null)
            return false;
        var playerT = player.transform;

        var up = SurfaceCrawler.SurfaceUp;
        var surfacePoint = SurfaceCrawler.SurfacePoint;
        bool playerMode = Main.FusionPresent && CrawlSettings.GrabPlayers.Value && ServerPolicy.PlayerGrabAllowed;

        float bestScore = float.MaxValue;
        bool found = false;
        foreach (var c in Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Ignore))
        {
            // Only colliders on a rigidbody, and not on your own rig.
            if (c == null || c.attachedRigidbody == null || c.transform.IsChildOf(playerT))
                continue;
            var p = c.ClosestPoint(center);
            float d = (p - center).magnitude;
            // A near-zero aim vector gives angle 0, which passes any cone.
            float angle = aim.sqrMagnitude > 0.0001f ? Vector3.Angle(aim, p - head) : 0f;

            float score = d;
            if (mode == ScoreMode.Below)
            {
                // Favour targets near the line straight below: sideways offset
                // counts double.
                var toP = p - head;
                // For example, a point 1 m straight out scores 1. One that is also 0.5 m to the
                // side scores 0.5 * 2 + 1 = 2.
                score = Vector3.ProjectOnPlane(toP, aim).magnitude * 2f +
                        Mathf.Abs(Vector3.Dot(toP, aim.normalized));
            }

            // The cheap score test runs before the costlier checks. Rejected candidates never
            // lower bestScore.
            if (score >= bestScore)
                continue;
            // Skips points less than 5 cm out from the surface plane, or behind it.
            if (SurfaceCrawler.IsAttached && Vector3.Dot(p - surfacePoint, up) < 0.05f)
                continue;                       // that's the surface itself
            if (d > aimFreeDistance && angle > aimAngle)
                continue;

            // Only static or kinematic hits block the line. Moving bodies and your own rig don't
            // count as walls.
            if (mode == ScoreMode.Below &&
                Physics.Linecast(head, p, out var hit, SurfaceCrawler.SurfaceMask, QueryTriggerInteraction.Ignore) &&
                (hit.rigidbody == null || hit.rigidbody.isKinematic) &&
                !hit.collider.transform.IsChildOf(playerT))
                continue;

            var brain = c.GetComponentInParent<AIBrain>();
            RigManager rig = null;
            byte pid = 0;
            bool isPlayer = false;
            // Every accepted target has either a brain or a rig. Setup relies on this for the root
            // walk.
            if (brain == null)
            {
                // Not an AI - maybe another player's rig.
                if (!playerMode)
                    continue;
                rig = c.GetComponentInParent<RigManager>();
                if (rig == null || rig == player || !Main.TryGetPlayerId(rig, out pid))
                    continue;
                isPlayer = true;
            }

            bestScore = score;
            found = true;
            best = new Target { Collider = c, Point = p, Brain = brain, Rig = rig, IsPlayer = isPlayer, PlayerId = pid };
        }

        return found;
    }

    private static void Begin(Hold h, Hand hand, Target t, bool byButton = false)
    {
        Setup(h, hand, t.Brain, t.Rig, t.PlayerId, t.Collider.attachedRigidbody, t.Collider.transform, t.Point);
        h.ByButton = byButton;
        h.Phase = Phase.Descend;
        // Every Begin enters the hang. A re-grab during Rising goes straight back to Active.
        BeginHang();
        Main.Log.Msg($"Descend grab: lowering toward {(h.IsPlayer ? $"player {h.TargetId}" : h.Root.name)}");
    }

    private static void Setup(Hold h, Hand hand, Component brain, RigManager rig, byte playerId,
                              Rigidbody part, Transform touched, Vector3 contact)
    {
        h.Hand = hand;
        h.Time = 0f;
        h.SendTimer = 0f;
        h.IsPlayer = rig != null;
        h.TargetId = playerId;
        h.TargetHasMod = h.IsPlayer && Main.PlayerHasMod(playerId);
        h.Brain = brain;
        h.Rig = rig;
        h.Part = part;
        h.ContactPoint = contact;
        h.Rejected = null;
        h.Adopted = false;

        // The target's root: walk up from the AIBrain's (or the player's rig)
        // transform until it contains what we touched; fall back to the part.
        Transform root = h.IsPlayer ? rig.transform : brain.transform;
        while (root != null && !touched.IsChildOf(root))
            root = root.parent;
        h.Root = root != null ? root : part.transform;
        // Colliders must be filled before the guard below is acquired over them.
        RefreshTarget(h);

        // Take network ownership of an AI limb before driving it.
        // (A player's rig belongs to its own client.)
        if (!h.IsPlayer)
            Main.TryTakeOwnership(h.Part);

        // Their full volume vs. our body, both directions.
        var player = BoneLib.Player.RigManager;
        // _myColliders is a shared scratch list, refilled on each use.
        CollisionGuard.CollectRig(player != null ? player.physicsRig : null, _myColliders);
        h.Guard = CollisionGuard.Acquire(_myColliders, h.Colliders);
    }

    // ---- Descend: the crawler is lowered until the hand reaches the target.
    // The game's own grab may catch the limb on the way; we watch for it. ----

    private static void UpdateDescend(Hold h, Hand hand, float dt)
    {
        h.Time += dt;
        RefreshIfDue(h, dt);

        var handPos = hand.transform.position;
        // No enabled collider left on the target ends the descend.
        if (!NearestContact(h, handPos, out var col, out _, out var dist))
        {
            Release(h);
            return;
        }
        // Updates ContactPoint every tick. ApplyHang steers the descend toward it.
        float surfDist = AimAtSurface(h, col, handPos);

        // The native grab is the goal, not a threat - catching it just ends the descend.
        var held = Player.GetObjectInHand(hand);
        if (held != null)
        {
            if (BelongsToTarget(h, held))
                BeginHold(h, hand, col, alreadyHeld: true);
            else
                Release(h); // grabbed something else entirely - leave it
            return;
        }

        if (surfDist <= CrawlSettings.GrabContact.Value)
        {
            BeginHold(h, hand, col, alreadyHeld: false);
            return;
        }

        // Gives up after 8 s, or once the target is more than reach + 1 m away. _atMaxDepth comes
        // from the last ApplyHang step.
        if (h.Time > DescendTimeout || dist > CrawlSettings.DescendReach.Value + 1f)
        {
            ServerPolicy.Notify("XenoCrawler",
                _atMaxDepth ? "Can't reach them - raise Max Drop Depth." : "Couldn't reach them.",
                NotificationType.Information);
            Release(h);
        }
    }

    /// <summary>Sets the contact point on the target's surface, a hand radius out,
    /// and returns the hand's gap to that surface (negative when inside the
    /// collider).</summary>
    private static float AimAtSurface(Hold h, Collider col, Vector3 handPos)
    {
        var surface = col.ClosestPoint(handPos);
        var outward = handPos - surface;
        Vector3 dir;
        float gap;
        if (outward.sqrMagnitude > 1e-6f)
        {
            dir = outward.normalized;
            // For example, a hand 0.10 m from the surface gives a gap of 0.10 - 0.06 = 0.04.
            gap = outward.magnitude - HandRadius;
        }
        else
        {
            // Inside the collider - edge points give nothing to point away from.
            var fromCenter = handPos - col.bounds.center;
            dir = fromCenter.sqrMagnitude > 1e-6f ? fromCenter.normalized : -_planeUp;
            surface = col.ClosestPoint(handPos + dir * (col.bounds.extents.magnitude + 0.1f));
            gap = -Vector3.Distance(surface, handPos) - HandRadius;
        }

        h.ContactPoint = surface + dir * HandRadius;
        return gap;
    }

    /// <summary>Offset from the contact point to the target anchor, captured at the
    /// catch and capped in length. For players the anchor is their pelvis.</summary>
    private static Vector3 HoldOffset(Hold h)
    {
        var target = h.ContactPoint;
        var anchor = h.Part != null ? h.Part.worldCenterOfMass : target;
        if (h.IsPlayer)
        {
            var rig = h.Rig != null ? h.Rig.physicsRig : null;
            if (rig != null && rig.m_pelvis != null)
                anchor = rig.m_pelvis.position;
        }
        // The length is capped at 1.2 m. For example, an anchor 2 m off gives a 1.2 m offset in the
        // same direction.
        return Vector3.ClampMagnitude(anchor - target, MaxHoldOffset);
    }

    // Players can only be soft-held if their client is modded - for clients
    // without the mod we can't drive their pelvis.
    private static bool CanSoftHold(Hold h) => !h.IsPlayer || h.TargetHasMod;

    /// <summary>Contact: from here on, watch for the game's grip to catch, and
    /// fall back to a soft hold if it doesn't.</summary>
    private static void BeginHold(Hold h, Hand hand, Collider col, bool alreadyHeld)
    {
        h.Phase = Phase.Hold;
        h.Time = 0f;
        // The hold switches to the limb actually touched, which may differ from the one first
        // targeted.
        h.Part = col.attachedRigidbody;
        h.SendTimer = 0f;

        h.Confirmed = false;
        h.RetryTimer = 0f;
        if (!h.IsPlayer)
        {
            Main.TryTakeOwnership(h.Part);
            RefreshTarget(h);
        }

        // Taken by the button: hold the grip down for the game while this lasts.
        if (h.ByButton)
            SetForceGrip(h, true);

        // Got it already - start from the confirmed, native state.
        if (alreadyHeld)
            Confirm(h, hand, native: true);
    }

    /// <summary>Settles the hold, either on the game's grip or as a soft hold, and
    /// re-anchors the hold offset on the live contact.</summary>
    private static void Confirm(Hold h, Hand hand, bool native)
    {
        h.Confirmed = true;
        h.Native = native;
        h.Time = 0f;
        h.SendTimer = 0f;

        // Re-aims on the part's nearest collider so the offset is taken from the live contact, not
        // the descend's last one.
        var col = h.Part != null ? NearestOn(h, h.Part, hand.transform.position) : null;
        if (col != null)
            AimAtSurface(h, col, hand.transform.position);
        h.Offset = HoldOffset(h);

        Main.Log.Msg($"Descend grab: holding {(h.IsPlayer ? $"player {h.TargetId}" : h.Root.name)} ({(h.Native ? "hand grab" : "soft hold")})");
    }

    // ---- Hold: while the grip is down, the target is carried toward the hand.
    // Under the game's own grip we add no pull, only support. ----

    private static void UpdateHold(Hold h, Hand hand, float dt)
    {
        h.Time += dt;
        if (h.Part == null)
        {
            Release(h);
            return;
        }

        var handPos = hand.transform.position;

        // Got hold of something that isn't our target: it becomes a carried item.
        // Do NOT touch it - it's a normal item in hand.
        var held = Player.GetObjectInHand(hand);
        // Anything else in hand is a normal item. Release without touching it.
        bool heldMine = held != null && BelongsToTarget(h, held);
        if (held != null && !heldMine)
        {
            Release(h);
            return;
        }

        if (!h.Confirmed)
        {
            // Still waiting for the game's grip: keep the contact point current
            // and follow whichever limb is nearest.
            float surfDist = float.MaxValue;
            if (NearestContact(h, handPos, out var col, out _, out _))
            {
                surfDist = AimAtSurface(h, col, handPos);
                if (col.attachedRigidbody != null)
                    h.Part = col.attachedRigidbody;
            }

            // The game caught it after all.
            if (heldMine)
            {
                Confirm(h, hand, native: true);
                return;
            }

            // Modded players skip the native grab. They confirm as a soft hold at 2 cm, or after
            // 0.5 s.
            bool retry = !h.IsPlayer || !h.TargetHasMod;
            h.RetryTimer -= dt;
            // Throw the game's grip at it while the gap is small.
            if (retry && h.RetryTimer <= 0f &&
                surfDist <= CrawlSettings.GrabContact.Value && col != null)
            {
                // Native grab attempts are throttled to one per 0.3 s.
                h.RetryTimer = RetryInterval;
                Main.TryNativeGrab(hand, col);
            }

            if (!retry && (surfDist <= TouchGap || h.Time > 0.5f))
            {
                Confirm(h, hand, native: false);
                return;
            }
            // After 1.2 s without a catch, AI and modded players fall back to a soft hold.
            // Unmodded players are released.
            if (h.Time > ConfirmWindow)
            {
                if (CanSoftHold(h))
                {
                    Main.Log.Msg("Descend grab: hand grip didn't catch - using a soft hold.");
                    Confirm(h, hand, native: false);
                }
                else
                {
                    ServerPolicy.Notify("XenoCrawler", "Couldn't get a grip on them.", NotificationType.Warning);
                    Release(h);
                }
                return;
            }
            return;
        }

        if (h.Native)
        {
            // The game dropped it. An adopted grip ends with it; otherwise switch
            // to a soft hold where we can carry them ourselves, or let go.
            if (!heldMine && h.Time > NativeGrace)
            {
                if (h.Adopted) { Release(h); return; }
                if (!CanSoftHold(h)) { Release(h); return; }
                h.Native = false;
                var near = NearestOn(h, h.Part, handPos);
                if (near != null)
                    AimAtSurface(h, near, handPos);
                h.Offset = HoldOffset(h);
                Main.Log.Msg("Descend grab: hand grip slipped - switching to a soft hold.");
            }
        }
        else if (heldMine)
        {
            // Their grip returned - ride it again.
            h.Native = true;
            h.Time = 0f;
        }
        else if ((h.Part.worldCenterOfMass - (handPos + h.Offset)).magnitude >
                 SoftBreak + h.Offset.magnitude)
        {
            Release(h);
            return;
        }

        if (h.IsPlayer)
        {
            // Players: send the pull point to their client; no pull while the
            // game's grip holds them.
            h.SendTimer -= dt;
            if (h.SendTimer <= 0f)
            {
                h.SendTimer = SendInterval;
                float pull = h.Native ? 0f : CrawlSettings.AmbushPullStrength.Value;
                // Sends go out every 0.05 s (20 per second). The last flag is true only on the
                // first tick after Time was reset.
                Main.SendPlayerGrab(h.TargetId, true, handPos + h.Offset, pull, h.Time <= dt);
            }
            return;
        }

        RefreshIfDue(h, dt);

        // Both hands on the same victim: the left one carries, so they don't pull
        // against each other.
        if (ReferenceEquals(h, _right) && _left.Phase == Phase.Hold && _left.Confirmed && _left.Root == h.Root)
            return;

        var handRb = hand.GetComponent<Rigidbody>();
        var handVel = handRb != null ? handRb.velocity : Vector3.zero;
        // For example, a victim weight of 0.25 lifts 0.75 of gravity off their body. Under a
        // native grip pullScale is 0, leaving only lift and damping.
        float liftScale = 1f - Mathf.Clamp01(CrawlSettings.VictimWeight.Value);
        WholeBodyCarry(h.Body, h.Part, handPos + h.Offset, CrawlSettings.AmbushPullStrength.Value,
                       h.Native ? 0f : 1f, liftScale, anchorVel: handVel, swingDamp: 1.5f);
    }

    private static readonly List<Collider> _myColliders = new();

    // ---- Hang: while grabbing, the crawler is held on a spring relative to the
    // surface plane with gravity cancelled (see GravityScale). Letting go hands
    // gravity back over RiseGravityRamp while the spring returns to rest. ----

    private static void BeginHang()
    {
        var rig = Player.RigManager != null ? Player.RigManager.physicsRig : null;
        var pelvis = rig != null && rig.torso != null ? rig.torso.rbPelvis : null;
        if (pelvis == null)
            return;

        // Fresh surface plane on a fresh hang - a re-grab during the rise keeps
        // the plane the hang started under.
        if (_hang == HangState.None)
        {
            _planePoint = SurfaceCrawler.SurfacePoint;
            _planeUp = SurfaceCrawler.SurfaceUp;
            _restHeight = Height(pelvis.worldCenterOfMass);
        }

        _holdHeight = Height(pelvis.worldCenterOfMass);
        // Both the planar anchor and the assist limit start at the current pelvis position.
        _hangStart = _planarAnchor = pelvis.worldCenterOfMass;
        _hang = HangState.Active;
    }

    private static float Height(Vector3 p) => Vector3.Dot(p - _planePoint, _planeUp);

    /// <summary>Called from SurfaceCrawler.ApplyBodyForces each FixedUpdate.</summary>
    internal static void ApplyHang(RigBodies bodies, Vector3 moveDir, float dt)
    {
        if (_hang == HangState.None || bodies == null || bodies.Pelvis == null)
            return;

        var pelvis = bodies.Pelvis;
        var n = _planeUp;
        var com = pelvis.worldCenterOfMass;
        float h = Height(com);
        float heightErr = h - _restHeight;
        float vy = Vector3.Dot(pelvis.velocity, n);
        var planarVel = Vector3.ProjectOnPlane(pelvis.velocity, n);

        // Stick input below 0.15 counts as released.
        bool still = moveDir.sqrMagnitude < 0.15f * 0.15f;

        // The planar reference follows you while you steer; a released stick
        // freezes it where you are.
        float damping = 2f * Mathf.Sqrt(HangStiffness);
        float cap = CrawlSettings.MaxDescend.Value;
        if (!still)
        {
            _planarAnchor = com;
            _hangStart = com;
        }

        // The hand still reaching for its target leads the descend.
        Hold leading =
            Reaching(_left) ? _left : Reaching(_right) ? _right :
            null;

        // Cleared every step, so it only reflects the latest descend.
        _atMaxDepth = false;
        Vector3 applied;

        if (_hang == HangState.Rising)
        {
            _riseTime += dt;
            applied = n * (HangStiffness * (_restHeight - h) - damping * vy);
            // The rise ends within 8 cm of rest once 0.3 s have passed, or after 2.5 s regardless.
            bool settled = (heightErr < RiseDone && _riseTime > 0.3f) || _riseTime > RiseTimeout;
            if (settled)
                _hang = HangState.None;
        }
        else if (leading != null && leading.Hand != null)
        {
            var handDelta = leading.ContactPoint - leading.Hand.transform.position;

            // Descend speed follows the vertical gap to the contact point, capped
            // by the descend speed setting and by the maximum depth.
            var reachSpeed = CrawlSettings.DescendSpeed.Value;
            // For example, a contact 0.4 m further out gives 0.4 * 2.5 = 1 m/s, clamped to
            // ±DescendSpeed.
            float descendVel = Mathf.Clamp(Vector3.Dot(handDelta, n) * DescendGain, -reachSpeed, reachSpeed);
            if (descendVel < 0f)
                descendVel = Mathf.Max(descendVel, -0.15f); // a whisper up: contact, not an endless lift
            if (heightErr >= cap && descendVel > 0f)
            {
                // Past the cap, depth is pulled back instead. For example, 0.1 m beyond it gives
                // -0.4 m/s.
                descendVel = (cap - heightErr) * 4f;
                _atMaxDepth = true;
            }

            // Never rise past the rest height.
            if (heightErr <= 0f && descendVel < 0f)
                descendVel = -heightErr * 4f;

            applied = n * ((descendVel - vy) * VelocityGain);

            // Planar help toward the contact, only while the stick is released,
            // kept within reach of where the hang started.
            if (still)
            {
                var sideways = Vector3.ProjectOnPlane(handDelta, n);
                // The sideways help is capped at 0.5 m/s. Past 0.6 m from the start, its outward
                // part is removed and a pull back of 2 per metre of excess is added.
                var assist = Vector3.ClampMagnitude(sideways * PlanarAssist, PlanarAssistSpeed);
                var past = Vector3.ProjectOnPlane(com - _hangStart, n);
                if (past.magnitude > PlanarAssistMax)
                {
                    // Don't lead further past the start, and push back toward it.
                    var beyond = past.normalized;
                    float tow = Vector3.Dot(assist, beyond);
                    if (tow > 0f)
                        assist -= beyond * tow;
                    assist -= beyond * ((past.magnitude - PlanarAssistMax) * 2f);
                }
                applied += (assist - planarVel) * 4f;
            }

            // The hold keeps the depth reached while descending.
            _holdHeight = Mathf.Clamp(h, _restHeight, _restHeight + cap);
            _planarAnchor = com;
            // Reset while reaching, so the rise delay counts from the end of the descend.
            _holdTime = 0f;
        }
        else
        {
            // Holding still: keep the hold height, optionally rising back up with
            // the victim after a moment.
            if (AnyConfirmed)
                _holdTime += dt;
            float riseVel = 0f;
            bool caughtSomething = CrawlSettings.RiseWithPlayers.Value || !HoldingPlayer;
            if (CrawlSettings.RiseWithVictim.Value && caughtSomething && AnyConfirmed &&
                _holdTime > RiseWithVictimDelay && _holdHeight > _restHeight)
            {
                float speed = CrawlSettings.RiseWithVictimSpeed.Value;
                // Raises the hold height toward rest at the set speed. It never overshoots.
                _holdHeight = Mathf.MoveTowards(_holdHeight, _restHeight, speed * dt);

                // Feed the rise speed to the damper so it doesn't brake against it.
                if (_holdHeight > _restHeight)
                    riseVel = -speed;
            }
            applied = n * (HangStiffness * (_holdHeight - h) - damping * (vy - riseVel));

            // Holding: brake planar velocity and pull back toward the anchor so you
            // don't slide off while dangling (the ceiling move force is off).
            if (still)
            {
                var err = Vector3.ProjectOnPlane(_planarAnchor - com, n);
                applied += err * PlanarHoldStiffness - planarVel * (2f * Mathf.Sqrt(PlanarHoldStiffness));
            }
        }

        // Only the spring part is capped at 25. Gravity compensation is added afterwards,
        // uncapped.
        applied = Vector3.ClampMagnitude(applied, HangMaxAccel);

        // The whole body rides the plane, with gravity cancelled per body.
        // Hands excluded: the game owns their hold.
        var g = Physics.gravity;
        // Gravity is cancelled only on bodies that use it.
        foreach (var b in bodies.All)
        {
            if (b == null || bodies.IsHand(b))
                continue;
            var comp = b.useGravity ? -g : Vector3.zero;
            b.AddForce(applied + comp, ForceMode.Acceleration);
        }
    }

    internal static void WholeBodyCarry(List<Rigidbody> body, Rigidbody part, Vector3 target, float stiffness, float pullScale, float liftScale,
                                        Vector3 anchorVel, float swingDamp)
    {
        if (part == null)
            return;

        // Average body velocity, relative to the anchor's motion.
        var bv = Vector3.zero;
        int n = 0;
        foreach (var b in body)
        {
            if (b == null || b.isKinematic)
                continue;
            bv += b.velocity;
            n++;
        }
        // With no dynamic body tracked (always the case for players), the part's own velocity
        // stands in.
        bv = n > 0 ? bv / n : part.velocity;
        var swing = bv - anchorVel;

        // Critically damped spring pulling the part toward the target, capped.
        var travel = Vector3.zero;
        if (pullScale > 0f)
        {
            float s = Mathf.Max(0f, stiffness);
            float c = 2f * Mathf.Sqrt(s);
            // Capped at 40 before pullScale applies. A scale of 0 disables the pull entirely.
            travel = Vector3.ClampMagnitude(s * (target - part.worldCenterOfMass) - c * swing, CarryMaxAccel)
                   * pullScale;
        }

        // Share of gravity taken off the body.
        var lift = -Physics.gravity * Mathf.Clamp01(liftScale);

        // Damping of the body's swing relative to the anchor.
        var damp = -swing * swingDamp;

        foreach (var b in body)
        {
            if (b == null || b.isKinematic)
                continue;

            // Damps each body's deviation from the mean, so limbs move together.
            var extra = -(b.velocity - bv) * 2f;
            b.AddForce(lift + travel + damp + extra, ForceMode.Acceleration);
        }
    }

    private static void SetForceGrip(Hold h, bool on)
    {
        if (ReferenceEquals(h, _left)) CrawlInput.ForceGripLeft = on;
        else CrawlInput.ForceGripRight = on;
    }

    /// <summary>Targets' limbs can appear while we hold - rescan at the refresh cadence.</summary>
    private static void RefreshIfDue(Hold h, float dt)
    {
        h.RefreshTimer -= dt;
        if (h.RefreshTimer > 0f)
            return;

        int before = h.Colliders.Count;
        RefreshTarget(h);

        // A guard only covers the contacts it was opened for - re-pair when the
        // limb set changed.
        if (h.Colliders.Count != before && h.Guard != null)
        {
            var player = Player.RigManager;
            CollisionGuard.CollectRig(player != null ? player.physicsRig : null, _myColliders);
            // The new guard is acquired before the old one is released, so contacts are never left
            // unguarded in between.
            var guard = CollisionGuard.Acquire(_myColliders, h.Colliders);
            CollisionGuard.Release(h.Guard);
            h.Guard = guard;
        }
    }

    private static void RefreshTarget(Hold h)
    {
        h.RefreshTimer = RefreshInterval;
        if (h.Root == null)
            return;
        CollisionGuard.CollectUnder(h.Root, h.Colliders);
        h.Body.Clear();
        // Players' bodies are driven by their own client, so Body stays empty for them.
        if (!h.IsPlayer)
        {
            foreach (var rb in h.Root.GetComponentsInChildren<Rigidbody>())
                if (rb != null)
                    h.Body.Add(rb);
        }
    }

    /// <summary>Nearest of the tracked colliders to a point.</summary>
    private static bool NearestContact(Hold h, Vector3 p, out Collider best, out Vector3 point, out float dist)
    {
        best = null;
        point = p;
        dist = float.MaxValue;
        foreach (var c in h.Colliders)
        {
            if (c == null || !c.enabled)
                continue;
            var sp = c.ClosestPoint(p);
            // ClosestPoint returns the query point unchanged when inside or on unsupported
            // colliders. Outside the bounds that is no surface.
            if (sp == p && !c.bounds.Contains(p))
                continue; // degenerate query point - never a real surface
            float d = (sp - p).magnitude;
            if (d < dist)
            {
                dist = d;
                best = c;
                point = sp;
            }
        }
        return best != null;
    }

    private static Collider NearestOn(Hold h, Rigidbody part, Vector3 p)
    {
        Collider best = null;
        float bestDist = float.MaxValue;
        foreach (var c in h.Colliders)
        {
            if (c == null || c.attachedRigidbody != part)
                continue;
            float d = (c.ClosestPoint(p) - p).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }

    /// <summary>True if this object is part of the target.</summary>
    private static bool BelongsToTarget(Hold h, GameObject go)
    {
        if (go == null || h.Root == null)
            return false;
        if (go.transform.IsChildOf(h.Root))
            return true;

        // Same brain reached through another transform (some rigs rebind).
        if (h.Brain == null)
            return false;
        var b = go.GetComponentInParent<AIBrain>();
        // Compares native pointers, because two managed wrappers can wrap the same game object.
        return b != null && b.Pointer == h.Brain.Pointer;
    }

    private static float _lastVictimTime = -100f;

    private static void Release(Hold h)
    {
        if (h.Phase != Phase.None)
        {
            Main.Log.Msg("Descend grab released.");
            var other = ReferenceEquals(h, _left) ? _right : _left;
            // A player still held by the other hand gets no release message.
            bool shared = other.Phase == Phase.Hold && other.Root != null && other.Root == h.Root;
            if (h.Phase == Phase.Hold && h.IsPlayer && !shared)
                Main.SendPlayerGrab(h.TargetId, false, Vector3.zero, 0f, true);
            if (h.Phase == Phase.Hold && h.Root != null)
            {
                _lastVictim = h.Root;
                _lastVictimTime = Time.time; // re-grip memory for this body (players too)
            }

            // Let go of the game's grip too, if it's still on this target.
            if (h.Native && h.Hand != null)
            {
                var heldGo = Player.GetObjectInHand(h.Hand);
                if (heldGo != null && BelongsToTarget(h, heldGo))
                    Main.ReleaseNativeGrab(h.Hand);
            }
            CollisionGuard.Release(h.Guard);
        }

        // The cleanup runs even on an idle hold, so calling Release twice is harmless.
        SetForceGrip(h, false);
        h.ByButton = false;
        h.Phase = Phase.None;
        h.Hand = null;
        h.Root = null;
        h.Brain = null;
        h.Rig = null;
        h.IsPlayer = false;
        h.TargetHasMod = false;
        h.Native = false;
        h.Confirmed = false;
        h.Adopted = false;
        h.Part = null;
        h.Guard = null;
        h.Body.Clear();
        h.Colliders.Clear();

        // Last hand off the victim: return to your resting height over a moment.
        if (_left.Phase == Phase.None && _right.Phase == Phase.None && _hang == HangState.Active)
        {
            _hang = HangState.Rising;
            _riseTime = 0f;
        }
    }

    /// <summary>Round reset - let go of everything.</summary>
    public static void ResetState()
    {
        Release(_left);
        Release(_right);
        // With PrevGrip at 0, a grip still held past the reset registers as a press on the next
        // tick.
        _left.PrevGrip = _right.PrevGrip = 0f;
        _left.Rejected = _right.Rejected = null;
        _lastVictim = null;
        // Set after the releases, since they may have switched the hang to Rising.
        _hang = HangState.None;
        // Keep no guard contacts alive past a round wipe.
        CollisionGuard.Clear();
    }
}
