/*
 * Draws probe rays as thin, collider-free cubes in the scene. Callers empty the queue with
 * BeginFixed and add rays with Queue, and Flush then fits one pooled cube per queued ray and hides
 * the cubes left over. The queue, the cube pool and the per-colour material cache are static and
 * shared by every caller. Clear destroys the pooled cubes. Once creating a cube fails, _broken is
 * set and nothing here clears it, so drawing stays off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace XenoCrawler
{
    /// <summary>
    /// Thin debug lines for the wall probes, visible in the actual scene.
    /// A cheap cube per ray, pooled; drawn only when the DebugRays setting is on.
    /// Rays are queued from FixedUpdate and written to the pooled objects in Flush.
    /// </summary>
    public static class DebugRays
    {
        public static readonly Color Hit    = new Color(0.2f, 1f, 0.3f);
        public static readonly Color Miss   = new Color(1f, 0.25f, 0.25f);
        public static readonly Color Normal = new Color(0.3f, 0.6f, 1f);
        public static readonly Color Lead   = new Color(0.75f, 0.3f, 1f);

        private struct RayItem { public Vector3 O, D; public float L; public Color C; }
        private static readonly List<RayItem> _queue = new List<RayItem>();
        private static readonly List<GameObject> _pool = new List<GameObject>();
        private static readonly Dictionary<Color, Material> _mats = new Dictionary<Color, Material>();
        private static bool _broken;

        public static void BeginFixed() => _queue.Clear();

        public static void Queue(Vector3 origin, Vector3 dir, float length, Color c)
        {
            // A zero direction cannot be normalized or given to LookRotation, and a zero length
            // would give a flat, invisible cube, so both are dropped.
            if (dir.sqrMagnitude < 1e-6f || length <= 0f) return;
            _queue.Add(new RayItem { O = origin, D = dir.normalized, L = length, C = c });
        }

        /// <summary>Call once per LateUpdate.</summary>
        public static void Flush()
        {
            if (!CrawlSettings.DebugRays.Value || _broken) return;
            for (int i = 0; i < _queue.Count; i++)
            {
                var go = Get(i);
                // Get returns null only after a creation failure, so the rest of the queue is
                // skipped.
                if (go == null) return;
                var r = _queue[i];
                var t = go.transform;
                // A unit cube centred on the midpoint and scaled to L along Z spans origin to
                // origin+D*L. For example, origin 0, dir (0,0,2) and length 4 give D=(0,0,1),
                // centre (0,0,2), and ends at z=0 and z=4.
                t.position = r.O + r.D * (r.L * 0.5f);
                t.rotation = Quaternion.LookRotation(r.D); // stretched along local Z
                t.localScale = new Vector3(0.01f, 0.01f, r.L);
                go.GetComponent<Renderer>().sharedMaterial = Mat(r.C);
                go.SetActive(true);
            }
            // When fewer rays are queued than in an earlier flush, the extra cubes are hidden here
            // so stale rays vanish.
            for (int i = _queue.Count; i < _pool.Count; i++)
                if (_pool[i] != null) _pool[i].SetActive(false);
        }

        public static void Clear()
        {
            _queue.Clear();
            foreach (var go in _pool)
                if (go != null) Object.Destroy(go);
            _pool.Clear();
        }

        private static GameObject Get(int i)
        {
            while (_pool.Count <= i) _pool.Add(null);
            if (_pool[i] != null) return _pool[i];
            try
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "XenoCrawler_DebugRay";
                go.layer = 1;
                var col = go.GetComponent<Collider>();
                // Removing the collider keeps the visual cube out of physics and raycasts.
                if (col != null) Object.Destroy(col);
                _pool[i] = go;
                return go;
            }
            catch (System.Exception e)
            {
                // Never retried after a failure.
                _broken = true;
                Main.Log.Warning("Debug rays unavailable: " + e.Message);
                return null;
            }
        }

        private static Material Mat(Color c)
        {
            // The null check rebuilds a cached material that has since been destroyed.
            if (_mats.TryGetValue(c, out var m) && m != null) return m;
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            if (sh == null) sh = Shader.Find("Standard");
            m = new Material(sh);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset; // asset unloading must not destroy our shared material
            m.color = c;
            m.SetColor("_BaseColor", c); // URP shaders use _BaseColor
            _mats[c] = m;
            return m;
        }
    }
}
