// The start (stubs/Host) plays the game's and the mod loader's part. This file: the bodies the game
// would spawn - the player's rig (physics rig, controller rig, playspace, headset, controllers), other
// players' rigs and NPCs - and the joints that hold their limbs together, as stiff springs.
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Host;

// A rig's limb: its body and where it rests from the pelvis, in the rig's axes.
sealed class Limb
{
    public Rigidbody Body;
    public Vector3 Rest;
}

sealed class Rig
{
    // Pelvis height above the feet point when standing.
    public const float PelvisHeight = 0.85f;
    // Where each limb rests from the pelvis, in the rig's axes.
    static readonly Vector3 FeetRest = new Vector3(0f, 0.1f - PelvisHeight, 0f), KneeRest = new Vector3(0f, -0.4f, 0f);
    static readonly Vector3 HeadRest = new Vector3(0f, 0.65f, 0f);
    // Where the headset rests in the playspace, whose origin is the feet point.
    public static readonly Vector3 HeadsetRest = new Vector3(0f, PelvisHeight, 0f) + HeadRest;
    static readonly Vector3 HandRestL = new Vector3(-0.3f, 0f, 0f), HandRestR = new Vector3(0.3f, 0f, 0f);

    public const int Layer = 8;          // not in the mod's surface mask
    public const float Stiffness = 10000f;
    public const float MaxAccel = 200f;

    public GameObject Root;
    public RigManager Manager;
    public PhysicsRig PhysRig;
    public Rigidbody Pelvis, Knee, Feet, Head, HandL, HandR;
    public Hand LeftHand, RightHand;
    public readonly List<Limb> Limbs = new List<Limb>();

    // Only the player's own rig has these.
    public OpenControllerRig ControllerRig;
    public Transform Playspace, Headset;
    public OpenController LeftController, RightController;

    public bool IsLocal => ControllerRig != null;

    public static Rig Build(Vector3 feet, bool withControllers)
    {
        var rig = new Rig();
        rig.Root = new GameObject("RigManager");
        rig.Root.layer = Layer;
        rig.Root.transform.position = feet;
        rig.Manager = rig.Root.AddComponent<RigManager>();

        var physGo = Child("PhysicsRig", rig.Root.transform);
        var pr = physGo.AddComponent<PhysicsRig>();
        rig.PhysRig = pr;
        rig.Manager.physicsRig = pr;

        var pelvisPos = feet + new Vector3(0f, PelvisHeight, 0f);
        rig.Pelvis = Body("Pelvis", physGo.transform, pelvisPos, new Vector3(0.35f, 0.3f, 0.25f), 10f);
        rig.Feet = Body("Feet", physGo.transform, pelvisPos + FeetRest, new Vector3(0.3f, 0.2f, 0.3f), 3f);
        rig.Knee = Body("Knee", physGo.transform, pelvisPos + KneeRest, new Vector3(0.2f, 0.3f, 0.2f), 3f);
        rig.Head = Body("Head", physGo.transform, pelvisPos + HeadRest, new Vector3(0.22f, 0.22f, 0.22f), 3f);
        rig.HandL = Body("HandL", physGo.transform, pelvisPos + HandRestL, new Vector3(0.1f, 0.1f, 0.1f), 1f);
        rig.HandR = Body("HandR", physGo.transform, pelvisPos + HandRestR, new Vector3(0.1f, 0.1f, 0.1f), 1f);
        rig.HandL.useGravity = rig.HandR.useGravity = false;
        rig.LeftHand = rig.HandL.gameObject.AddComponent<Hand>();
        rig.RightHand = rig.HandR.gameObject.AddComponent<Hand>();
        // The body parts carry grips, as player bodies do, so another player's hand can take them.
        foreach (var rb in new[] { rig.Pelvis, rig.Feet, rig.Knee, rig.Head })
            rb.gameObject.AddComponent<Grip>();

        rig.Limbs.Add(new Limb { Body = rig.Feet, Rest = FeetRest });
        rig.Limbs.Add(new Limb { Body = rig.Knee, Rest = KneeRest });
        rig.Limbs.Add(new Limb { Body = rig.Head, Rest = HeadRest });
        if (!withControllers)
        {
            // Nobody moves a remote player's hands here: they hang at the pelvis's sides.
            rig.Limbs.Add(new Limb { Body = rig.HandL, Rest = HandRestL });
            rig.Limbs.Add(new Limb { Body = rig.HandR, Rest = HandRestR });
        }

        pr.selfRbs = new[] { rig.Pelvis, rig.Feet, rig.Knee, rig.Head, rig.HandL, rig.HandR };
        pr.torso = physGo.AddComponent<Torso>();
        pr.torso.rbPelvis = rig.Pelvis;
        pr.rbKnee = rig.Knee;
        pr._feetRb = rig.Feet;
        pr.m_pelvis = rig.Pelvis.transform;
        pr.m_head = rig.Head.transform;
        pr.feet = rig.Feet.gameObject;
        pr.m_handLf = rig.LeftHand;
        pr.m_handRt = rig.RightHand;
        pr.physG = physGo.AddComponent<PhysGrounder>();
        pr.ballLocoEnabled = true;

        if (withControllers)
            rig.BuildControllers(feet);
        rig.UpdateGrounded();
        return rig;
    }

