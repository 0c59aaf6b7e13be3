using Il2CppSLZ.Marrow;
using UnityEngine;

namespace XenoCrawler;

/// <summary>
/// Per-frame capture of VR controller state while crawling.
/// Swap-aware: whichever OpenController's contRig is the player's left hand is "left".
///
/// Move = configurable stick. Turn = the other stick. Pounce = press + hold + release
/// of A/X (press start, charge 0-1 while held, fire on release). Latches stay set
/// until consumed so no input frame is ever missed.
/// </summary>
public static class CrawlInput
{
    public static Vector2 MoveStick;
    public static Vector2 TurnStick;
    public static bool LeftTrigger;
    public static bool RightTrigger;
    public static float LeftGrip;
    public static float RightGrip;

    // --- Tunables ---
    public const float HoldThreshold = 0.30f;   // seconds A must be held before pounce charges
    /// <summary>
    /// Charging runs from HoldThreshold to FullChargeTime. Holding 0.65 s gives (0.65 - 0.30) / 0.7
    /// = 0.5, holding 1.0 s gives 1.0, and anything under 0.30 s clamps to 0.
    /// </summary>
    public const float FullChargeTime = 1.00f;  // seconds of hold for a full 1x pounce

    static bool _prevLeftA, _prevRightA;
    static bool _tapLatch, _pounceLatch;
    static float _aDownTime = -1f, _pounceCharge;
    static bool _prevLeap, _leapLatch;
    static bool _prevGrabL, _prevGrabR, _grabLatch;
    static bool _prevBiteL, _prevBiteR, _biteLatchL, _biteLatchR;
    public static bool ForceGripLeft, ForceGripRight;

    /// <summary>0 = not charging, 1 = fully charged.</summary>
    public static float ChargeFraction => _aDownTime < 0f || !CrawlSettings.PounceEnabled.Value || !ServerPolicy.PounceAllowed
        ? 0f
        : Mathf.Clamp01((Time.time - _aDownTime - HoldThreshold) / (FullChargeTime - HoldThreshold));

    /// <summary>Consume the one-shot A-tap latch (toggle / reset actions).</summary>
    public static bool ConsumeTap()
    {
        var t = _tapLatch;
        _tapLatch = false;
        return t;
    }

    /// <summary>Consume the pounce latch; charge is valid only when true.</summary>
    public static bool ConsumePounce(out float charge)
    {
        charge = _pounceCharge;
        var p = _pounceLatch;
        _pounceLatch = false;
        return p;
    }

    /// <summary>
    /// Per-hand A edges: a press starts the hold; a release before HoldThreshold latches a tap, a
    /// longer one latches a pounce with the charge reached (a tap when pounce is off).
    /// </summary>
    internal static void FeedA(bool isLeft, bool pressed)
    {
        bool prev = isLeft ? _prevLeftA : _prevRightA;
        if (isLeft) _prevLeftA = pressed; else _prevRightA = pressed;
        if (pressed && !prev)
        {
            _aDownTime = Time.time;
        }
        else if (!pressed && prev && _aDownTime >= 0f)
        {
            bool pounce = Time.time - _aDownTime >= HoldThreshold && CrawlSettings.PounceEnabled.Value && ServerPolicy.PounceAllowed;
            if (pounce) { _pounceCharge = ChargeFraction; _pounceLatch = true; }
            else _tapLatch = true;
            _aDownTime = -1f;
        }
    }

    internal static void FeedGrabButton(bool isLeft, bool pressed)
    {
        bool prev = isLeft ? _prevGrabL : _prevGrabR;
        if (isLeft) _prevGrabL = pressed; else _prevGrabR = pressed;
        if (pressed && !prev) _grabLatch = true;
    }

    internal static void FeedBiteButton(bool isLeft, bool pressed)
    {
        bool prev = isLeft ? _prevBiteL : _prevBiteR;
        if (isLeft) _prevBiteL = pressed; else _prevBiteR = pressed;
        if (pressed && !prev)
        {
            if (isLeft) _biteLatchL = true; else _biteLatchR = true;
        }
    }

    internal static void FeedLeapButton(bool pressed)
    {
        // Latches only on the rising edge. ClearButtons does not reset _prevLeap, so a press held
        // through a clear fires again only after release and re-press.
        if (pressed && !_prevLeap) _leapLatch = true;
        _prevLeap = pressed;
    }

    public static bool ConsumeLeapPress()
    {
        var p = _leapLatch;
        _leapLatch = false;
        return p;
    }

    public static bool ConsumeGrabPress()
    {
        var p = _grabLatch;
        _grabLatch = false;
        return p;
    }

    public static bool ConsumeBitePress(out bool left, out bool right)
    {
        left = _biteLatchL;
        right = _biteLatchR;
        _biteLatchL = _biteLatchR = false;
        return left || right;
    }

    public static void ClearButtons()
    {
        _tapLatch = _pounceLatch = false;
        // -1 marks A as not held, which makes ChargeFraction read 0.
        _aDownTime = -1f;
        _grabLatch = false;
        _leapLatch = false;
        _biteLatchL = _biteLatchR = false;
    }

    public static void Clear()
    {
        MoveStick = TurnStick = Vector2.zero;
        LeftTrigger = RightTrigger = false;
        LeftGrip = RightGrip = 0f;
        // Forced grip is dropped too, so the controllers report their real grip again.
        ForceGripLeft = ForceGripRight = false;
        ClearButtons();
    }
}
