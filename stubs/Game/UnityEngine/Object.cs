// Stand-in for Unity's engine API: UnityEngine.Object (names, destruction, Unity's null semantics, FindObjectsOfType).
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public enum HideFlags
{
    DontUnloadUnusedAsset = 32,
}

public class Object : Il2CppObjectBase
{
    string _name = "";
    internal bool destroyed;

    public virtual string name { get => _name; set => _name = value ?? ""; }
    public HideFlags hideFlags { get; set; }

    /// <summary>Destroys at once: a GameObject with its children and components, a Component removed from its object.</summary>
    public static void Destroy(Object obj)
    {
        if (!Alive(obj)) return;
        obj.DestroyNow();
    }

    internal virtual void DestroyNow()
    {
        destroyed = true;
    }

    /// <summary>Every live object of type T; components only on GameObjects active in the hierarchy.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        var found = new List<T>();
        foreach (var go in GameObject.live)
        {
            if (!go.activeInHierarchy) continue;
            if (go is T g) found.Add(g);
            foreach (var c in go.components)
                if (c is T t) found.Add(t);
        }
        return found.ToArray();
    }

    internal static bool Alive(Object o) => o is not null && !o.destroyed;

    public static bool operator ==(Object a, Object b)
    {
        bool an = !Alive(a), bn = !Alive(b);
        if (an && bn) return a is null || b is null || ReferenceEquals(a, b);
        if (an || bn) return false;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
}
