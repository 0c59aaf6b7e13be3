// Stand-in for Unity's engine API: GameObject (components, activity, layer, primitives).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum PrimitiveType
{
    Cube = 3,
}

public class GameObject : Object
{
    internal static readonly List<GameObject> live = new();
    internal readonly List<Component> components = new();
    bool _active = true;

    public Transform transform { get; }
    /// <summary>
    /// Any int is accepted here, while Unity allows only layers 0 to 31.
    /// </summary>
    public int layer { get; set; }

    public bool activeInHierarchy
    {
        get
        {
            if (destroyed) return false;
            for (var t = transform; t != null; t = t.parentRaw)
                if (!t.gameObject._active) return false;
            return true;
        }
    }

    public GameObject(string name = "GameObject")
    {
        this.name = name;
        transform = new Transform();
        transform.gameObject = this;
        components.Add(transform);
        live.Add(this);
    }

    public void SetActive(bool value) => _active = value;

    /// <summary>Adds a component of any Component type (public or non-public parameterless constructor).</summary>
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (var c in components)
            if (c is T t) return t;
        return default;
    }

    /// <summary>This object's component first, then each parent's.</summary>
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parentRaw)
        {
            var found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    /// <summary>Depth first from this object; inactive objects are skipped unless includeInactive.</summary>
    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        if (!includeInactive && !activeInHierarchy) return default;
        var own = GetComponent<T>();
        if (own != null) return own;
        foreach (var child in transform.children)
        {
            var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
            if (found != null) return found;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        Collect(list, includeInactive);
        return list.ToArray();
    }

    void Collect<T>(List<T> list, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return;
        foreach (var c in components)
            if (c is T t) list.Add(t);
        foreach (var child in transform.children)
            child.gameObject.Collect(list, includeInactive);
    }

    /// <summary>Cube: MeshFilter with a unit cube mesh, MeshRenderer with a default material, BoxCollider of size 1.</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        // Unity also builds spheres, capsules, cylinders, planes and quads; this stub builds only
        // cubes and throws for anything else.
        if (type != PrimitiveType.Cube) throw new NotSupportedException("only PrimitiveType.Cube is stood in for");
        var go = new GameObject("Cube");
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.UnitCube();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        go.AddComponent<BoxCollider>();
        return go;
    }

    internal override void DestroyNow()
    {
        foreach (var child in transform.children.ToArray())
            child.gameObject.DestroyNow();
        for (int i = components.Count - 1; i >= 0; i--)
            components[i].DestroyComponent();
        components.Clear();
        transform.DetachFromParent();
        live.Remove(this);
        base.DestroyNow();
    }
}
