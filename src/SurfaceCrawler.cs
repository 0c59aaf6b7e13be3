/*
 * Runs the crawler once per physics step. FixedTick checks settings and server policy, handles
 * pounce, leap and drop inputs, probes nearby surfaces and tries to attach. While attached, it
 * filters the target normal into SurfaceUp, decides when to let go, and applies forces. Probe
 * fills a ProbeScan with sphere casts from the pelvis, head, feet and hands and along movement and
 * velocity, then folds the hits into a ProbeResult: a weighted mean normal, a best point, a best
 * wall and a best lead surface. The commit fields hold a corner turn, started by GripCorner or by
 * lead hits and released in UpdateCornerCommit.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;
using BoneLib;
using Player = BoneLib.Player;

namespace XenoCrawler;

public static partial class SurfaceCrawler
{
    private const float ProbeRadius = 0.12f;
    private const float LostSurfaceGrace = 0.5f;
    private const float TargetFilterTime = 0.12f;
    /// <summary>
    /// Hysteresis pair: a grip counts as pressed above 0.6 and as released only below 0.3.
    /// </summary>
    private const float GripOn = 0.6f;
    private const float GripOff = 0.3f;
    private const float FloorDetachDelay = 0.2f;
    private const float StrandedDetachDelay = 0.3f;
    /// <summary>
    /// Gap limits used by OnWorldFloor for the feet and the pelvis.
    /// </summary>
    private const float StrandedFeetGap = 0.35f;
    private const float StrandedPelvisGap = 1.3f;
    private const float DropCooldown = 0.25f;
    private const float AirLatchWindow = 2f;
    private const float ScuttleDelay = 0.35f;
    private const float StickDeadzone = 0.15f;
    private const float GripReleaseDropDelay = 0.15f;
    private const float MaxAssistAccel = 25f;
    private const float SettleTime = 0.6f;
    private const float GripSearchInterval = 0.1f;
    private const float CommitMinAngle = 30f;
    private const float CommitDoneAngle = 4f;
    private const float CommitTimeout = 2.5f;
    private const float GripCornerCooldown = 0.6f;
    /// <summary>
    /// Seconds attached before the floor check may detach.
    /// </summary>
    private const float MinAttachTime = 0.75f;

    /// <summary>
    /// Layer mask shared by every surface query in these files.
    /// </summary>
    internal static readonly int SurfaceMask = -2142017343;

    private static RigBodies? _bodies;
    private static float _settleTimer;
    private static float _gripSearchTimer;
    private static ProbeResult _lastProbe;
    private static bool _haveLastProbe;
    private static float _cooldown;
    private static float _lostTimer;
    private static float _floorTimer;
    private static float _strandedTimer;
    private static float _attachedTime;
    /// <summary>
    /// Leg rest pose measured on each attach and passed to StraightenLegs.
    /// </summary>
    internal static LimbClearance.LegRest LegRest;
    private static Vector3 _upVelocity;
    private static bool _needGripRelease;
    private static float _gripReleasedTimer;
    private static bool _committed;
    private static Vector3 _commitNormal;
    private static Vector3 _commitPoint;
    private static float _commitTime;
    private static float _prevGripL;
    private static float _prevGripR;
    private static float _airLatchTimer;
    private static float _scuttleTimer;
    private static bool _hasDesiredRoot;
    private static Quaternion _desiredRoot;
    private static bool _returningUpright;
    private static bool _leftAnchored;
    private static bool _rightAnchored;
    private static Vector3 _leftAnchor;
    private static Vector3 _rightAnchor;

    /// <summary>
    /// Keyed by the body's Pointer so each body is recorded once.
    /// </summary>
    private static readonly Dictionary<nint, Rigidbody> _gravityDisabled = new Dictionary<nint, Rigidbody>();
    private static readonly LegFriction.State _friction = new LegFriction.State();
    private static Vector3 _attachNormal = Vector3.up;
    private static Vector3 _filteredTarget = Vector3.up;
    /// <summary>
    /// Starts far in the past so the first grip corner isn't held back by GripCornerCooldown.
    /// </summary>
    private static float _lastGripCorner = -10f;

    public static bool IsAttached { get; private set; }
    public static Vector3 SurfaceUp { get; private set; } = Vector3.up;
    public static Vector3 LastPlaneForward { get; private set; } = Vector3.forward;
    public static Vector3 SurfacePoint { get; private set; }

    /// <summary>True while attached: the crawler owns locomotion then.</summary>
    public static bool SuppressNativeLocomotion => IsAttached;

    /// <summary>True while the scuttle speed boost is active.</summary>
    public static bool IsScuttling { get; private set; }

    /// <summary>
    /// E.g. TransitionTime 0.4 keeps the attach normal as target for the first 0.6 s.
    /// </summary>
    private static float AttachGraceTime => CrawlSettings.TransitionTime.Value + FloorDetachDelay;

    /// <summary>
    /// A dot above 0.5 means SurfaceUp lies within 60 degrees of straight down.
    /// </summary>
    public static bool OnCeiling => IsAttached && Vector3.Dot(SurfaceUp, Vector3.down) > 0.5f;

    public static void FixedTick(float dt)
    {
        var rm = Player.RigManager;
        if (rm == null)
            return;

        var pr = rm.physicsRig;
        if (pr == null)
            return;

        // Turning the mod off or disallowing it detaches at once and skips the rest of the step.
        if (!CrawlSettings.Enabled.Value || !ServerPolicy.CrawlAllowed)
        {
            if (IsAttached)
                ForceDetach(false);
            return;
        }

        if (_cooldown > 0f)
            _cooldown -= dt;
        // While detached with the stick idle, leg spin keeps being damped until SettleTime runs
        // out; any stick input ends it.
        if (!IsAttached && _settleTimer > 0f)
        {
            _settleTimer -= dt;
            if (CrawlInput.MoveStick.magnitude < StickDeadzone)
                StopLegSpin(RigBodies.Get(pr, ref _bodies), false);
            else
                _settleTimer = 0f; // player input has taken over
        }

        if (_airLatchTimer > 0f)
            _airLatchTimer -= dt;

        // Both grips below GripOff clears the release requirement set by ForceDetach.
        var gripsReleased = CrawlInput.LeftGrip < GripOff && CrawlInput.RightGrip < GripOff;
        if (gripsReleased)
            _needGripRelease = false;

        if (IsAttached && CrawlSettings.Latch.Value == LatchMode.GripOverWall &&
            CrawlSettings.ReleaseGripToDrop.Value)
        {
            // The timer grows only while both grips are released and no ambush grab is engaged;
            // past 0.15 s it makes a calm drop.
            _gripReleasedTimer = gripsReleased && !AmbushGrab.Engaged ? _gripReleasedTimer + dt : 0f;
            if (_gripReleasedTimer > GripReleaseDropDelay)
            {
                ForceDetach(false, 0f, true);
                return;
            }
        }

        if (IsAttached)
        {
            // Pounce: spend stamina to jump away from the surface.
            if (CrawlInput.ConsumePounce(out var charge))
            {
                // A negative result refuses the pounce; otherwise the returned value is the charge
                // passed to Pounce.
                var extra = Stamina.PayForPounce(charge);
                if (extra >= 0f)
                {
                    Pounce(pr, extra);
                    return;
                }

                ServerPolicy.Notify("XenoCrawler", "Too tired to pounce.", BoneLib.Notifications.NotificationType.Warning);
            }

            // Surface leap (opt-in): jump off the wall or ceiling and latch onto the one the head is aimed at.
            if (CrawlInput.ConsumeLeapPress() && CrawlSettings.SurfaceLeap.Value)
                TryStartLeap(rm, pr);

            // A tap drops off into free fall.
            if (CrawlInput.ConsumeTap())
            {
                if (IsLeaping)
                    EndLeap();
                // A drop from a surface facing mostly down adds AmbushBoost to the push.
                var fromCeiling = Vector3.Dot(SurfaceUp, Vector3.down) > 0.5f;
                ForceDetach(true, fromCeiling ? CrawlSettings.AmbushBoost.Value : 0f, true);
                return;
            }
        }
        else
        {
            // Presses are drained while detached so none fires on the first attached step.
            CrawlInput.ConsumeTap();
            CrawlInput.ConsumePounce(out _);
            CrawlInput.ConsumeLeapPress();
        }

        // Detached probing runs along world up.
        var probeUp = IsAttached ? SurfaceUp : Vector3.up;

        var moveDir = ComputeMoveDirection(pr, probeUp, out var planeForward);
        LastPlaneForward = planeForward;

        // Reuse the last probe between probe ticks - it's the expensive part of a fixed step.
        ProbeResult probe;
        // Between probe ticks the last result is reused; clearing _haveLastProbe (as Attach and
        // ResetState do) forces a fresh probe.
        if (_haveLastProbe && PerfTick.Tick % PerfTick.ProbeInterval != 0)
            probe = _lastProbe;
        else
        {
            DebugRays.BeginFixed();
            probe = Probe(rm, pr, probeUp, moveDir, planeForward);
            _lastProbe = probe;
            _haveLastProbe = true;
        }

        // Still detached after trying means no forces this step.
        if (!IsAttached)
        {
            TryAttach(pr, probe, moveDir);
            if (!IsAttached)
                return;
        }

        _attachedTime += dt;
        TryGripCorner(rm, pr);
        if (OffSurface)
            _committed = false; // no surface to commit to; the leap or ambush hang owns the motion now
        else
            UpdateCornerCommit(probe, moveDir, dt);
        // Leap updates take priority, then the ambush hang, then ordinary surface following.
        if (IsLeaping)
            UpdateLeap(pr, dt);
        else if (AmbushGrab.Hanging)
            _lostTimer = 0f; // we're *supposed* to be suspended
        else if (probe.Any || probe.HasLead || _committed)
        {
            _lostTimer = 0f;
            Vector3 targetNormal;
            // Target priority: committed corner, then lead surface, then the attach normal during
            // the grace time, then the probe's mean normal.
            if (_committed)
            {
                targetNormal = _commitNormal;
                SurfacePoint = _commitPoint; // gravity gets steered toward the new wall instead of "outward"
            }
            else if (probe.HasLead)
            {
                // A lead ray ahead of the body sees a turn the centred rays haven't reached yet.
                targetNormal = probe.LeadNormal;
                SurfacePoint = probe.LeadPoint;
            }
            else if (_attachedTime < AttachGraceTime)
            {
                targetNormal = _attachNormal;
                SurfacePoint = probe.HasWall ? probe.WallPoint : probe.Point;
            }
            else
            {
                targetNormal = probe.Normal;
                SurfacePoint = probe.Point;
            }

            // Two-stage smoothing: an exponential slerp with a 0.12 s time constant (dt 0.02 moves
            // about 15% of the way), then the spring in SmoothDirection.
            _filteredTarget = Vector3.Slerp(_filteredTarget, targetNormal,
                        1f - Mathf.Exp(-dt / TargetFilterTime))
                    .normalized;
            SurfaceUp = SmoothDirection(SurfaceUp, _filteredTarget, ref _upVelocity, dt);
        }
        else
        {
            // With no surface seen for LostSurfaceGrace, the crawler drops unless an ambush grab
            // is engaged.
            _lostTimer += dt;
            if (_lostTimer > LostSurfaceGrace && !AmbushGrab.Engaged)
            {
                ForceDetach(false);
                return;
            }
        }

        // We only mean to climb walls and ceilings - once the surface around the body is the floor, let go and
        // walk again.
        if (Vector3.Dot(SurfaceUp, Vector3.up) > 0.95f && probe.Any &&
            Vector3.Dot(probe.Normal, Vector3.up) > 0.95f && probe.BodyContact &&
            _attachedTime > MinAttachTime && !AmbushGrab.Engaged && !IsLeaping)
        {
            // SurfaceUp and the probed normal both within about 18 degrees of world up, with body
            // contact, for FloorDetachDelay makes a calm detach.
            _floorTimer += dt;
            if (_floorTimer > FloorDetachDelay)
            {
                ForceDetach(false, 0f, true);
                return;
            }
        }
        else
            _floorTimer = 0f;

        // Tilted onto a wall or ceiling while the feet stand on floor again: go back to walking.
        if (Vector3.Dot(SurfaceUp, Vector3.up) < 0.7f && !IsLeaping && !probe.BodyContact && OnWorldFloor(rm, pr))
        {
            // SurfaceUp tilted past about 46 degrees, with no body contact but floor under the
            // feet and pelvis for StrandedDetachDelay, returns to walking.
            _strandedTimer += dt;
            if (_strandedTimer > StrandedDetachDelay)
            {
                Main.Log.Msg("Landed on the floor while in wall/ceiling mode - back to walking.");
                _strandedTimer = 0f;
                ForceDetach(false, 0f, true);
                return;
            }
        }
        else
            _strandedTimer = 0f;

        // Forces run only after every detach check, so a step that detaches applies none.
        ApplyBodyForces(pr, probe, moveDir, dt);
        ApplyHandOverHand(pr, dt);
    }

    /// <summary>
    /// Projects the gaze onto the surface plane, falling back to head up and then pelvis forward
    /// when the projection is too short; the stick maps onto that frame and the result is capped at
    /// length 1, so diagonals aren't faster.
    /// </summary>
    private static Vector3 ComputeMoveDirection(PhysicsRig pr, Vector3 up, out Vector3 planeForward)
    {
        var head = pr.m_head;
        planeForward = Vector3.ProjectOnPlane(head.forward, up);
        if (planeForward.sqrMagnitude < 0.09f)
            planeForward = Vector3.ProjectOnPlane(head.up, up);
        if (planeForward.sqrMagnitude < 0.0001f)
            planeForward = Vector3.ProjectOnPlane(pr.m_pelvis.forward, up);
        planeForward.Normalize();
        // Cross(up, forward) is the right-hand side in Unity's left-handed coordinates.
        var planeRight = Vector3.Cross(up, planeForward);

        var stick = CrawlInput.MoveStick;
        var move = planeForward * stick.y + planeRight * stick.x;
        return move.sqrMagnitude > 1f ? move.normalized : move;
    }

    // Normals and points of surfaces near the rig. Nearer hits weigh more.
    private static ProbeResult Probe(RigManager rm, PhysicsRig pr, Vector3 up, Vector3 moveDir, Vector3 planeForward)
    {
        var scan = new ProbeScan();
        scan.rm = rm;
        scan.up = up;

        var probeDist = CrawlSettings.ProbeDistance.Value;

        scan.result = new ProbeResult { PelvisDistance = float.PositiveInfinity };
        scan.sum = Vector3.zero;
        scan.totalW = 0f;
        scan.bestW = 0f;
        scan.bestWallW = 0f;

        scan.wallThr = CrawlSettings.WallThreshold.Value;

        var pelvis = pr.m_pelvis;
        var head = pr.m_head;
        var feet = pr.feet != null ? pr.feet.transform : pelvis;

        // Only the pelvis ray sets PelvisDistance.
        scan.Cast(pelvis.position, -scan.up, probeDist, 1f, true, true);
        scan.Cast(head.position, -scan.up, probeDist + 0.3f, 0.6f, true);
        scan.Cast(feet.position + scan.up * 0.2f, -scan.up, 0.6f, 0.6f, true);

        var moving = moveDir.sqrMagnitude > 0.04f;

        // Corner foresight: lead rays toward where the body is heading report a surface that bends in ahead of it.
        // The best-scoring hit wins.
        scan.leadScore = 0f;

        var pelvisBody = pr.torso != null ? pr.torso.rbPelvis : null;
        var speed = pelvisBody != null
            ? pelvisBody.velocity
            : Vector3.zero;
        var horizSpeed = Vector3.ProjectOnPlane(speed, scan.up)
            .magnitude;

        var latchReach = CrawlSettings.LatchReach.Value;

        // Momentum foresight: rays along the velocity, lengthened by speed, so a moving body reaches the surface early.
        if (speed.sqrMagnitude > 2.25f)
        {
            // Only above 1.5 m/s (2.25 is its square); reach grows by 0.15 m per m/s, e.g.
            // LatchReach 0.5 at 4 m/s gives 1.1 m.
            var reach = latchReach + speed.magnitude * 0.15f;
            scan.Cast(pelvis.position, speed, reach, 1.3f, false);

            if (IsAttached || _airLatchTimer > 0f || CrawlSettings.AirLatch.Value)
                scan.CastLead(pelvis.position, speed, reach);
        }

        if (moving)
        {
            var sweepOrigin = pelvis.position + moveDir.normalized * 0.4f;
            var sumBefore = scan.sum;
            scan.Cast(sweepOrigin, -scan.up, probeDist, 0.8f, true);
            // Any hit adds a non-zero weighted normal, so an unchanged sum means nothing is under
            // the step ahead.
            if (scan.sum == sumBefore)
            {
                // Nothing under the step ahead: look back under the edge for the surface that turns down.
                scan.Cast(sweepOrigin - scan.up * (probeDist * 0.7f), -moveDir.normalized, 0.7f, 1.4f, false);
                if (IsAttached)
                    scan.CastLead(sweepOrigin - scan.up * (probeDist * 0.7f), -moveDir, 0.7f);
            }

            scan.Cast(pelvis.position, moveDir.normalized, latchReach, 1.3f, false);

            if (IsAttached && CrawlSettings.Corners.Value != CornerMode.GripOnly)
            {
                // The lead reach grows with planar speed, e.g. 2 m/s gives 1 m.
                var bodyReach = 0.6f + horizSpeed * 0.2f;
                scan.CastLead(pelvis.position, moveDir, bodyReach);
                scan.CastLead(head.position, moveDir, bodyReach);
                scan.CastLead(feet.position + scan.up * 0.15f, moveDir, bodyReach);
            }
        }

        scan.Cast(head.position, planeForward, 0.5f, 0.4f, false); // looking at a wall close by

        ProbeHand(BoneLib.Player.LeftHand, CrawlInput.LeftGrip, head, scan.up, scan.Cast);
        ProbeHand(BoneLib.Player.RightHand, CrawlInput.RightGrip, head, scan.up, scan.Cast);

        // The mean normal is used only when the weights mostly agree; if opposing normals shrink
        // the sum to 35% of the total weight or less, the probe's up is used.
        if (scan.result.Any)
            scan.result.Normal = scan.sum.magnitude > scan.totalW * 0.35f ? scan.sum.normalized : scan.up;

        return scan.result;
    }

    // "Is there actual geometry under my feet right now?" - only walkable floor, within a short reach of the feet
    // and the pelvis, counts.
    private static bool OnWorldFloor(RigManager rm, PhysicsRig pr)
    {
        // A walkable floor - not a wall or ceiling the body is falling past.
        bool FloorBelow(Vector3 origin, float maxDist)
        {
            // Raising the origin 0.1 and lengthening the cast by 0.1 lets a sphere already
            // touching the floor still hit it; a dot above 0.8 means within about 37 degrees of
            // flat.
            if (!Physics.SphereCast(origin + Vector3.up * 0.1f, ProbeRadius, Vector3.down, out var hit,
                    maxDist + 0.1f, SurfaceMask, QueryTriggerInteraction.Ignore))
                return false;
            if (hit.collider == null || hit.collider.transform.IsChildOf(rm.transform))
                return false;
            if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
                return false;
            return Vector3.Dot(hit.normal, Vector3.up) > 0.8f;
        }

        var pelvis = pr.m_pelvis;
        var feet = pr.feet != null ? pr.feet.transform : null;
        if (pelvis == null || feet == null)
            return false;

        // Both the feet and the pelvis must be over floor.
        return FloorBelow(feet.position, StrandedFeetGap)
            && FloorBelow(pelvis.position, StrandedPelvisGap);
    }

    /// <summary>
    /// Down from the hand, from head to hand extended 0.35 m while gripping, and along the palm
    /// while holding world geometry.
    /// </summary>
    private static void ProbeHand(Hand? hand, float grip, Transform head, Vector3 up, CastFn cast)
    {
        if (hand == null)
            return;

        var hp = hand.transform;

        cast(hp.position, -up, 0.3f, 0.5f, false);

        if (grip > GripOn)
        {
            var toHand = hp.position - head.position;
            cast(head.position, toHand, toHand.magnitude + 0.35f, 0.5f, false);
        }

        if (IsWorldGrip(hand))
            cast(hp.position - hp.forward * 0.1f, hp.forward, 0.3f, 0.6f, false);
    }

    /// <summary>
    /// A held object with no Rigidbody above it counts as world geometry.
    /// </summary>
    private static bool IsWorldGrip(Hand hand)
    {
        var grabbed = Player.GetObjectInHand(hand);
        return grabbed != null && grabbed.GetComponentInParent<Rigidbody>() == null;
    }

    private static void TryGripCorner(RigManager rm, PhysicsRig pr)
    {
        // Rising-edge tracking runs even while detached, so a grip held from before can never fire a corner.
        var leftRise = CrawlInput.LeftGrip > GripOn && _prevGripL <= GripOn;
        var rightRise = CrawlInput.RightGrip > GripOn && _prevGripR <= GripOn;
        _prevGripL = CrawlInput.LeftGrip;
        _prevGripR = CrawlInput.RightGrip;

        // Grip edges are tracked above even when this returns, so a grip held before attaching
        // never fires.
        if (!IsAttached || CrawlSettings.Corners.Value == CornerMode.StickOnly)
            return;
        if (Time.time - _lastGripCorner < GripCornerCooldown)
            return;

        // The right hand is tried only if the left didn't turn a corner.
        if ((leftRise && GripCorner(BoneLib.Player.LeftHand, rm, pr)) ||
            (rightRise && GripCorner(BoneLib.Player.RightHand, rm, pr)))
            _lastGripCorner = Time.time;
    }

    // Grabbing while attached turns onto the wall or ceiling the hand is gripping.
    private static bool GripCorner(Hand? hand, RigManager rm, PhysicsRig pr)
    {
        if (hand == null || pr.m_head == null)
            return false;
        // An ambush grab owns this hand.
        if (AmbushGrab.Engaged || AmbushGrab.TargetNear(hand))
            return false;
        if (Player.GetObjectInHand(hand) != null && !IsWorldGrip(hand))
            return false;
        if (!SurfaceAssist.FindGripSurface(pr.m_head.position, hand.transform.position, rm.transform,
                out var normal, out var point))
            return false;
        // A surface within CommitMinAngle of the current up is not a corner.
        if (Vector3.Angle(normal, SurfaceUp) < CommitMinAngle)
            return false;
        // Floors are walked onto, not gripped.
        if (Vector3.Dot(normal, Vector3.up) > 0.7f)
            return false;

        // Committing makes FixedTick aim the target normal and SurfacePoint at this surface until
        // UpdateCornerCommit releases it.
        _committed = true;
        _commitNormal = normal;
        _commitPoint = point;
        _commitTime = 0f;
        Main.Log.Msg($"Grip corner: turning onto surface {normal}");
        return true;
    }

    // Keeps a committed corner aimed at the wall being turned, so gravity steers around the corner.
    // Released when the body reaches it, after a timeout, or when the player heads away from it.
    private static void UpdateCornerCommit(ProbeResult probe, Vector3 moveDir, float dt)
    {
        // Instant snap finishes the turn in a frame - there's nothing to track.
        if (!IsAttached || CrawlSettings.InstantSnap.Value)
        {
            _committed = false;
            return;
        }

        // A lead surface turned well away from the current one starts (or replaces) the commit.
        if (CrawlSettings.Corners.Value != CornerMode.GripOnly && probe.HasLead &&
            Vector3.Angle(probe.LeadNormal, SurfaceUp) > CommitMinAngle)
        {
            // Only a lead more than CommitMinAngle from the current commit replaces it, so seeing
            // the same wall again doesn't restart the timer.
            if (!_committed || Vector3.Angle(probe.LeadNormal, _commitNormal) > CommitMinAngle)
            {
                _committed = true;
                _commitNormal = probe.LeadNormal;
                _commitPoint = probe.LeadPoint;
                _commitTime = 0f;
            }
        }

        if (!_committed)
            return;

        _commitTime += dt;

        // The same wall seen again: follow its point.
        if (probe.HasLead && Vector3.Angle(probe.LeadNormal, _commitNormal) < 15f)
            _commitPoint = probe.LeadPoint;

        var arrived = Vector3.Angle(SurfaceUp, _commitNormal) < CommitDoneAngle;
        var timedOut = _commitTime > CommitTimeout;
        // Moving with more than half the stick along the commit normal means heading away from the
        // new wall.
        var reversed = moveDir.sqrMagnitude > 0.25f && Vector3.Dot(moveDir.normalized, -_commitNormal) < -0.5f;

        if (arrived || timedOut || reversed)
            _committed = false;
    }

    /// <summary>
    /// Accumulator for one Probe call: weighted normal sum, best weights and the result being
    /// built; a new one is made per probe.
    /// </summary>
    private sealed class ProbeScan
    {
        public RigManager rm;
        public Vector3 up;
        public Vector3 sum;
        public float totalW;
        public ProbeResult result;
        public float bestW;
        public float wallThr;
        public float bestWallW;
        public float leadScore;

        /// <summary>
        /// Hits on the player's own rig and on non-kinematic bodies are ignored.
        /// </summary>
        internal void Cast(Vector3 origin, Vector3 dir, float maxDist, float weight, bool isBody, bool isPelvis = false)
        {
            var hit = Physics.SphereCast(origin, ProbeRadius, dir, out var info, maxDist, SurfaceMask,
                QueryTriggerInteraction.Ignore);
            if (hit && info.collider != null && info.collider.transform.IsChildOf(rm.transform))
                hit = false;
            if (hit && info.rigidbody != null && !info.rigidbody.isKinematic)
                hit = false;

            if (CrawlSettings.DebugRays.Value)
                DebugRays.Queue(origin, dir, hit ? info.distance : maxDist, hit ? DebugRays.Hit : DebugRays.Miss);

            if (!hit)
                return;

            // While attached, only body rays may report surfaces facing against the current up.
            if (IsAttached && !isBody && Vector3.Dot(info.normal, up) < -0.3f)
                return;

            // Weight falls linearly to 25% at full range, e.g. weight 1 at half range gives 0.625,
            // and minor colliders keep only 35%.
            var w = weight * (1f - Mathf.Clamp01(info.distance / maxDist) * 0.75f);
            if (!SurfaceAssist.IsMajor(info.collider))
                w *= 0.35f;

            sum += info.normal * w;
            totalW += w;
            result.Any = true;
            if (isBody)
                result.BodyContact = true;
            // Adding ProbeRadius measures to the contact rather than to where the sphere's centre
            // stopped.
            if (isPelvis)
                result.PelvisDistance = info.distance + ProbeRadius;

            if (w > bestW)
            {
                bestW = w;
                result.Point = info.point;
            }

            // A wall is a hit whose normal is below WallThreshold along world up; the heaviest one
            // is kept.
            if (Vector3.Dot(info.normal, Vector3.up) < wallThr && w > bestWallW)
            {
                bestWallW = w;
                result.HasWall = true;
                result.WallNormal = info.normal;
                result.WallPoint = info.point;
            }

            if (CrawlSettings.DebugRays.Value)
                DebugRays.Queue(info.point, info.normal, 0.3f, DebugRays.Normal);
        }

        internal void CastLead(Vector3 origin, Vector3 dir, float reach)
        {
            if (dir.sqrMagnitude < 0.0001f)
                return;
            dir.Normalize();

            if (!Physics.SphereCast(origin, ProbeRadius, dir, out var hit, reach, SurfaceMask,
                    QueryTriggerInteraction.Ignore))
                return;
            if (hit.collider == null || hit.collider.transform.IsChildOf(rm.transform))
                return;
            if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
                return;
            // Leads must turn at least 20 degrees from the current up and belong to a major
            // collider.
            if (Vector3.Angle(hit.normal, up) < 20f)
                return;
            if (!SurfaceAssist.IsMajor(hit.collider))
                return;

            // Nearer wins across every lead cast in a probe; e.g. a hit at 0.3 of a 0.6 reach
            // scores 0.5.
            var score = 1f - hit.distance / reach;
            if (score <= leadScore)
                return;

            leadScore = score;
            result.HasLead = true;
            result.LeadNormal = hit.normal;
            result.LeadPoint = hit.point;

            if (CrawlSettings.DebugRays.Value)
                DebugRays.Queue(hit.point, hit.normal, 0.45f, DebugRays.Lead);
        }
    }

    /// <summary>
    /// Matches ProbeScan.Cast so ProbeHand can take scan.Cast.
    /// </summary>
    private delegate void CastFn(Vector3 origin, Vector3 dir, float maxDist, float weight, bool isBody, bool isPelvis = false);

    /// <summary>
    /// Copied by value, so _lastProbe keeps its own snapshot.
    /// </summary>
    private struct ProbeResult
    {
        public bool BodyContact;
        public bool Any;
        public Vector3 Normal;
        public Vector3 Point;
        /// <summary>
        /// Stays PositiveInfinity when the pelvis ray missed.
        /// </summary>
        public float PelvisDistance;
        public bool HasWall;
        public Vector3 WallNormal;
        public Vector3 WallPoint;
        public bool HasLead;
        public Vector3 LeadNormal;
        public Vector3 LeadPoint;
    }
}
