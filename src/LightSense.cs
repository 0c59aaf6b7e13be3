using Il2CppSLZ.Marrow;
using UnityEngine;

namespace XenoCrawler;

/// <summary>
/// Light sensitivity: the light reaching the head from the level's ambient light and its lights.
/// Darkness runs from 1 at DarkThreshold down to 0 at BrightThreshold; the crawl is quicker and
/// stamina comes back faster in the dark, both slower in the light. Disabled, both multipliers are 1.
/// </summary>
public static class LightSense
{
    private const float SampleInterval = 0.25f;
    private const float RegenInDark = 1.5f;
    private const float RegenInLight = 0.75f;

    private static float _sampleTimer;

    public static bool Enabled => ServerPolicy.LightEnabled;
    public static float Luminance { get; private set; }
    public static float Darkness { get; private set; }

    public static float SpeedMultiplier => Enabled
        ? Mathf.Lerp(CrawlSettings.BrightSpeed.Value, CrawlSettings.DarkSpeed.Value, Darkness) : 1f;

    public static float RegenMultiplier => Enabled ? Mathf.Lerp(RegenInLight, RegenInDark, Darkness) : 1f;

    public static void Update(float dt)
    {
        if (!Enabled) { Darkness = 0f; return; }
        _sampleTimer -= dt;
        if (_sampleTimer > 0f) return;
        _sampleTimer = SampleInterval;

        var rm = BoneLib.Player.RigManager;
        Transform head = rm != null && rm.physicsRig != null ? rm.physicsRig.m_head : null;
        if (head == null) return;
        Luminance = Measure(head.position);
        float dark = CrawlSettings.DarkThreshold.Value, bright = CrawlSettings.BrightThreshold.Value;
        Darkness = bright > dark ? Mathf.Clamp01((bright - Luminance) / (bright - dark)) : (Luminance <= dark ? 1f : 0f);
    }

    /// <summary>Ambient grey level plus each active light's intensity, fading linearly to zero at its range.</summary>
    private static float Measure(Vector3 p)
    {
        float lum = RenderSettings.ambientLight.grayscale;
        foreach (Light light in Object.FindObjectsOfType<Light>())
        {
            if (light == null || !light.enabled || light.range <= 0f) continue;
            float d = Vector3.Distance(light.transform.position, p);
            lum += light.intensity * light.color.grayscale * Mathf.Clamp01(1f - d / light.range);
        }
        return lum;
    }

    public static void ResetState()
    {
        _sampleTimer = 0f;
        Luminance = 0f;
        Darkness = 0f;
    }
}
