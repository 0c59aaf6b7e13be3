// Stand-in for Unity's engine API: Component, Behaviour and MonoBehaviour.
namespace UnityEngine;

/// <summary>
/// Unlike Unity, destruction here is immediate rather than deferred to the frame's end, and
/// Behaviour.enabled is a plain flag that raises no OnEnable or OnDisable.
/// </summary>
public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject?.transform;

    public override string name
    {
        get => gameObject != null ? gameObject.name : base.name;
        set { if (gameObject != null) gameObject.name = value; else base.name = value; }
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    internal override void DestroyNow()
    {
        if (this is Transform) return; // a Transform goes only with its GameObject
        DestroyComponent();
        gameObject?.components.Remove(this);
    }

    internal void DestroyComponent()
    {
        if (destroyed) return;
        Unregister();
        destroyed = true;
    }

    /// <summary>Removes the component from engine registries (physics).</summary>
    internal virtual void Unregister() { }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}
