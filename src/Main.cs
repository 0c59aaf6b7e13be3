/*
 * Boots the mod under MelonLoader: it loads settings, applies two Harmony patch classes, hooks
 * BoneLib level and death events, and builds BoneMenu pages whose controls write straight into
 * CrawlSettings and save. Each frame and each physics step it drives the mod's subsystems in a
 * fixed order, and on every level load or unload it resets their per-level state. Calls into
 * FusionBridge other than registration go through pairs: an internal wrapper that checks
 * FusionPresent (most also catch and log exceptions) and a private non-inlined method that holds
 * the FusionBridge call. When LabFusion is missing or fails to register, the wrappers return fixed
 * fallbacks or route grabs through OfflineGrab.
 */
using System;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace XenoCrawler
{
    public class Main : MelonMod
    {
        public const string ModName = "XenoCrawler";
        public const string ModVersion = "1.8.2";
        /// <summary>
        /// Set once in OnInitializeMelon. Log below reads through it, so Log would fail on a null
        /// Instance if used before that point.
        /// </summary>
        public static Main Instance { get; private set; }
        public static MelonLogger.Instance Log => Instance.LoggerInstance;
        /// <summary>
        /// Decided in OnLateInitializeMelon and cleared again if registration throws. The Fusion
        /// wrappers check it first, so false sends everything to single-player fallbacks.
        /// </summary>
        public static bool FusionPresent { get; private set; }

        public override void OnInitializeMelon()
        {
            // Has to come first, since Log and the static wrappers reach the logger through
            // Instance.
            Instance = this;
            // Settings are loaded before BuildBoneMenu, which seeds every control from the current
            // setting values.
            CrawlSettings.Load();
            // Each patch class is applied explicitly by type through the Harmony instance
            // MelonLoader provides for this mod.
            HarmonyInstance.CreateClassProcessor(typeof(ControllerInputPatch)).Patch();
            HarmonyInstance.CreateClassProcessor(typeof(ControllerRigAlignPatch)).Patch();
            // Load and unload share one reset; the loaded-level argument is discarded.
            Hooking.OnLevelLoaded += _ => OnLevelChanged();
            Hooking.OnLevelUnloaded += OnLevelChanged;
            // Deaths of other rigs are ignored. Only the local player's rig is detached from its
            // surface.
            Hooking.OnPlayerDeath += rm =>
            {
                if (rm == Player.RigManager) SurfaceCrawler.ForceDetach();
            };
            BuildBoneMenu();
        }

        /// <summary>
        /// Runs after every mod's OnInitializeMelon, so a LabFusion assembly loaded as a mod is
        /// already in the AppDomain. The check compares the assembly's simple name exactly.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
            FusionPresent = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "LabFusion");
            if (FusionPresent)
            {
                TryRegisterFusion();
            }
            else LoggerInstance.Msg("LabFusion not found - running in single-player mode.");
        }

        /// <summary>
        /// Kept out of line, so FusionBridge is only reached when this method actually runs, and
        /// that happens only after the assembly check passed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void TryRegisterFusion()
        {
            try
            {
                FusionBridge.Register();
                LoggerInstance.Msg("LabFusion module registered.");
            }
            catch (Exception e)
            {
                // Clearing the flag turns every later wrapper into its single-player fallback
                // rather than calling into a module that failed to register.
                FusionPresent = false;
                LoggerInstance.Error($"Failed to register LabFusion module, multiplayer sync disabled: {e}");
            }
        }

        /// <summary>
        /// Does nothing when Fusion is absent or rb is null. A failure is logged as a warning and
        /// otherwise swallowed, so callers get no signal whether ownership was taken.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void TryTakeOwnership(Rigidbody rb)
        {
            if (!FusionPresent || rb == null) return;
            try { TakeOwnershipFusion(rb); } catch (Exception e) { Log.Warning($"Couldn't take network ownership: {e.Message}"); }
        }

        /// <summary>
        /// Like the other *Fusion methods here, this only forwards to FusionBridge. Keeping it
        /// non-inlined confines references to FusionBridge to methods that run behind a
        /// FusionPresent check, and any exception it raises is caught in the calling wrapper.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void TakeOwnershipFusion(Rigidbody rb)
        {
            FusionBridge.TakeOwnership(rb);
        }

        internal static bool TryGetPlayerId(RigManager rig, out byte id)
        {
            // id is 0 on every false return, so callers must check the result rather than the id.
            id = 0;
            if (!FusionPresent || rig == null) return false;
            try { return TryGetPlayerIdFusion(rig, out id); }
            catch (Exception e) { Log.Warning($"Player lookup failed: {e.Message}"); return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TryGetPlayerIdFusion(RigManager rig, out byte id)
        {
            return FusionBridge.TryGetPlayerId(rig, out id);
        }

        internal static bool TryNativeGrab(Hand hand, Collider col)
        {
            // Outside a server session, including when Fusion is installed but not connected,
            // grabbing is done locally by OfflineGrab. Inside one, a failure logs a warning and
            // reports false.
            if (!IsInServer) return OfflineGrab.TryAttach(hand, col);
            try { return TryNativeGrabFusion(hand, col); }
            catch (Exception e) { Log.Warning($"Native grab failed: {e.Message}"); return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TryNativeGrabFusion(Hand hand, Collider col)
        {
            return FusionBridge.TryNativeGrab(hand, col);
        }

        internal static void ReleaseNativeGrab(Hand hand)
        {
            // A null hand is ignored. The split mirrors TryNativeGrab, so a grab made through one
            // path is released through the same path as long as the session state hasn't changed
            // in between.
            if (hand == null) return;
            if (!IsInServer) { OfflineGrab.TryDetach(hand); return; }
            try { ReleaseNativeGrabFusion(hand); }
            catch (Exception e) { Log.Warning($"Native release failed: {e.Message}"); }
        }

        internal static bool TryGetPlayerRig(byte id, out RigManager rig)
        {
            // rig stays null on every false return, including when Fusion is absent.
            rig = null;
            if (!FusionPresent) return false;
            try { return TryGetPlayerRigFusion(id, out rig); }
            catch (Exception e) { Log.Warning($"Player rig lookup failed: {e.Message}"); return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TryGetPlayerRigFusion(byte id, out RigManager rig)
        {
            return FusionBridge.TryGetPlayerRig(id, out rig);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ReleaseNativeGrabFusion(Hand hand)
        {
            FusionBridge.ReleaseNativeGrab(hand);
        }

        /// <summary>
        /// The short-circuit keeps IsInServerFusion from running without Fusion. This property has
        /// no try/catch, so an exception from FusionBridge.IsInServer reaches whoever reads it.
        /// </summary>
        internal static bool IsInServer => FusionPresent && IsInServerFusion();
        internal static bool PlayerHasMod(byte id)
        {
            // Returns false without Fusion and on any exception, so an unknown player is treated
            // as not running the mod.
            if (!FusionPresent) return false;
            try { return PlayerHasModFusion(id); } catch { return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool PlayerHasModFusion(byte id)
        {
            return FusionBridge.PlayerHasMod(id);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsInServerFusion()
        {
            return FusionBridge.IsInServer;
        }

        internal static bool IsOwnedLocally(Rigidbody rb)
        {
            // Defaults to true without Fusion and on any exception, so single-player code treats
            // every body as locally owned.
            if (!FusionPresent) return true;
            try { return IsOwnedLocallyFusion(rb); } catch { return true; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsOwnedLocallyFusion(Rigidbody rb)
        {
            return FusionBridge.IsOwnedLocally(rb);
        }

        internal static void SendLethalBite(byte target, Vector3 origin, Vector3 dir)
        {
            // Off returns before anything else. Kill sends a fixed damage of 1000; other modes
            // send the Player Damage slider value, for example 2.5 if it is set to 2.5. Without
            // Fusion the damage is computed but nothing is sent.
            BitePlayerMode mode = CrawlSettings.BitePlayers.Value;
            if (mode == BitePlayerMode.Off) return;

            float damage = mode == BitePlayerMode.Kill ? 1000f : CrawlSettings.HeadbiteDamage.Value;
            if (!FusionPresent) return;
            try { SendLethalBiteFusion(target, origin, dir, damage); }
            catch (Exception e) { Log.Warning($"Couldn't send headbite: {e.Message}"); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SendLethalBiteFusion(byte target, Vector3 origin, Vector3 dir, float damage)
        {
            FusionBridge.SendLethalBite(target, origin, dir, damage);
        }

        internal static void BroadcastBite(Vector3 origin, Vector3 dir)
        {
            // Without Fusion this is a no-op; a send failure only logs a warning.
            if (!FusionPresent) return;
            try { BroadcastBiteFusion(origin, dir); } catch (Exception e) { Log.Warning($"Couldn't broadcast bite: {e.Message}"); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void BroadcastBiteFusion(Vector3 origin, Vector3 dir)
        {
            FusionBridge.BroadcastBite(origin, dir);
        }

        internal static void SendPlayerGrab(byte target, bool active, Vector3 point, float strength, bool reliable)
        {
            // All arguments, including the reliable flag, are forwarded unchanged, so the caller
            // chooses the delivery. Without Fusion nothing is sent.
            if (!FusionPresent) return;
            try { SendPlayerGrabFusion(target, active, point, strength, reliable); }
            catch (Exception e) { Log.Warning($"Couldn't send grab: {e.Message}"); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SendPlayerGrabFusion(byte target, bool active, Vector3 point, float strength, bool reliable)
        {
            FusionBridge.SendPlayerGrab(target, active, point, strength, reliable);
        }

        /// <summary>
        /// Used for both level load and unload, so state from the old level is cleared as soon as
        /// it goes away and again when the new one arrives. FusionTick is reset only when Fusion is
        /// present, because it is only ticked then.
        /// </summary>
        private static void OnLevelChanged()
        {
            SurfaceCrawler.ResetState();
            AmbushGrab.ResetState();
            GrabbedBy.ResetState();
            Headbite.ResetState();
            JawFx.ClearAll();
            IdleSway.ResetState();
            Stamina.ResetState();
            LightSense.ResetState();
            StaminaBar.Destroy();
            DebugRays.Clear();
            LimbClearance.ClearCache();
            SurfaceAssist.ClearCache();
            if (FusionPresent) FusionTick.Reset();
        }

        public override void OnUpdate()
        {
            // Frame-rate work scaled by deltaTime. ServerPolicy ticks before the other systems in
            // each frame.
            ServerPolicy.Tick(Time.deltaTime);
            LightSense.Update(Time.deltaTime);
            Headbite.Update(Time.deltaTime);
            JawFx.Update(Time.deltaTime);
            if (FusionPresent) FusionTick.Update();
        }

        public override void OnFixedUpdate()
        {
            // Physics-step work scaled by fixedDeltaTime, with PerfTick advanced first each step.
            // Stamina reads IsScuttling after SurfaceCrawler.FixedTick has run in the same step;
            // moving Stamina above the crawler would have it read the value from before this
            // step's tick.
            PerfTick.Advance();
            SurfaceCrawler.FixedTick(Time.fixedDeltaTime);
            AmbushGrab.FixedTick(Time.fixedDeltaTime);
            GrabbedBy.FixedTick(Time.fixedDeltaTime);
            IdleSway.FixedTick(Time.fixedDeltaTime);
            Stamina.FixedTick(Time.fixedDeltaTime, SurfaceCrawler.IsScuttling);
            if (FusionPresent) FusionTick.FixedUpdate(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Runs after all Update calls in the frame, so debug rays queued during Update and
        /// FixedUpdate are flushed once per frame.
        /// </summary>
        public override void OnLateUpdate() { DebugRays.Flush(); StaminaBar.LateUpdate(Time.deltaTime); }

        /// <summary>
        /// Each control starts from the setting's current value, and most write back through Set,
        /// which saves on every change. Float controls take start value, step, minimum and maximum
        /// in that order. For example, Crawl Speed moves in 0.25 steps between 0.25 and 10.
        /// </summary>
        private static void BuildBoneMenu()
        {
            var equipColor = new Color(0.45f, 1f, 0.55f);
            var dropColor = new Color(1f, 0.75f, 0.3f);

            var page = Page.Root.CreatePage("Xeno Crawler", equipColor);
            // Disabling also calls SurfaceCrawler.ForceDetach before saving; enabling only stores
            // and saves the value.
            page.CreateBool("Enabled", equipColor, CrawlSettings.Enabled.Value, v =>
            {
                CrawlSettings.Enabled.Value = v;
                if (!v) SurfaceCrawler.ForceDetach();
                CrawlSettings.Save();
            });
            page.CreateFunction("Drop From Surface", dropColor, () => SurfaceCrawler.ForceDetach(true, 0f, true));
            // Enum callbacks hand back a plain Enum, so each is cast to the setting's own enum
            // type before storing.
            page.CreateEnum("Latch Mode", equipColor, CrawlSettings.Latch.Value, v =>
                Set(CrawlSettings.Latch, (LatchMode)v));
            page.CreateEnum("Corner Transitions", equipColor, CrawlSettings.Corners.Value, v =>
                Set(CrawlSettings.Corners, (CornerMode)v));
            page.CreateBool("Release Grip To Drop", equipColor, CrawlSettings.ReleaseGripToDrop.Value, v =>
                Set(CrawlSettings.ReleaseGripToDrop, v));

            var crawlPage = page.CreatePage("Crawl Locomotion", Color.white);
            // The start value comes from the saved setting and is passed to the slider without
            // clamping, so a value edited outside the menu can fall outside 0.25 to 10.
            crawlPage.CreateFloat("Crawl Speed", Color.white, CrawlSettings.CrawlSpeed.Value, 0.25f, 0.25f, 10f,
                v => Set(CrawlSettings.CrawlSpeed, v));
            crawlPage.CreateFloat("Acceleration", Color.white, CrawlSettings.CrawlAcceleration.Value, 1f, 2f, 60f,
                v => Set(CrawlSettings.CrawlAcceleration, v));
            crawlPage.CreateFloat("Stickiness Force", Color.white, CrawlSettings.Stickiness.Value, 5f, 0f, 150f,
                v => Set(CrawlSettings.Stickiness, v));
            crawlPage.CreateFloat("Surface Gravity", Color.white, CrawlSettings.SurfaceGravity.Value, 0.5f, 1f, 30f,
                v => Set(CrawlSettings.SurfaceGravity, v));
            crawlPage.CreateFloat("Probe Distance", Color.white, CrawlSettings.ProbeDistance.Value, 0.1f, 0.4f, 3.0f,
                v => Set(CrawlSettings.ProbeDistance, v));
            crawlPage.CreateFloat("Wall Threshold", Color.white, CrawlSettings.WallThreshold.Value, 0.05f, 0.1f, 0.95f,
                v => Set(CrawlSettings.WallThreshold, v));
            crawlPage.CreateFloat("Turn Speed", Color.white, CrawlSettings.TurnSpeed.Value, 10f, 0f, 360f,
                v => Set(CrawlSettings.TurnSpeed, v));
            crawlPage.CreateBool("Swap Sticks", Color.white, CrawlSettings.SwapSticks.Value, v => Set(CrawlSettings.SwapSticks, v));
            crawlPage.CreateBool("Hand-Over-Hand", Color.white, CrawlSettings.HandOverHand.Value, v => Set(CrawlSettings.HandOverHand, v));
            crawlPage.CreateFloat("Hand Pull Strength", Color.white, CrawlSettings.HandPullStrength.Value, 5f, 0f, 200f,
                v => Set(CrawlSettings.HandPullStrength, v));
            crawlPage.CreateBool("Limb Anti-Clip", Color.white, CrawlSettings.LimbAntiClip.Value, v => Set(CrawlSettings.LimbAntiClip, v));
            crawlPage.CreateBool("Slippery Feet (Latched)", Color.white, CrawlSettings.SlipperyFeet.Value, v => Set(CrawlSettings.SlipperyFeet, v));
            crawlPage.CreateFloat("Grip Reach Past Hand", Color.white, CrawlSettings.GripReachBeyond.Value, 0.05f, 0.1f, 2.0f,
                v => Set(CrawlSettings.GripReachBeyond, v));
            crawlPage.CreateFloat("Leg Straighten", Color.white, CrawlSettings.LegStraighten.Value, 0.1f, 0f, 3f,
                v => Set(CrawlSettings.LegStraighten, v));
            crawlPage.CreateFloat("Ceiling Leg Lock", Color.white, CrawlSettings.CeilingLegLock.Value, 0.1f, 0f, 3f,
                v => Set(CrawlSettings.CeilingLegLock, v));
            crawlPage.CreateFloat("Limb Skin Gap", Color.white, CrawlSettings.LimbSkin.Value, 0.005f, 0f, 0.15f,
                v => Set(CrawlSettings.LimbSkin, v));

            var acid = new Color(0.6f, 0.35f, 1f);
            // Sliders on this page share the acid color. Each one follows the same start, step,
            // minimum, maximum order, so Latch Reach steps by 0.1 between 0.3 and 2.
            var xenoPage = page.CreatePage("Xenomorph", acid);
            xenoPage.CreateFloat("Transition Time (s)", acid, CrawlSettings.TransitionTime.Value, 0.05f, 0.1f, 2.0f,
                v => Set(CrawlSettings.TransitionTime, v));
            xenoPage.CreateBool("Instant Snap", acid, CrawlSettings.InstantSnap.Value, v => Set(CrawlSettings.InstantSnap, v));
            xenoPage.CreateFloat("Latch Reach", acid, CrawlSettings.LatchReach.Value, 0.1f, 0.3f, 2f,
                v => Set(CrawlSettings.LatchReach, v));
            xenoPage.CreateBool("Air Latch (Automatic mode)", acid, CrawlSettings.AirLatch.Value,
                v => Set(CrawlSettings.AirLatch, v));
            xenoPage.CreateBool("Pounce (hold A)", acid, CrawlSettings.PounceEnabled.Value,
                v => Set(CrawlSettings.PounceEnabled, v));
            xenoPage.CreateFloat("Pounce Min Speed", acid, CrawlSettings.PounceMinSpeed.Value, 0.5f, 1f, 20f,
                v => Set(CrawlSettings.PounceMinSpeed, v));
            xenoPage.CreateFloat("Pounce Max Speed", acid, CrawlSettings.PounceMaxSpeed.Value, 0.5f, 2f, 30f,
                v => Set(CrawlSettings.PounceMaxSpeed, v));
            xenoPage.CreateFloat("Scuttle Multiplier", acid, CrawlSettings.ScuttleMultiplier.Value, 0.05f, 1f, 3f,
                v => Set(CrawlSettings.ScuttleMultiplier, v));
            xenoPage.CreateFloat("Drop Push", acid, CrawlSettings.DropPush.Value, 0.1f, 0f, 3f, v => Set(CrawlSettings.DropPush, v));
            xenoPage.CreateFloat("Ceiling Ambush Boost", acid, CrawlSettings.AmbushBoost.Value, 0.5f, 0f, 15f,
                v => Set(CrawlSettings.AmbushBoost, v));
            xenoPage.CreateBool("Ceiling Ambush Grab", acid, CrawlSettings.AmbushGrab.Value,
                v => Set(CrawlSettings.AmbushGrab, v));
            xenoPage.CreateBool("Surface Leap (click move stick)", acid, CrawlSettings.SurfaceLeap.Value,
                v => Set(CrawlSettings.SurfaceLeap, v));
            xenoPage.CreateFloat("Leap Range", acid, CrawlSettings.LeapRange.Value, 0.5f, 1f, 10f, v => Set(CrawlSettings.LeapRange, v));
            xenoPage.CreateFloat("Leap Speed", acid, CrawlSettings.LeapSpeed.Value, 0.5f, 1f, 12f, v => Set(CrawlSettings.LeapSpeed, v));
            xenoPage.CreateEnum("Grab Button", acid, CrawlSettings.GrabButton.Value, v =>
                Set(CrawlSettings.GrabButton, (GrabButtonMode)v));
            xenoPage.CreateBool("Grab From Walls", acid, CrawlSettings.GrabFromWalls.Value, v => Set(CrawlSettings.GrabFromWalls, v));
            xenoPage.CreateBool("Grab Players", acid, CrawlSettings.GrabPlayers.Value, v => Set(CrawlSettings.GrabPlayers, v));
            // Switching this off also releases any current hold by another player through
            // GrabbedBy.Release.
            xenoPage.CreateBool("Players Can Grab Me", acid, CrawlSettings.CanBeGrabbed.Value, v =>
            {
                Set(CrawlSettings.CanBeGrabbed, v);
                if (!v) GrabbedBy.Release();
            });
            xenoPage.CreateFloat("Grab Descend Reach", acid, CrawlSettings.DescendReach.Value, 0.25f, 0.5f, 4f, v => Set(CrawlSettings.DescendReach, v));
            xenoPage.CreateFloat("Max Drop Depth", acid, CrawlSettings.MaxDescend.Value, 0.1f, 0.2f, 3f, v => Set(CrawlSettings.MaxDescend, v));
            xenoPage.CreateFloat("Descend Speed", acid, CrawlSettings.DescendSpeed.Value, 0.1f, 0.3f, 4f, v => Set(CrawlSettings.DescendSpeed, v));
            xenoPage.CreateFloat("Grab Contact Gap", acid, CrawlSettings.GrabContact.Value, 0.01f, 0f, 0.3f, v => Set(CrawlSettings.GrabContact, v));
            xenoPage.CreateFloat("Held NPC Weight", acid, CrawlSettings.VictimWeight.Value, 0.1f, 0f, 1f, v => Set(CrawlSettings.VictimWeight, v));
            xenoPage.CreateBool("Rise With Victim", acid, CrawlSettings.RiseWithVictim.Value, v => Set(CrawlSettings.RiseWithVictim, v));
            xenoPage.CreateBool("Rise With Players", acid, CrawlSettings.RiseWithPlayers.Value, v => Set(CrawlSettings.RiseWithPlayers, v));
            xenoPage.CreateFloat("Rise With Victim Speed", acid, CrawlSettings.RiseWithVictimSpeed.Value, 0.1f, 0.1f, 2f, v => Set(CrawlSettings.RiseWithVictimSpeed, v));
            // This slider steps by 10 between 20 and 400, coarser than the others on this page.
            xenoPage.CreateFloat("No-Grip Hold Strength", acid, CrawlSettings.AmbushPullStrength.Value, 10f, 20f, 400f,
                v => Set(CrawlSettings.AmbushPullStrength, v));
            xenoPage.CreateBool("Idle Sway", acid, CrawlSettings.IdleSway.Value, v => Set(CrawlSettings.IdleSway, v));
            xenoPage.CreateFloat("Sway Intensity", acid, CrawlSettings.SwayIntensity.Value, 0.1f, 0f, 3f,
                v => Set(CrawlSettings.SwayIntensity, v));

            var biteRed = new Color(0.9f, 0.3f, 0.35f);
            var bitePage = page.CreatePage("Headbite", biteRed);
            bitePage.CreateBool("Headbite", biteRed, CrawlSettings.HeadbiteEnabled.Value,
                v => Set(CrawlSettings.HeadbiteEnabled, v));
            // Both bite enums are cast back to their own types: BiteInputMode for the input and
            // BiteButtonMode for the button.
            bitePage.CreateEnum("Bite Input", biteRed, CrawlSettings.BiteInput.Value,
                v => Set(CrawlSettings.BiteInput, (BiteInputMode)v));
            bitePage.CreateEnum("Bite Button", biteRed, CrawlSettings.BiteButton.Value,
                v => Set(CrawlSettings.BiteButton, (BiteButtonMode)v));
            bitePage.CreateFloat("Thrust Speed (m/s)", biteRed, CrawlSettings.ThrustSpeed.Value, 0.1f, 0.6f, 5f,
                v => Set(CrawlSettings.ThrustSpeed, v));
            bitePage.CreateFloat("Bite Reach", biteRed, CrawlSettings.BiteReach.Value, 0.05f, 0.15f, 1.2f,
                v => Set(CrawlSettings.BiteReach, v));
            bitePage.CreateFloat("Cooldown (s)", biteRed, CrawlSettings.BiteCooldown.Value, 0.25f, 0.25f, 10f,
                v => Set(CrawlSettings.BiteCooldown, v));
            bitePage.CreateFloat("Stamina Cost", biteRed, CrawlSettings.BiteStaminaCost.Value, 5f, 0f, 100f,
                v => Set(CrawlSettings.BiteStaminaCost, v));
            // This setting feeds SendLethalBite, where Off stops sending and Kill overrides the
            // Player Damage value below.
            bitePage.CreateEnum("Bite Players", biteRed, CrawlSettings.BitePlayers.Value,
                v => Set(CrawlSettings.BitePlayers, (BitePlayerMode)v));
            bitePage.CreateFloat("Player Damage", biteRed, CrawlSettings.HeadbiteDamage.Value, 0.05f, 0.05f, 100f,
                v => Set(CrawlSettings.HeadbiteDamage, v));

            var vitals = new Color(1f, 0.85f, 0.3f);
            var vitalsPage = page.CreatePage("Stamina & Light", vitals);
            vitalsPage.CreateBool("Stamina", vitals, CrawlSettings.StaminaEnabled.Value,
                v => Set(CrawlSettings.StaminaEnabled, v));
            vitalsPage.CreateBool("Stamina Bar", vitals, CrawlSettings.StaminaBar.Value,
                v => Set(CrawlSettings.StaminaBar, v));
            vitalsPage.CreateEnum("Bar Position", vitals, CrawlSettings.StaminaBarPosition.Value,
                v => Set(CrawlSettings.StaminaBarPosition, (BarPosition)v));
            vitalsPage.CreateBool("Auto-Hide When Full", vitals, CrawlSettings.StaminaBarAutoHide.Value,
                v => Set(CrawlSettings.StaminaBarAutoHide, v));
            vitalsPage.CreateFloat("Stamina Regen /s", vitals, CrawlSettings.StaminaRegen.Value, 1f, 1f, 60f,
                v => Set(CrawlSettings.StaminaRegen, v));
            vitalsPage.CreateFloat("Scuttle Drain /s", vitals, CrawlSettings.ScuttleDrain.Value, 1f, 0f, 60f,
                v => Set(CrawlSettings.ScuttleDrain, v));
            // Min and max pounce costs are separate sliders with the same 0 to 100 range, and
            // nothing here keeps min at or below max.
            vitalsPage.CreateFloat("Pounce Cost Min", vitals, CrawlSettings.PounceCostMin.Value, 5f, 0f, 100f,
                v => Set(CrawlSettings.PounceCostMin, v));
            vitalsPage.CreateFloat("Pounce Cost Max", vitals, CrawlSettings.PounceCostMax.Value, 5f, 0f, 100f,
                v => Set(CrawlSettings.PounceCostMax, v));
            vitalsPage.CreateBool("Light Sensitivity", vitals, CrawlSettings.LightEnabled.Value,
                v => Set(CrawlSettings.LightEnabled, v));
            vitalsPage.CreateFloat("Dark Threshold", vitals, CrawlSettings.DarkThreshold.Value, 0.01f, 0f, 2f,
                v => Set(CrawlSettings.DarkThreshold, v));
            vitalsPage.CreateFloat("Bright Threshold", vitals, CrawlSettings.BrightThreshold.Value, 0.05f, 0.05f, 5f,
                v => Set(CrawlSettings.BrightThreshold, v));
            vitalsPage.CreateFloat("Speed In Dark", vitals, CrawlSettings.DarkSpeed.Value, 0.05f, 0.5f, 2f,
                v => Set(CrawlSettings.DarkSpeed, v));
            vitalsPage.CreateFloat("Speed In Light", vitals, CrawlSettings.BrightSpeed.Value, 0.05f, 0.2f, 1.5f,
                v => Set(CrawlSettings.BrightSpeed, v));
            vitalsPage.CreateFunction("Show Stamina & Light", vitals, () =>
            {
                // Stamina is shown against its maximum of 100. Darkness is formatted as a whole
                // percentage, so 0.42 shows as 42 % (the exact form depends on culture).
                string msg = $"Stamina {(Stamina.Enabled ? $"{Stamina.Value:F0}/{Stamina.Max:F0}{(Stamina.Exhausted ? " (exhausted)" : "")}" : "off")} | "
                             + $"Light {(LightSense.Enabled ? $"{LightSense.Luminance:F3} (darkness {LightSense.Darkness:P0})" : "off")}";
                // The same text goes to the log and, through ServerPolicy.Notify, to an on-screen
                // message.
                Log.Msg(msg);
                ServerPolicy.Notify(ModName, msg);
            });

            var server = new Color(1f, 0.45f, 0.45f);
            // Host rules are stored and saved like any other setting; this menu only writes them.
            var serverPage = page.CreatePage("Server (Host)", server);
            serverPage.CreateBool("Allow XenoCrawler", server, CrawlSettings.ServerAllowCrawl.Value,
                v => Set(CrawlSettings.ServerAllowCrawl, v));
            serverPage.CreateBool("Allow Pounce", server, CrawlSettings.ServerAllowPounce.Value,
                v => Set(CrawlSettings.ServerAllowPounce, v));
            serverPage.CreateEnum("Stamina Rule", server, CrawlSettings.ServerStaminaRule.Value,
                v => Set(CrawlSettings.ServerStaminaRule, (ServerRule)v));
            serverPage.CreateEnum("Light Rule", server, CrawlSettings.ServerLightRule.Value,
                v => Set(CrawlSettings.ServerLightRule, (ServerRule)v));
            serverPage.CreateBool("Allow Headbite", server, CrawlSettings.ServerAllowHeadbite.Value,
                v => Set(CrawlSettings.ServerAllowHeadbite, v));
            serverPage.CreateBool("Allow Grabbing Players", server, CrawlSettings.ServerAllowPlayerGrab.Value,
                v => Set(CrawlSettings.ServerAllowPlayerGrab, v));
            serverPage.CreateBool("Allow Ambush Grab", server, CrawlSettings.ServerAllowAmbushGrab.Value,
                v => Set(CrawlSettings.ServerAllowAmbushGrab, v));
            serverPage.CreateFunction("Show Server Status", server, () =>
            {
                // Logs first, so the status is recorded even if the popup fails. The empty catch
                // then drops any notification error, leaving only the log line.
                Log.Msg(ServerPolicy.Status);
                try
                {
                    Notifier.Send(new Notification
                    {
                        Title = ModName,
                        Message = ServerPolicy.Status,
                        ShowTitleOnPopup = true,
                        PopupLength = 4f,
                    });
                }
                catch { }
            });

            var debug = page.CreatePage("Debug", Color.cyan);
            debug.CreateBool("Performance Mode", Color.cyan, CrawlSettings.PerformanceMode.Value, v => Set(CrawlSettings.PerformanceMode, v));
            // Turning rays off also clears any rays already drawn or queued.
            debug.CreateBool("Show Normal Rays", Color.cyan, CrawlSettings.DebugRays.Value, v =>
            {
                Set(CrawlSettings.DebugRays, v);
                if (!v) DebugRays.Clear();
            });
            // Dumps attachment state, surface up vector, Fusion presence and server status in one
            // line for troubleshooting.
            debug.CreateFunction("Log State", Color.cyan,
                () => Log.Msg($"Attached={SurfaceCrawler.IsAttached} Up={SurfaceCrawler.SurfaceUp} Fusion={FusionPresent} | {ServerPolicy.Status}"));
        }

        /// <summary>
        /// Writes the entry and calls CrawlSettings.Save right away, so every slider step or toggle
        /// triggers a save; there is no batching.
        /// </summary>
        private static void Set<T>(MelonLoader.MelonPreferences_Entry<T> entry, T value)
        {
            entry.Value = value;
            CrawlSettings.Save();
        }
    }
}
