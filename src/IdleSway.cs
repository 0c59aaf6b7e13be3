using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace XenoCrawler;

/// <summary>
/// A crawler that has stopped moving doesn't go rigid. After a short delay it starts a slow sway:
/// a low rock toward and away from the surface, a sideways drift along it, and a randomised twist
/// every few seconds. Everything fades in so it never starts abruptly.
/// </summary>
public static class IdleSway
{
    private const float StartDelay = 0.6f;   // hold still this long before starting to sway
    private const float FadeIn = 1.0f;       // ramp up over this, so it never starts abruptly
    private static float _idle;
    private static float _phase;
    private static float _nextTwitch;
    private static Vector3 _twitchAxis;
    private static float _twitchTimeLeft;
    private const float TwitchDuration = 0.15f;
    private const float StickDeadzone = 0.15f;

    public static void FixedTick(float dt)
    {
        // Leaving the surface or disabling sway resets the idle timer, so the sway restarts from
        // the full delay.
        if (!SurfaceCrawler.IsAttached || !CrawlSettings.IdleSway.Value) { _idle = 0f; return; }
        // A stick magnitude below 0.15 with no charge counts as still. Any input resets the timer
        // at once, which stops the sway.
        _idle = CrawlInput.MoveStick.magnitude < StickDeadzone && CrawlInput.ChargeFraction <= 0f ? _idle + dt : 0f;
        if (_idle < StartDelay) { return; }
        var rig = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig : null;
        var pelvis = rig != null && rig.torso != null ? rig.torso.rbPelvis : null;
        if (pelvis == null) { return; }

        float intensity = CrawlSettings.SwayIntensity.Value;
        // For example, idle 1.1 s gives (1.1 - 0.6) / 1.0 = 0.5, times the intensity. An intensity
        // of 0 returns here.
        float fade = Mathf.Clamp01((_idle - StartDelay) / FadeIn) * intensity;
        if (fade <= 0f) { return; }

        Vector3 up = SurfaceCrawler.SurfaceUp;
        Vector3 fwd = Vector3.ProjectOnPlane(SurfaceCrawler.LastPlaneForward, up).normalized;
        Vector3 lat = Vector3.Cross(up, fwd);   // sideways along the surface

        _phase += dt;
        bool tired = Stamina.Enabled && Stamina.Exhausted;
        // When exhausted, the rock runs at 0.9 Hz instead of 0.3 Hz and with twice the force.
        float slow = Mathf.Sin(_phase * Mathf.PI * 2f * (tired ? 0.9f : 0.3f));          // slow rock toward/away from the surface
        pelvis.AddForce(up * (slow * (tired ? 5f : 2.5f) * fade), ForceMode.Acceleration);
        float drift = Mathf.Sin(_phase * Mathf.PI * 2f * 0.17f + 1.3f);
        pelvis.AddForce(lat * (drift * 1.8f * fade), ForceMode.Acceleration);

        // Periodic twist: a short burst of torque about a random axis.
        if (Time.time >= _nextTwitch)
        {
            // The gap is 1.2–3.5 s divided by intensity, with a floor of 0.3. Intensity 2 gives
            // 0.6–1.75 s. Intensity 0.1 uses 0.3, giving 4–11.7 s.
            _nextTwitch = Time.time + Random.Range(1.2f, 3.5f) / Mathf.Max(0.3f, intensity);
            var sideways = Vector3.ProjectOnPlane(Random.onUnitSphere, up);
            // A random vector nearly parallel to up projects to almost nothing, so fall back to
            // the sideways axis.
            if (sideways.sqrMagnitude < 0.001f) { sideways = lat; }
            // The axis tilts up to ±0.5 out of the surface plane. Its length of 0.4–1 scales the
            // torque.
            sideways = (sideways.normalized + up * Random.Range(-0.5f, 0.5f)).normalized;
            _twitchAxis = sideways * Random.Range(0.4f, 1f);
            _twitchTimeLeft = TwitchDuration;
        }
        if (_twitchTimeLeft > 0f)
        {
            _twitchTimeLeft -= dt;
            pelvis.AddTorque(_twitchAxis * (8f * fade), ForceMode.Acceleration);
        }
    }

    public static void ResetState()
    {
        _idle = 0f;
        _phase = 0f;
        // With _nextTwitch at 0, the first tick of sway after a reset twitches immediately.
        _nextTwitch = 0f;
        _twitchTimeLeft = 0f;
    }
}