    void BuildControllers(Vector3 feet)
    {
        var crGo = Child("OpenControllerRig", Root.transform);
        ControllerRig = crGo.AddComponent<OpenControllerRig>();
        ControllerRig.manager = Manager;
        Manager.ControllerRig = ControllerRig;

        var playspace = Child("Playspace", crGo.transform);
        playspace.transform.position = feet;
        Playspace = playspace.transform;
        ControllerRig.vrRoot = playspace;

        var headset = Child("Headset", Playspace);
        headset.transform.localPosition = HeadsetRest;
        Headset = headset.transform;
        ControllerRig.headset = Headset;
        ControllerRig.m_head = Headset;

        LeftController = Controller("Controller L", LeftHand);
        RightController = Controller("Controller R", RightHand);
    }

    OpenController Controller(string name, Hand hand)
    {
        var go = Child(name, Playspace);
        var c = go.AddComponent<OpenController>();
        c.contRig = ControllerRig;
        hand.Controller = c;
        return c;
    }

    static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.layer = Layer;
        go.transform.SetParent(parent, false);
        return go;
    }

    static Rigidbody Body(string name, Transform parent, Vector3 pos, Vector3 size, float mass)
    {
        var go = Child(name, parent);
        go.transform.position = pos;
        go.AddComponent<BoxCollider>().size = size;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = mass;
        return rb;
    }

    // The rotation the limbs' rest offsets turn with: the playspace's for our own rig (the body faces
    // and leans where the playspace does), the pelvis's for another player's.
    public Quaternion Frame => IsLocal ? Playspace.rotation : Pelvis.rotation;

    // A later `player` line: the whole rig stands at the new point, at rest.
    public void Teleport(Vector3 feet)
    {
        var pelvis = feet + Frame * new Vector3(0f, PelvisHeight, 0f);
        Place(Pelvis, pelvis);
        foreach (var limb in Limbs)
            Place(limb.Body, pelvis + Frame * limb.Rest);
        if (IsLocal)
        {
            Place(HandL, pelvis + Frame * HandRestL);
            Place(HandR, pelvis + Frame * HandRestR);
            Playspace.position = feet;
        }
        UpdateGrounded();
    }

    static void Place(Rigidbody rb, Vector3 pos)
    {
        rb.position = pos;
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
    }

    // The joints: each limb is pulled toward its rest place from the pelvis. headLean moves the head's
    // rest (our own rig's `head` command).
    public void HoldTogether(Vector3 headLean, float dt)
    {
        var frame = Frame;
        if (IsLocal)
        {
            Pelvis.rotation = frame;
            Feet.rotation = frame;
            Knee.rotation = frame;
            Head.rotation = Headset.rotation;
        }
        foreach (var limb in Limbs)
        {
            var rest = limb.Body == Head ? limb.Rest + headLean : limb.Rest;
            Joint(limb.Body, Pelvis, Pelvis.position + frame * rest, dt);
        }
    }

    // Our own grounder: a floor (anything not of this rig) within 0.15 m under the feet.
    public void UpdateGrounded()
    {
        bool grounded = false;
        var feet = Feet.transform.position;
        foreach (var hit in Physics.RaycastAll(feet, Vector3.down, 0.1f + 0.15f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider != null && !hit.collider.transform.IsChildOf(Root.transform))
            {
                grounded = true;
                break;
            }
        }
        PhysRig.physG.isGrounded = grounded;
    }

    // A stiff, critically damped spring pulling body toward target, relative to anchor's motion; the
    // anchor (null: a fixed point) takes the opposite share by mass, so the pair moves as one. It is
    // integrated implicitly so any stiffness stays stable at the fixed step.
    public static void Joint(Rigidbody body, Rigidbody anchor, Vector3 target, float dt, Vector3 anchorVelocity = default)
    {
        float k = Stiffness;
        float c = 2f * Mathf.Sqrt(k);
        var relVel = body.velocity - (anchor != null ? anchor.velocity : anchorVelocity);
        var err = target - body.position;
        var dv = (err * (k * dt) - relVel * (c * dt)) / (1f + c * dt + k * dt * dt);
        dv = Vector3.ClampMagnitude(dv, MaxAccel * dt);
        if (anchor == null)
        {
            body.velocity += dv;
            return;
        }
        float total = body.mass + anchor.mass;
        body.velocity += dv * (anchor.mass / total);
        anchor.velocity -= dv * (body.mass / total);
    }
}

