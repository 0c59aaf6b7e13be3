// Stand-in for Unity's engine API: Time (advanced by the host) and Random (seeded once, so runs repeat).
using System;

namespace UnityEngine;

public static class Time
{
    public static float time { get; set; }
    public static float deltaTime { get; set; } = 0.02f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
}

public static class Random
{
    static System.Random _rng = new(12345);

    public static void InitState(int seed) => _rng = new System.Random(seed);

    /// <summary>0..1 inclusive of both ends (as Unity).</summary>
    public static float value => (float)(_rng.Next(0, 16777217) / 16777216.0);

    public static float Range(float min, float max) => min + (max - min) * value;

    public static Vector3 insideUnitSphere
    {
        get
        {
            while (true)
            {
                var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                if (p.sqrMagnitude <= 1f) return p;
            }
        }
    }

    public static Vector3 onUnitSphere
    {
        get
        {
            while (true)
            {
                var p = insideUnitSphere;
                float m = p.magnitude;
                if (m > 1e-3f) return p / m;
            }
        }
    }
}
