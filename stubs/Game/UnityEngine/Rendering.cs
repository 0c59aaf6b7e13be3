// Stand-in for Unity's engine API: rendering (Mesh, MeshFilter, Renderer, Material, Shader, Light, RenderSettings).
// Nothing is drawn; each piece only holds its values.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
    }

    public enum CompareFunction
    {
        Always = 8,
    }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        /// <summary>
        /// Arrays are stored and returned as they are, where Unity copies them both ways, so
        /// editing a returned array changes this mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];

        public void RecalculateBounds() { }   // no bounds are held: nothing reads them

        internal static Mesh UnitCube()
        {
            var m = new Mesh { name = "Cube" };
            var verts = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                verts.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
            m.vertices = verts.ToArray();
            m.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        /// <summary>
        /// Defaults to Off here, while a new Unity MeshRenderer casts shadows (On).
        /// </summary>
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _found = new();

        /// <summary>Every name gives a shader (the same one each time).</summary>
        public static Shader Find(string name)
        {
            // Unlike Unity, whose Find gives null for an unknown shader.
            if (!_found.TryGetValue(name, out var s) || s == null)
                _found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new();
        readonly Dictionary<string, int> _ints = new();

        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            name = shader != null ? shader.name : "";
        }

        /// <summary>The "_Color" property (or "_BaseColor" when only that was set); white when neither.</summary>
        public Color color
        {
            get => _colors.TryGetValue("_Color", out var c) || _colors.TryGetValue("_BaseColor", out c) ? c : Color.white;
            set => _colors["_Color"] = value;
        }

        /// <summary>The colour properties every stood-in shader has, and anything set.</summary>
        public bool HasProperty(string name) =>
            name == "_Color" || name == "_BaseColor" || _colors.ContainsKey(name) || _ints.ContainsKey(name);

        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetInt(string name, int value) => _ints[name] = value;
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = Color.black;
    }
}