sealed class Npc
{
    public GameObject Root;
    public PuppetMaster Puppet;
    public Rigidbody Pelvis;
    public readonly List<Limb> Limbs = new List<Limb>();
    public bool ReportedDead;

    public static Npc Build(Vector3 feet)
    {
        var npc = new Npc();
        npc.Root = new GameObject("NPC");
        npc.Root.transform.position = feet;
        npc.Root.AddComponent<AIBrain>();
        npc.Puppet = npc.Root.AddComponent<PuppetMaster>();
        var entity = npc.Root.AddComponent<MarrowEntity>();

        Rigidbody Part(string name, float y, Vector3 size, float x = 0f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(npc.Root.transform, false);
            go.transform.position = feet + new Vector3(x, y, 0f);
            go.AddComponent<BoxCollider>().size = size;
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 5f;
            go.AddComponent<Grip>();
            go.AddComponent<MarrowBody>().Entity = entity;
            if (npc.Pelvis != null)
                npc.Limbs.Add(new Limb { Body = rb, Rest = go.transform.position - npc.Pelvis.position });
            return rb;
        }

        npc.Pelvis = Part("Pelvis", 1.0f, new Vector3(0.35f, 0.2f, 0.2f));
        Part("Chest", 1.35f, new Vector3(0.4f, 0.4f, 0.25f));
        Part("Head", 1.7f, new Vector3(0.22f, 0.22f, 0.22f));
        Part("LegL", 0.5f, new Vector3(0.15f, 1.0f, 0.15f), -0.1f);
        Part("LegR", 0.5f, new Vector3(0.15f, 1.0f, 0.15f), 0.1f);
        return npc;
    }

    public bool IsDead => Puppet == null || Puppet.IsDead;

    // While alive it stands as one piece (a statue that falls, stands and can be lifted); dead it goes limp.
    public void HoldTogether(float dt)
    {
        if (IsDead || Pelvis == null)
            return;
        foreach (var limb in Limbs)
            if (limb.Body != null)
                Rig.Joint(limb.Body, Pelvis, Pelvis.position + limb.Rest, dt);
    }
}
