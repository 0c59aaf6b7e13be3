/*
 * Plays a brief visual strike along a direction. Play lazily builds one shared box mesh and two
 * shared materials, then creates a root object with a shaft child and a teeth child and adds it to
 * a shared list. Update ages every live strike each frame and reshapes it through Animate until
 * OutTime plus BackTime has passed, then destroys it. If any setup step throws, _broken disables
 * every later Play. ClearAll destroys all live roots and empties the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace XenoCrawler;

/// <summary>
/// The xeno's inner jaw, shot out - a thin shaft with teeth at the tip, from the head along the
/// strike direction: fast out, then pulled straight back in, then destroyed.
///
/// Built in code from a unit box mesh and an unlit material, so it needs no asset bundle.
/// </summary>
public static class JawFx
{
    private const float OutTime = 0.06f;
    private const float BackTime = 0.14f;
    private const float Length = 0.32f;

    private static Mesh _box;
    private static Material _shaftMat;
    private static Material _tipMat;
    /// <summary>
    /// Set by the first failure in Play; ClearAll leaves it set, so the effect stays off after
    /// that.
    /// </summary>
    private static bool _broken;
    private static readonly List< Strike > _active = new List< Strike >();

    private class Strike
    {
        public GameObject Root;
        public Transform  Shaft;
        public Transform  Tip;
        public Vector3    Origin;
        public Vector3    Dir;
        public float      Age;
    }

    public static void Play(Vector3 origin, Vector3 dir)
    {
        // A near-zero direction has no usable normalised value for the placement and LookRotation
        // below.
        if (_broken || dir.sqrMagnitude < 0.0001f) { return; }
        try
        {
            if (_box == null)       { _box = BuildBox(); }
            if (_shaftMat == null)  { _shaftMat = BuildMaterial(new Color(0.12f, 0.13f, 0.15f)); }
            if (_tipMat == null)    { _tipMat = BuildMaterial(new Color(0.85f, 0.85f, 0.78f)); }     // bone
            var root = new GameObject("XenoCrawler_InnerJaw");
            var s = new Strike
            {
                Root   = root,
                Shaft  = MakePart("Shaft", root.transform, _shaftMat),
                Tip    = MakePart("Teeth", root.transform, _tipMat),
                Origin = origin,
                Dir    = dir.normalized,
            };
            // The root sits 0.08 ahead of the origin with its local +Z facing the strike, so
            // Animate only has to work along local Z.
            s.Root.transform.position = origin + s.Dir * 0.08f;
            s.Root.transform.rotation = Quaternion.LookRotation(s.Dir);
            _active.Add(s);
            // At age 0 the shaft is only 0.001 long, so the strike appears collapsed on its first
            // frame rather than fully extended.
            Animate(s, 0f);
        }
        catch (System.Exception ex)
        {
            // Purely visual: fail once, then stop trying.
            _broken = true;
            Main.Log.Warning("Inner jaw effect unavailable: " + ex.Message);
        }
    }

    public static void Update(float dt)
    {
        // Iterates backwards so RemoveAt does not skip the entry that shifts into the freed index.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var s = _active[i];
            s.Age += dt;
            // A root destroyed elsewhere compares equal to null under Unity's rules, so its entry
            // is dropped without another Destroy.
            if (s.Root == null || s.Age > OutTime + BackTime)
            {
                if (s.Root != null) { Object.Destroy(s.Root); }
                _active.RemoveAt(i);
            }
            else { Animate(s, s.Age); }
        }
    }

    // Extends the shaft over OutTime, then retracts it over BackTime; the teeth ride its end.
    private static void Animate(Strike s, float age)
    {
        // t rises from 0 to 1 over OutTime, then falls back to 0 over BackTime. For example, age
        // 0.03 gives t 0.5 and length 0.16, and age 0.13 gives 1 - 0.07/0.14 = 0.5 again.
        float t = age < OutTime ? age / OutTime : 1f - (age - OutTime) / BackTime;
        t = Mathf.Clamp01(t);
        // The 0.001 floor keeps the scale from reaching zero.
        float len = Mathf.Max(0.001f, Length * t);
        s.Shaft.localScale = new Vector3(0.03f, 0.03f, len);
        // Centring the shaft at half its length keeps one end at the root and the other at len,
        // where the teeth sit 0.02 further out.
        s.Shaft.localPosition = new Vector3(0f, 0f, len * 0.5f);
        s.Tip.localScale = new Vector3(0.05f, 0.04f, 0.04f);
        s.Tip.localPosition = new Vector3(0f, 0f, len + 0.02f);
    }

    public static void ClearAll()
    {
        for (int i = 0; i < _active.Count; i++)
        {
            if (_active[i].Root != null) { Object.Destroy(_active[i].Root); }
        }
        _active.Clear();
    }

    private static Transform MakePart(string name, Transform parent, Material mat)
    {
        var go = new GameObject(name);
        // Passing false keeps the child at zero local offset, so it starts at the root's origin.
        go.transform.SetParent(parent, false);
        go.AddComponent< MeshFilter >().sharedMesh = _box;
        var mr = go.AddComponent< MeshRenderer >();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go.transform;
    }

    /// <summary>A unit cube, 12 triangles, built once.</summary>
    private static Mesh BuildBox()
    {
        var m = new Mesh { name = "XenoCrawler_Box" };
        m.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, -0.5f), new Vector3( 0.5f, -0.5f, -0.5f),
            new Vector3( 0.5f,  0.5f, -0.5f), new Vector3(-0.5f,  0.5f, -0.5f),
            new Vector3(-0.5f, -0.5f,  0.5f), new Vector3( 0.5f, -0.5f,  0.5f),
            new Vector3( 0.5f,  0.5f,  0.5f), new Vector3(-0.5f,  0.5f,  0.5f),
        };
        m.triangles = new[]
        {
            0, 2, 1, 0, 3, 2,   4, 5, 6, 4, 6, 7,   0, 1, 5, 0, 5, 4,
            3, 6, 2, 3, 7, 6,   0, 4, 7, 0, 7, 3,   1, 2, 6, 1, 6, 5,
        };
        m.RecalculateBounds();
        // Stops unused-asset sweeps from unloading the mesh while the static field still points to
        // it.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    /// <summary>An unlit opaque material: "Sprites/Default", falling back to the URP unlit shader.</summary>
    private static Material BuildMaterial(Color c)
    {
        var shader = Shader.Find("Sprites/Default");
        if (shader == null) { shader = Shader.Find("Universal Render Pipeline/Unlit"); }
        // This throw is caught in Play, which then sets _broken.
        if (shader == null) { throw new System.Exception("no usable unlit shader found"); }
        var m = new Material(shader);
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        m.color = c;
        if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", c); }   // URP's colour property
        return m;
    }
}
