using UnityEngine;

namespace XenoCrawler;

/// <summary>
/// The crawler tires while it scuttles, pounces and bites, and recovers while it rests.
/// Only active when the server enables stamina.
/// </summary>
public static class Stamina
{
    public const float Max = 100f;

    private const float RegenDelay = 1f;     // a beat after the last drain, so a brief pause doesn't start resting
    /// <summary>
    /// Exhaustion lasts until 30 of 100 is restored.
    /// </summary>
    private const float RecoverFraction = 0.3f;   // reach this before leaving exhaustion

    private static float _regenDelay;

    public static float Value { get; private set; } = Max;
    public static bool Exhausted { get; private set; }
    public static float Fraction => Value / Max;

    public static bool Enabled => ServerPolicy.StaminaEnabled;

    /// <summary>Scuttling is off while exhausted or empty.</summary>
    public static bool CanScuttle => !Enabled || (!Exhausted && Value > 0f);

    /// <summary>Movement is slowed while exhausted.</summary>
    public static float SpeedMultiplier => Enabled && Exhausted ? 0.7f : 1f;

    public static void FixedTick(float dt, bool scuttling)
    {
        // While disabled, stamina stays full, so enabling it later starts from 100.
        if (!Enabled) { Value = Max; Exhausted = false; return; }

        // Scuttling calls Spend every tick, which restarts the 1 s delay. Regeneration therefore
        // begins only a second after the last drain.
        if (scuttling) { Spend(CrawlSettings.ScuttleDrain.Value * dt); }
        else if (_regenDelay > 0f) { _regenDelay -= dt; }
        else { Value = Mathf.Min(Max, Value + CrawlSettings.StaminaRegen.Value * LightSense.RegenMultiplier * dt); }

        // For example, a regeneration rate of 10/s with multiplier 1 climbs from 0 to 30 in 3 s
        // after the delay.
        if (Exhausted && Value >= RecoverFraction * Max)
        {
            Exhausted = false;
            ServerPolicy.Notify("XenoCrawler", "Stamina recovered.", BoneLib.Notifications.NotificationType.Success);
        }
    }

    /// <summary>Pays for a pounce. Returns -1 if it can't be afforded; if only part of the cost is
    /// available, the charge is reduced to what the remaining stamina pays for.</summary>
    public static float PayForPounce(float charge)
    {
        if (!Enabled) { return charge; }
        if (Exhausted) { return -1f; }
        float min = CrawlSettings.PounceCostMin.Value, max = CrawlSettings.PounceCostMax.Value;
        // Below the minimum cost, even a tiny charge is refused.
        if (Value < min) { return -1f; }
        float needed = Mathf.Lerp(min, max, charge);
        if (needed > Value)
        {
            // For example, min 10, max 30, value 20 gives charge 0.5. All 20 is spent, which
            // reaches 0 and exhausts.
            charge = max > min ? Mathf.Clamp01((Value - min) / (max - min)) : 0f;
            needed = Value;
        }
        Spend(needed);
        return charge;
    }

    /// <summary>Spends the amount if available; false when exhausted or short.</summary>
    public static bool TrySpend(float amount)
    {
        if (!Enabled) { return true; }
        // An amount equal to Value is allowed; it empties stamina and triggers exhaustion.
        if (Exhausted || Value < amount) { return false; }
        Spend(amount);
        return true;
    }

    private static void Spend(float amount)
    {
        // Zero or negative amounts are ignored and leave the regeneration delay alone.
        if (amount <= 0f) { return; }
        Value -= amount;
        _regenDelay = RegenDelay;
        if (Value <= 0f)
        {
            Value = 0f;
            if (!Exhausted)
            {
                Exhausted = true;
                ServerPolicy.Notify("XenoCrawler", "Exhausted! Rest to recover.", BoneLib.Notifications.NotificationType.Warning);
            }
        }
    }

    public static void ResetState()
    {
        Value = Max;
        Exhausted = false;
        _regenDelay = 0f;
    }
}
