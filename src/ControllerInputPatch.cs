/*
 * Runs after each controller's native update for the local player's rig and copies its thumbstick,
 * buttons, triggers and grip into CrawlInput, where the crawl code reads them. Button states go in
 * through the Feed methods, which turn them into latched press edges. While native locomotion is
 * suppressed, the inputs the crawl code uses are cleared on the controller, so the game does not
 * also act on them. A second patch wraps the rig's early update so the playspace is aligned before
 * it runs and reasserted after it.
 */
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace XenoCrawler;

[HarmonyPatch(typeof(OpenController), nameof(OpenController.OnUpdate))]
public static class ControllerInputPatch
{
    [HarmonyPostfix]
    public static void Postfix(OpenController __instance)
    {
        var player = Player.RigManager;
        if (player == null || __instance.contRig == null || __instance.contRig.manager != player)
            return;

        // Any controller whose pointer is not the left one is treated as the right hand, including
        // when LeftController is null.
        var isLeft = Player.LeftController != null && __instance.Pointer == Player.LeftController.Pointer;
        bool swap = CrawlSettings.SwapSticks.Value;
        // Right hand unless swapped: by default the right hand moves and the left turns.
        bool drivesMove = isLeft == swap; // true when this OpenController drives the move stick
        var grabMode = CrawlSettings.GrabButton.Value;
        bool grabUsesThisClick = grabMode == GrabButtonMode.MoveStickClick && drivesMove ||
                                 grabMode == GrabButtonMode.TurnStickClick && !drivesMove;

        if (drivesMove)
            CrawlInput.MoveStick = __instance._thumbstickAxis;
        else
            CrawlInput.TurnStick = __instance._thumbstickAxis;

        CrawlInput.FeedA(isLeft, __instance._aButton);
        bool grabDown = grabUsesThisClick ? __instance._thumbstick :
            grabMode == GrabButtonMode.BOrY && __instance._bButton;
        CrawlInput.FeedGrabButton(isLeft, grabDown);
        // Leap takes the stick click that grab leaves free: the move click when grab uses the turn
        // click, and the turn click for every other grab mode.
        bool leapUsesMoveClick = grabMode == GrabButtonMode.TurnStickClick;
        bool leapUsesThisClick = CrawlSettings.SurfaceLeap.Value && drivesMove == leapUsesMoveClick;
        if (leapUsesThisClick) CrawlInput.FeedLeapButton(__instance._thumbstick);

        var biteMode = CrawlSettings.BiteButton.Value;
        // Bite only takes B/Y when grab does not, so one button never feeds both.
        bool biteUsesBY = biteMode == BiteButtonMode.BOrY && grabMode != GrabButtonMode.BOrY;
        bool biteDown = biteMode switch
        {
            BiteButtonMode.EitherTrigger => __instance._primaryInteractionButton,
            BiteButtonMode.LeftTrigger => isLeft && __instance._primaryInteractionButton,
            BiteButtonMode.RightTrigger => !isLeft && __instance._primaryInteractionButton,
            BiteButtonMode.BOrY => biteUsesBY && __instance._bButton,
            _ => false
        };
        CrawlInput.FeedBiteButton(isLeft, biteDown);

        if (isLeft)
        {
            CrawlInput.LeftTrigger = __instance._primaryInteractionButton;
            CrawlInput.LeftGrip = __instance._solvedGrip;
        }
        else
        {
            CrawlInput.RightTrigger = __instance._primaryInteractionButton;
            CrawlInput.RightGrip = __instance._solvedGrip;
        }

        // Clearing happens after feeding, so CrawlInput keeps the real values while the game sees
        // no input. Stick clicks and B are cleared only when crawl actions use them.
        if (SurfaceCrawler.SuppressNativeLocomotion)
        {
            __instance._thumbstickAxis = Vector2.zero;
            __instance._aButton = false;
            __instance._aButtonDown = false;
            __instance._aButtonUp = false;
            if (grabUsesThisClick || leapUsesThisClick)
            {
                __instance._thumbstick = false;
                __instance._thumbstickDown = false;
                __instance._thumbstickUp = false;
            }
            if (grabMode == GrabButtonMode.BOrY || biteUsesBY)
            {
                __instance._bButton = false;
                __instance._bButtonDown = false;
                __instance._bButtonUp = false;
            }
        }

        // Force full grip after the native update when requested.
        bool forceGrip = isLeft ? CrawlInput.ForceGripLeft : CrawlInput.ForceGripRight;
        // Full grip is forced after the real grip was recorded, so CrawlInput still holds the true
        // value.
        if (forceGrip) __instance._solvedGrip = 1f;
    }
}

[HarmonyPatch(typeof(OpenControllerRig), nameof(OpenControllerRig.OnEarlyUpdate))]
public static class ControllerRigAlignPatch
{
    [HarmonyPrefix]
    public static void Prefix(OpenControllerRig __instance)
    {
        if (__instance.manager == null || __instance.manager != Player.RigManager) return;
        // Alignment runs before the rig's early update, and ReassertPlayspace runs after it in the
        // postfix.
        SurfaceCrawler.AlignPlayspace(__instance, Time.deltaTime);
    }

    [HarmonyPostfix]
    public static void Postfix(OpenControllerRig __instance)
    {
        if (__instance.manager == null || __instance.manager != Player.RigManager) return;
        SurfaceCrawler.ReassertPlayspace(__instance);
    }
}
