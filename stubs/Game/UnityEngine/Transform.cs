// Stand-in for Unity's engine API: Transform (hierarchy, local and world pose with scale).
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Keeps each pose relative to its parent and works out world position, rotation and scale by
/// walking up the parent chain on every read, so nothing is cached. Setting a world value converts
/// it into the parent's frame, and SetParent reads the world pose before relinking the children
/// lists so it can write that pose back.
/// </summary>
public class Transform : Component
{
    internal readonly List<Transform> children = new();
    internal Transform parentRaw;
    Vector3 _localPosition;
    Quaternion _localRotation = Quaternion.identity;
    Vector3 _localScale = Vector3.one;

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Transform parent
    {
        get => parentRaw;
        set => SetParent(value, true);
    }

    public Vector3 position
    {
        get => parentRaw == null ? _localPosition : parentRaw.TransformPoint(_localPosition);
        set => _localPosition = parentRaw == null ? value : parentRaw.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentRaw == null ? _localRotation : parentRaw.rotation * _localRotation;
        set => _localRotation = (parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value).normalized;
    }

    /// <summary>World scale, the product of the local scales up the chain (rotation ignored, as an approximation).</summary>
    public Vector3 lossyScale => parentRaw == null ? _localScale : Vector3.Scale(parentRaw.lossyScale, _localScale);

    public Vector3 forward
    {
        get => rotation * Vector3.forward;
        set => rotation = Quaternion.LookRotation(value);
    }

    public Vector3 up
    {
        get => rotation * Vector3.up;
        set => rotation = Quaternion.FromToRotation(Vector3.up, value);
    }

    public Vector3 TransformPoint(Vector3 p)
    {
        var local = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
        return parentRaw == null ? local : parentRaw.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var inParent = parentRaw == null ? p : parentRaw.InverseTransformPoint(p);
        return DivScale(Quaternion.Inverse(_localRotation) * (inParent - _localPosition), _localScale);
    }

    /// <summary>True for this transform itself and any of its descendants.</summary>
    public bool IsChildOf(Transform p)
    {
        if (p is null) return false;
        for (var t = this; t != null; t = t.parentRaw)
            if (ReferenceEquals(t, p)) return true;
        return false;
    }

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        if (p is not null && p.destroyed) p = null;
        if (ReferenceEquals(p, parentRaw)) return;
        if (p != null && p.IsChildOf(this)) return; // would make a loop
        var pos = position;
        var rot = rotation;
        var scale = lossyScale;
        DetachFromParent();
        parentRaw = p;
        p?.children.Add(this);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            _localScale = p == null ? scale : DivScale(scale, p.lossyScale);
        }
    }

    internal void DetachFromParent()
    {
        parentRaw?.children.Remove(this);
        parentRaw = null;
    }

    static Vector3 DivScale(Vector3 v, Vector3 s) =>
        new(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
}
