// Stand-in for Unity's engine API: physics components (Collider, BoxCollider, Rigidbody, PhysicMaterial).
// Colliders are boxes in world axes: rotation is ignored, size follows lossyScale.
using System;

namespace UnityEngine;

public enum ForceMode
{
    VelocityChange = 2,
    Acceleration = 5,
}

public enum PhysicMaterialCombine
{
    Minimum = 2,
}

public class PhysicMaterial : Object
{
    public float dynamicFriction { get; set; } = 0.6f;
    public float staticFriction { get; set; } = 0.6f;
    public PhysicMaterialCombine frictionCombine { get; set; }   // unset (0) averages the pair

    public PhysicMaterial() { }
    public PhysicMaterial(string name) { this.name = name; }
}

public class Collider : Component
{
    public Collider() { Physics.colliders.Add(this); }

    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    /// <summary>The nearest Rigidbody on this object or its parents.</summary>
    public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>();

    /// <summary>World axis-aligned box.</summary>
    public Bounds bounds => WorldBox();

    internal virtual Bounds WorldBox() => new(transform.position, Vector3.zero);

    public PhysicMaterial sharedMaterial { get; set; }

    /// <summary>The nearest point of the box; the point itself when inside.</summary>
    public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

    internal override void Unregister() => Physics.colliders.Remove(this);
}

public class BoxCollider : Collider
{
    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds WorldBox()
    {
        var t = transform;
        var s = Vector3.Scale(size, t.lossyScale);
        return new Bounds(t.position, new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z)));
    }
}

public class Rigidbody : Component
{
    internal Vector3 accel, deltaV, angAccel, angDeltaV;

    public Rigidbody() { Physics.bodies.Add(this); }

    /// <summary>
    /// Only stored, and the simulation steps shown never read it; Unity uses mass in contact
    /// response.
    /// </summary>
    public float mass { get; set; } = 1f;
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public float angularDrag { get; set; } = 0.05f;

    /// <summary>
    /// Always the transform's position; Unity computes the centre of mass from the attached
    /// colliders unless it is set.
    /// </summary>
    public Vector3 worldCenterOfMass => transform.position;

    /// <summary>
    /// Moves the transform at once; Unity updates the transform only after the next physics step.
    /// </summary>
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    /// <summary>Accumulated and applied in the next Physics.Simulate.</summary>
    public void AddForce(Vector3 force, ForceMode mode)
    {
        switch (mode)
        {
            case ForceMode.Acceleration: accel += force; break;
            case ForceMode.VelocityChange: deltaV += force; break;
        }
    }

    /// <summary>As AddForce.</summary>
    public void AddTorque(Vector3 torque, ForceMode mode)
    {
        switch (mode)
        {
            case ForceMode.Acceleration: angAccel += torque; break;
            case ForceMode.VelocityChange: angDeltaV += torque; break;
        }
    }

    internal void ClearAccumulators() => accel = deltaV = angAccel = angDeltaV = Vector3.zero;

    internal override void Unregister() => Physics.bodies.Remove(this);
}
