// The start (stubs/Host): plays the game's and the mod loader's part. It loads the mod as the mod
// loader does, builds the level and the player's rig from a script, and runs the game's loop - fixed
// steps with the game's walking, joints and physics, frames with the controllers, the controller rig,
// the headset, the hands and the game's own grab - calling the mod's callbacks where the game would.
// Usage: Host [--fusion] [script]   (script from the file, or standard input)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Host;

static class Program
{
    const float Dt = 0.02f;
    const float WalkSpeed = 2.5f;
    const float HandSpeed = 20f;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static bool _fusion;
    static MelonMod _mod;
    static Rig _rig;
    static readonly List<Npc> _npcs = new List<Npc>();
    internal static readonly SortedDictionary<byte, Rig> Peers = new SortedDictionary<byte, Rig>();

    // The player's head and hands: look, lean and controller offsets.
    static float _yaw, _pitch;
    static Vector3 _lean;
    static Vector3 _offsetL = new Vector3(-0.25f, -0.4f, 0.3f);
    static Vector3 _offsetR = new Vector3(0.25f, -0.4f, 0.3f);

    // What each hand holds, as the host last saw it.
    sealed class HandHold
    {
        public GameObject Held;
        public Rigidbody Body;     // null: the hand holds the world
        public Vector3 Point;      // where the hand took the world
        public Vector3 Offset;     // the held body's place from the hand
    }
    static readonly HandHold _holdL = new HandHold(), _holdR = new HandHold();

    static int Main(string[] args)
    {
        string path = null;
        foreach (var a in args)
        {
            if (a == "--fusion") _fusion = true;
            else path = a;
        }
        var lines = path != null ? File.ReadAllLines(path) : ReadStdin();

        Time.time = 0f;
        Time.deltaTime = Dt;
        Time.fixedDeltaTime = Dt;
        // A fixed seed makes every run of a script draw the same random numbers; Unity seeds its
        // generator arbitrarily at startup unless InitState is called.
        UnityEngine.Random.InitState(12345);

        LoadMod();

        foreach (var raw in lines)
        {
            int hash = raw.IndexOf('#');
            var line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            try { Run(line); }
            catch (Exception e) { Say($"error in '{line}': {e.GetType().Name}: {e.Message}"); }
        }
        return 0;
    }

    static IEnumerable<string> ReadStdin()
    {
        string l;
        while ((l = Console.ReadLine()) != null) yield return l;
    }

    internal static void Say(string msg) => Console.WriteLine("[Host] " + msg);

    // The mod loader's part: the assembly's MelonInfo names the mod type.
    static void LoadMod()
    {
        var asm = Assembly.Load("XenoCrawler");
        var info = asm.GetCustomAttribute<MelonInfoAttribute>();
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        _mod.Setup(info.Name);
        Call("OnInitializeMelon", _mod.OnInitializeMelon);
        // Other mods load before the late initialisation, so LabFusion is there when the mod looks.
        if (_fusion) Assembly.Load("LabFusion");
        Call("OnLateInitializeMelon", _mod.OnLateInitializeMelon);
    }

    // The game logs an exception from a callback and carries on; so does the host.
    static void Call(string what, Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            Say($"exception in {what}: {e.GetType().Name}: {e.Message}");
            Console.Error.WriteLine(e);
        }
    }

    static void Run(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            case "box":
                {
                    var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    go.name = "Box";
                    go.transform.position = V(w, 1);
                    go.transform.localScale = V(w, 4);
                    break;
                }
            case "npc":
                _npcs.Add(Npc.Build(V(w, 1)));
                break;
            case "light":
                {
                    var go = new GameObject("Light");
                    go.transform.position = V(w, 1);
                    var light = go.AddComponent<Light>();
                    light.intensity = F(w[4]);
                    light.range = F(w[5]);
                    break;
                }
            case "ambient":
                RenderSettings.ambientLight = new Color(F(w[1]), F(w[1]), F(w[1]));
                break;
            case "player":
                PlacePlayer(V(w, 1));
                break;
            case "look":
                _yaw = F(w[1]);
                _pitch = F(w[2]);
                break;
            case "head":
                _lean = V(w, 1);
                break;
            case "hand":
                if (Left(w[1])) _offsetL = V(w, 2); else _offsetR = V(w, 2);
                break;
            case "stick":
                Controller(w[1]).DeviceStick = new Vector2(F(w[2]), F(w[3]));
                break;
            case "grip":
                Controller(w[1]).DeviceGrip = F(w[2]);
                break;
            case "press":
                Press(Controller(w[1]), w[2], w[3] == "1");
                break;
            case "step":
                for (int n = int.Parse(w[1], Inv); n > 0; n--) Step();
                break;
            case "menu":
                Menu(rest);
                break;
            case "level":
                // A reload starts the level again: the rig is back at its spawn point.
                Hooking.FireLevelUnloaded();
                if (_rig != null) PlacePlayer(_spawn);
                Hooking.FireLevelLoaded(new LevelInfo());
                break;
            case "die":
                // With an ID (and --fusion) that peer's rig dies, through the same hook.
                if (w.Length < 2) Hooking.FirePlayerDeath(Player.RigManager);
                else if (!_fusion) Say("needs --fusion");
                else if (Peers.TryGetValue(byte.Parse(w[1], Inv), out var peer)) Hooking.FirePlayerDeath(peer.Manager);
                else Say("no peer " + w[1]);
                break;
            case "where":
                Where();
                break;
            case "find":
                Find(rest);
                break;
            case "server":
            case "peer":
            case "send":
                if (!_fusion) Say("needs --fusion");
                else Fusion(w);
                break;
            default:
                Say("unknown command: " + line);
                break;
        }
    }

    static void Fusion(string[] w)
    {
        switch (w[0])
        {
            case "server":
                FusionCommands.Server(w[1]);
                break;
            case "peer":
                {
                    var id = byte.Parse(w[1], Inv);
                    var pos = V(w, 2);
                    if (Peers.TryGetValue(id, out var existing)) existing.Teleport(pos);
                    else Peers[id] = Rig.Build(pos, false);
                    FusionCommands.AddPeer(id, Peers[id].Manager);
                    Say($"peer {id} at {Fmt(pos)}");
                    break;
                }
            case "send":
                FusionCommands.Send(byte.Parse(w[1], Inv), w[2], w.Skip(3).ToArray());
                break;
        }
    }

    static Vector3 _spawn;

    static void PlacePlayer(Vector3 feet)
    {
        _spawn = feet;
        if (_rig != null)
        {
            _rig.Teleport(feet);
            FollowHead();
            return;
        }
        _rig = Rig.Build(feet, true);
        Player.RigManager = _rig.Manager;
        Player.PhysicsRig = _rig.PhysRig;
        Player.ControllerRig = _rig.ControllerRig;
        Player.LeftController = _rig.LeftController;
        Player.RightController = _rig.RightController;
        Player.LeftHand = _rig.LeftHand;
        Player.RightHand = _rig.RightHand;
        FollowHead();
        if (_fusion) FusionCommands.SetLocalRig(_rig.Manager);
        Hooking.FireLevelLoaded(new LevelInfo());
    }

    // One fixed step and its frame, in the game's order.
    static void Step()
    {
        Time.time += Dt;
        Call("OnFixedUpdate", _mod.OnFixedUpdate);
        if (_rig != null) Walk();
        Joints();
        Physics.Simulate(Dt);
        if (_rig != null) _rig.UpdateGrounded();
        foreach (var peer in Peers.Values) peer.UpdateGrounded();

        // Each call runs exactly one fixed step and one frame, both Dt long; Unity's loop may run
        // zero or several fixed steps in one frame and gives the frame a time of its own.
        Time.deltaTime = Dt;
        if (_rig != null)
        {
            Call("OpenController.OnUpdate", () => _rig.LeftController.OnUpdate());
            Call("OpenController.OnUpdate", () => _rig.RightController.OnUpdate());
            Call("OpenControllerRig.OnEarlyUpdate", () => _rig.ControllerRig.OnEarlyUpdate());
        }
        Call("OnUpdate", _mod.OnUpdate);
        Call("OnLateUpdate", _mod.OnLateUpdate);
        if (_rig != null)
        {
            FollowHead();
            Grab(_rig.LeftHand, _rig.LeftController);
            Grab(_rig.RightHand, _rig.RightController);
        }
        for (int i = 0; i < _npcs.Count; i++)
        {
            if (_npcs[i].IsDead && !_npcs[i].ReportedDead)
            {
                _npcs[i].ReportedDead = true;
                Say($"NPC {i} died");
            }
        }
        if (_fusion) FusionCommands.Tick(Dt);
    }

    // The game's walking: the move stick the game saw drives the body along the headset's heading.
    static void Walk()
    {
        var stick = Vector2.ClampMagnitude(_rig.RightController._thumbstickAxis, 1f);
        if (stick == Vector2.zero) return;
        var forward = Vector3.ProjectOnPlane(_rig.Headset.forward, Vector3.up);
        if (forward.sqrMagnitude < 1e-4f) forward = Vector3.ProjectOnPlane(_rig.Headset.up, Vector3.up);
        forward.Normalize();
        var right = Vector3.Cross(Vector3.up, forward);
        var drive = (forward * stick.y + right * stick.x) * WalkSpeed;
        foreach (var rb in _rig.PhysRig.selfRbs)
        {
            if (rb == null) continue;
            rb.velocity = new Vector3(drive.x, rb.velocity.y, drive.z);
        }
    }

    static void Joints()
    {
        if (_rig != null)
        {
            _rig.HoldTogether(_lean, Dt);
            FollowController(_rig.HandL, _rig.LeftHand, _rig.LeftController, _holdL);
            FollowController(_rig.HandR, _rig.RightHand, _rig.RightController, _holdR);
        }
        foreach (var peer in Peers.Values) peer.HoldTogether(Vector3.zero, Dt);
        foreach (var npc in _npcs) npc.HoldTogether(Dt);
    }

    // A hand follows its controller; holding the world it stays where it took hold; holding a body it
    // follows its controller and the body is pulled along with it.
    static void FollowController(Rigidbody rb, Hand hand, OpenController controller, HandHold hold)
    {
        var held = hand.AttachedObject;
        if (held == null) held = null;   // a destroyed object counts as nothing
        if (held != hold.Held)
        {
            hold.Held = held;
            hold.Body = held != null ? held.GetComponentInParent<Rigidbody>() : null;
            hold.Point = rb.position;
            hold.Offset = hold.Body != null ? hold.Body.position - rb.position : Vector3.zero;
        }
        rb.rotation = controller.transform.rotation;
        if (held != null && hold.Body == null)
        {
            rb.velocity = (hold.Point - rb.position) / Dt;
            return;
        }
        var v = Vector3.ClampMagnitude((controller.transform.position - rb.position) / Dt, HandSpeed);
        rb.velocity = v;
        if (hold.Body != null)
            Rig.Joint(hold.Body, null, rb.position + v * Dt + hold.Offset, Dt, v);
    }

    // The playspace follows the body (keeping the turn the mod gives it); headset and controllers sit
    // in it.
    static void FollowHead()
    {
        var root = _rig.Playspace;
        root.position = _rig.Pelvis.position - root.rotation * new Vector3(0f, Rig.PelvisHeight, 0f);
        _rig.Headset.localPosition = Rig.HeadsetRest + _lean;
        _rig.Headset.localRotation = Quaternion.Euler(-_pitch, _yaw, 0f);
        var head = _rig.Headset;
        Place(_rig.LeftController.transform, head.position + head.rotation * _offsetL, head.rotation);
        Place(_rig.RightController.transform, head.position + head.rotation * _offsetR, head.rotation);
    }

    static void Place(Transform t, Vector3 pos, Quaternion rot)
    {
        t.position = pos;
        t.rotation = rot;
    }

    // The game's own grab: a gripping hand touching something takes it; a released grip lets go.
    static void Grab(Hand hand, OpenController controller)
    {
        float grip = controller._solvedGrip;
        var held = hand.AttachedObject;
        if (held != null)
        {
            if (grip < 0.3f) hand.DetachObject();
            return;
        }
        if (grip <= 0.6f) return;

        var pos = hand.transform.position;
        Collider best = null;
        float bestDist = float.MaxValue;
        foreach (var c in Physics.OverlapSphere(pos, 0.1f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (c == null || c.transform.IsChildOf(_rig.Root.transform)) continue;
            float d = (c.ClosestPoint(pos) - pos).magnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        if (best == null) return;
        var g = best.GetComponentInParent<Grip>();
        if (g != null) g.OnGrabConfirm(hand, false);
        else if (best.attachedRigidbody == null) hand.AttachObject(best.gameObject);
    }

    static void Menu(string rest)
    {
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int n = words.Length; n > 0; n--)
        {
            var path = string.Join(" ", words.Take(n));
            var element = Page.Root.Find(path);
            if (element == null) continue;
            var value = n < words.Length ? string.Join(" ", words.Skip(n)) : null;
            var did = element.Use(value);
            Say($"menu {path} -> {did}");
            return;
        }
        Say($"menu {rest} -> no such element");
    }

    static void Where()
    {
        if (_rig == null) Say("no player");
        else
        {
            Say($"pelvis {Fmt(_rig.Pelvis.position)} vel {Fmt(_rig.Pelvis.velocity)}");
            Say($"playspace up {Fmt(_rig.Playspace.up)}");
            Say($"hand L holds {Name(_rig.LeftHand.AttachedObject)}");
            Say($"hand R holds {Name(_rig.RightHand.AttachedObject)}");
            var rc = _rig.RightController;
            var lc = _rig.LeftController;
            Say($"game sees move stick ({rc._thumbstickAxis.x.ToString("F2", Inv)}, {rc._thumbstickAxis.y.ToString("F2", Inv)}) A {rc._aButton || lc._aButton} (down {rc._aButtonDown || lc._aButtonDown})" +
                $" clicks L {lc._thumbstick} R {rc._thumbstick} Y {lc._bButton} B {rc._bButton}" +
                $" grip L {lc._solvedGrip.ToString("F2", Inv)} R {rc._solvedGrip.ToString("F2", Inv)}");
        }
        for (int i = 0; i < _npcs.Count; i++)
        {
            var npc = _npcs[i];
            Say($"npc {i} {(npc.IsDead ? "dead" : "alive")} pelvis {Fmt(npc.Pelvis.position)}");
        }
        foreach (var peer in Peers)
            Say($"peer {peer.Key} pelvis {Fmt(peer.Value.Pelvis.position)}");
    }

    static void Find(string name)
    {
        bool any = false;
        foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
        {
            if (t.name != name || !t.gameObject.activeInHierarchy) continue;
            any = true;
            var path = t.name;
            for (var p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            var r = t.GetComponent<Renderer>();
            var colour = r != null && r.sharedMaterial != null ? Fmt(r.sharedMaterial.color) : "none";
            var col = t.GetComponent<Collider>();
            var material = col != null && col.sharedMaterial != null ? " material " + col.sharedMaterial.name : "";
            Say($"find {path} pos {Fmt(t.position)} scale {Fmt(t.lossyScale)} colour {colour}{material}");
        }
        if (!any) Say($"find {name}: none");
    }

    static OpenController Controller(string side)
    {
        if (_rig == null) throw new InvalidOperationException("no player yet");
        return Left(side) ? _rig.LeftController : _rig.RightController;
    }

    static void Press(OpenController c, string button, bool down)
    {
        switch (button)
        {
            case "a": c.DeviceA = down; break;
            case "b": c.DeviceB = down; break;
            case "stick": c.DeviceStickClick = down; break;
            case "trigger": c.DeviceTrigger = down; break;
            default: throw new ArgumentException("no button " + button);
        }
    }

    static bool Left(string side) => side switch
    {
        "L" or "l" => true,
        "R" or "r" => false,
        _ => throw new ArgumentException("side must be L or R"),
    };

    static string Name(GameObject go) => go != null ? go.name : "nothing";
    static float F(string s) => float.Parse(s, Inv);
    static Vector3 V(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
    internal static string Fmt(Vector3 v) => string.Format(Inv, "({0:F2}, {1:F2}, {2:F2})", v.x, v.y, v.z);
    static string Fmt(Color c) => string.Format(Inv, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", c.r, c.g, c.b, c.a);
}
