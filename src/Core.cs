/*
 * Shared runtime pieces of a crawling mod for a physics player rig. RigBodies caches the rig's
 * rigidbodies by rig pointer and age, and LegFriction uses those cached feet and knee bodies to
 * swap in frictionless materials and later restore the originals. ServerPolicy turns the current
 * network role, local settings and the last host policy into per-feature permissions, and
 * StaminaBar reads them to decide visibility. ServerPolicy queues its notifications until Tick
 * sends them, and ApplyHostPolicy only has an effect after SetRole has made the role Client.
 * SurfaceAssist casts a cone of rays from head toward hand and picks the best-weighted cluster of
 * hit normals as a grip surface.
 */
using MelonLoader;
using BoneLib;
using BoneLib.Notifications;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace XenoCrawler;

/// <summary>
/// Callers keep a RigBodies field and pass it by ref to Get, which builds it on first use and
/// rebuilds it when the rig changes or the list goes stale.
/// </summary>
public sealed class RigBodies
{
    /// <summary>
    /// Build clears and refills this list in place, so anyone holding the reference sees the new
    /// contents after a rebuild.
    /// </summary>
    public readonly List<Rigidbody> All = new();
    public Rigidbody Pelvis, Knee, Feet, HandL, HandR;
    /// <summary>
    /// A freshly constructed instance counts as far older than RefreshInterval, so its first Get
    /// always builds it.
    /// </summary>
    float _builtAt = -999f;
    /// <summary>
    /// Native pointer of the rig the fields were read from; Get compares it to detect a different
    /// rig.
    /// </summary>
    nint _rig;
    const float RefreshInterval = 5f;

    /// <summary>
    /// Any part the rig lacks leaves its field null, so callers must null-check Pelvis, Knee, Feet
    /// and both hands. The hand bodies come from GetComponent on the hand objects.
    /// </summary>
    void Build(PhysicsRig pr)
    {
        All.Clear();
        foreach (Rigidbody rb in pr.selfRbs)
            if (rb != null) All.Add(rb);

        Pelvis = pr.torso != null ? pr.torso.rbPelvis : null;
        Knee = pr.rbKnee;
        Feet = pr._feetRb;
        HandL = pr.m_handLf != null ? pr.m_handLf.GetComponent<Rigidbody>() : null;
        HandR = pr.m_handRt != null ? pr.m_handRt.GetComponent<Rigidbody>() : null;
        _rig = pr.Pointer;
        _builtAt = Time.time;
    }

    /// <summary>
    /// Compares against the hand bodies cached by the last Build, not the live rig.
    /// </summary>
    public bool IsHand(Rigidbody rb) => rb == HandL || rb == HandR;

    /// <summary>The cached body list, rebuilt when missing, built for another rig or older than RefreshInterval.</summary>
    public static RigBodies Get(PhysicsRig pr, ref RigBodies cache)
    {
        // Example: built at time 10, a call at 15.5 rebuilds because 5.5 > 5, while a call at 15
        // reuses the cache.
        if (cache == null || cache._rig != pr.Pointer || Time.time - cache._builtAt > RefreshInterval)
        {
            // An existing instance is reused, so its All list keeps the same identity across
            // rebuilds.
            cache ??= new RigBodies();
            cache.Build(pr);
        }
        return cache;
    }
}

public enum ServerRole { Offline, Host, Client }

/// <summary>Travels as a byte in the server policy packet.</summary>
public enum ServerRule : byte { Default, PlayerChoice, ForceOn, ForceOff }

/// <summary>A frame counter for spreading heavy work (Performance Mode doubles the probe interval).</summary>
public static class PerfTick
{
    /// <summary>
    /// Increases by one for each Advance call; nothing in this class resets it.
    /// </summary>
    public static int Tick { get; private set; }
    public static void Advance() => Tick++;
    /// <summary>
    /// Frames between probes: 2 with Performance Mode on, otherwise 1.
    /// </summary>
    public static int ProbeInterval => CrawlSettings.PerformanceMode.Value ? 2 : 1;
}

/// <summary>
/// Server policy: on a multiplayer server the host decides which crawl features are allowed.
///   * Offline → your own settings apply.
///   * Hosting → the host's server settings apply to everyone.
///   * Joining someone else's server → the host's policy applies while you're connected; crawling stays off
///     until that policy arrives.
/// Stamina and light follow a per-server rule (forced on, forced off or player choice).
/// </summary>
public static class ServerPolicy
{
    public static ServerRole Role { get; private set; } = ServerRole.Offline;
    public static bool HostPolicyReceived { get; private set; }

    /// <summary>
    /// The host's most recent flags. SetRole does not clear them; every feature property goes
    /// through CrawlAllowed, which also requires HostPolicyReceived.
    /// </summary>
    static bool _hostCrawl, _hostPounce, _hostStealth, _hostGrab, _hostPlayerGrab, _hostHeadbite;
    /// <summary>
    /// Before any packet arrives this holds Default, which Resolve treats like player choice.
    /// </summary>
    static ServerRule _hostStamina;
    static ServerRule _hostLight;
    /// <summary>
    /// Popups are held here and only sent from Tick, so Notify can be called from anywhere without
    /// sending immediately.
    /// </summary>
    static readonly Queue<Notification> _pending = new();
    /// <summary>
    /// Seconds spent as a client with no host policy yet; it is compared against
    /// MissingPolicyNotice.
    /// </summary>
    static float _clientTime;
    static bool _announcedMissing;
    const float MissingPolicyNotice = 4f;  // seconds on a server without a host policy before we say so

    /// <summary>True while crawling is on — host's call on a server. Grab/pounce/stealth read their own flags on top.</summary>
    public static bool CrawlAllowed => Role switch
    {
        ServerRole.Host => CrawlSettings.ServerAllowCrawl.Value,
        ServerRole.Client => HostPolicyReceived && _hostCrawl,  // silence = no crawl until policy arrives
        _ => true
    };

    /// <summary>
    /// Every feature gate ANDs with CrawlAllowed, so a client without a policy, or one whose host
    /// disabled crawling, gets all features off.
    /// </summary>
    public static bool PounceAllowed => CrawlAllowed && (Role switch
    {
        ServerRole.Host => CrawlSettings.ServerAllowPounce.Value,
        ServerRole.Client => _hostPounce,
        _ => true
    });

    public static bool NpcStealthAllowed => CrawlAllowed && (Role switch
    {
        ServerRole.Host => CrawlSettings.ServerAllowNpcStealth.Value,
        ServerRole.Client => _hostStealth,
        _ => true
    });

    public static bool AmbushGrabAllowed => CrawlAllowed && (Role switch
    {
        ServerRole.Host => CrawlSettings.ServerAllowAmbushGrab.Value,
        ServerRole.Client => _hostGrab,
        _ => true
    });

    // Server-scoped rule for a local setting; offline it is the player's choice.
    static ServerRule CurrentRule(ServerRule hostValue, ServerRule ownHostSetting) => Role switch
    {
        ServerRole.Host => ownHostSetting,     // hosting: the host's own server rule applies
        ServerRole.Client => hostValue,
        _ => ServerRule.PlayerChoice
    };
    /// <summary>
    /// Only ForceOn and ForceOff override the local value; both Default and PlayerChoice fall
    /// through to it.
    /// </summary>
    static bool Resolve(bool local, ServerRule rule) => rule switch
    {
        ServerRule.ForceOn => true,
        ServerRule.ForceOff => false,
        _ => local
    };
    /// <summary>
    /// Example: as a client whose host sent ForceOff, a local true resolves to false. Offline,
    /// CurrentRule gives PlayerChoice, so the local setting decides.
    /// </summary>
    public static bool StaminaEnabled => Resolve(CrawlSettings.StaminaEnabled.Value, CurrentRule(_hostStamina, CrawlSettings.ServerStaminaRule.Value));
    public static bool LightEnabled => Resolve(CrawlSettings.LightEnabled.Value, CurrentRule(_hostLight, CrawlSettings.ServerLightRule.Value));

    // Wall-grab other players = host-gated within crawl mode.
    public static bool PlayerGrabAllowed => CrawlAllowed && (Role switch
    {
        ServerRole.Host => CrawlSettings.ServerAllowPlayerGrab.Value,
        ServerRole.Client => _hostPlayerGrab,
        _ => true
    });

    public static bool HeadbiteAllowed => CrawlAllowed && (Role switch
    {
        ServerRole.Host => CrawlSettings.ServerAllowHeadbite.Value,
        ServerRole.Client => _hostHeadbite,
        _ => true
    });

    /// <summary>
    /// Human-readable summary built from the same properties the gates use, so it shows the
    /// effective state.
    /// </summary>
    public static string Status => Role switch
    {
        ServerRole.Offline => "Offline - all features follow your settings.",
        ServerRole.Host => $"Hosting - crawl {OnOff(CrawlAllowed)}, pounce {OnOff(PounceAllowed)}, NPC stealth {OnOff(NpcStealthAllowed)}, ambush grab {OnOff(AmbushGrabAllowed)}, player grab {OnOff(PlayerGrabAllowed)}, headbite {OnOff(HeadbiteAllowed)} for everyone. Stamina {OnOff(StaminaEnabled)}, light {OnOff(LightEnabled)}.",
        _ => HostPolicyReceived
            ? $"Client - host allows: crawl {OnOff(_hostCrawl)}, pounce {OnOff(PounceAllowed)}, NPC stealth {OnOff(NpcStealthAllowed)}, ambush grab {OnOff(AmbushGrabAllowed)}, player grab {OnOff(PlayerGrabAllowed)}, headbite {OnOff(HeadbiteAllowed)}. Stamina {OnOff(StaminaEnabled)}, light {OnOff(LightEnabled)}."
            : "Client - waiting for host permission (disabled; host may not have XenoCrawler).",
    };

    /// <summary>
    /// Setting the current role again does nothing, so the missing-policy timer is not restarted.
    /// Any real change discards the received policy, and a new server must send its own.
    /// </summary>
    internal static void SetRole(ServerRole role)
    {
        if (role == Role) return;
        Role = role;
        HostPolicyReceived = false;
        _clientTime = 0f;
        _announcedMissing = false;
        if (role == ServerRole.Offline)
            Notify("XenoCrawler", "Left server - XenoCrawler follows your own settings again.", NotificationType.Information);
    }

    /// <summary>
    /// Ignored unless the role is Client, so SetRole(Client) must come first. Example: the first
    /// packet with crawl=true raises a success popup, an identical later packet is silent, and a
    /// later crawl=false raises a warning.
    /// </summary>
    internal static void ApplyHostPolicy(bool crawl, bool pounce, bool stealth, bool grab, bool playerGrab, bool headbite, ServerRule stamina, ServerRule light)
    {
        if (Role != ServerRole.Client) return;
        bool firstTime = !HostPolicyReceived;
        // The crawl permission that applied before this packet; it is false if no policy had
        // arrived.
        bool localWasAllowed = HostPolicyReceived && _hostCrawl;
        HostPolicyReceived = true;
        _hostCrawl = crawl; _hostPounce = pounce; _hostStealth = stealth; _hostGrab = grab; _hostPlayerGrab = playerGrab; _hostHeadbite = headbite; _hostStamina = stamina; _hostLight = light;

        if (firstTime || localWasAllowed != crawl)
        {
            if (crawl)
                Notify("XenoCrawler", "Host allows XenoCrawler on this server.", NotificationType.Success);
            else
                Notify("XenoCrawler", "Host has disabled XenoCrawler on this server.", NotificationType.Warning);
        }
    }

    /// <summary>
    /// Meant to run every frame. The client timer runs only while no policy has arrived, and the
    /// warning fires once, after more than 4 s. The queue is drained in every role.
    /// </summary>
    internal static void Tick(float dt)
    {
        if (Role == ServerRole.Client)
        {
            if (!HostPolicyReceived)
            {
                _clientTime += dt;
                if (!_announcedMissing && _clientTime > MissingPolicyNotice)
                {
                    _announcedMissing = true;
                    Notify("XenoCrawler", "Host isn't running XenoCrawler - disabled on this server.", NotificationType.Warning);
                }
            }
        }
        while (_pending.Count > 0)
        {
            Notification n = _pending.Dequeue();
            // A send that throws is swallowed so the rest of the queue still goes out; that
            // notification is already dequeued and is not retried.
            try { Notifier.Send(n); } catch { }
        }
    }

    /// <summary>
    /// Goes straight to Offline without SetRole's popup. Queued notifications and the stored host
    /// flags are left as they are.
    /// </summary>
    public static void Reset()
    {
        Role = ServerRole.Offline;
        HostPolicyReceived = false;
        _announcedMissing = false;
        _clientTime = 0f;
    }

    /// <summary>
    /// The message goes to the log at once; the popup waits for the next Tick.
    /// </summary>
    internal static void Notify(string title, string message, NotificationType type = NotificationType.Information)
    {
        Main.Log.Msg(message);
        _pending.Enqueue(new Notification
        {
            Title = title,
            Message = message,
            Type = type,
            PopupLength = 3.0f,
            ShowTitleOnPopup = true
        });
    }

    static string OnOff(bool b) => b ? "ON" : "OFF";
}

/// <summary>
/// A small horizontal stamina bar on the HUD (under the headset) or above the left wrist, built from code.
/// Its scale cancels the parent's world scale so it keeps a constant size. It fades in and out and can hide
/// itself while stamina stays full.
/// </summary>
public static class StaminaBar
{
    /// <summary>
    /// The root cancels its parent's world scale, so these sizes are world meters: 16 cm by 1.2 cm.
    /// </summary>
    const float Width = 0.16f;
    const float Height = 0.012f;
    /// <summary>
    /// Alpha change per second; a full fade takes about a third of a second.
    /// </summary>
    const float FadeSpeed = 3f;
    const float AutoHideDelay = 1.5f;
    /// <summary>
    /// HUD offset in headset axes: 16 cm down and 45 cm forward. Place multiplies it by the inverse
    /// scale so it stays in world meters.
    /// </summary>
    static readonly Vector3 HudOffset = new Vector3(0f, -0.16f, 0.45f);
    static readonly Vector3 WristOffset = new Vector3(0f, 0.09f, 0f);

    static GameObject _root;
    static Transform _fill;
    static Material _bgMat, _fillMat;
    static Mesh _quad;
    static Transform _parent;
    static BarPosition _builtFor;
    /// <summary>
    /// _alpha is the fade level from 0 to 1; _fullTimer counts seconds of full stamina while not
    /// attached to a surface.
    /// </summary>
    static float _alpha, _fullTimer;
    /// <summary>
    /// Set when building the bar throws. LateUpdate then returns immediately, and no code here
    /// clears it.
    /// </summary>
    static bool _broken;

    /// <summary>
    /// Visibility and fade are worked out first, and the method returns at zero alpha before
    /// Ensure, so nothing is built while the bar is hidden.
    /// </summary>
    public static void LateUpdate(float dt)
    {
        if (_broken) return;

        bool wantVisible = CrawlSettings.StaminaBar.Value && Stamina.Enabled && ServerPolicy.CrawlAllowed
                           && Player.RigManager != null && Player.ControllerRig != null;

        // The 0.999 threshold tolerates rounding just below full. Any dip in stamina, or being
        // attached, restarts the auto-hide countdown.
        _fullTimer = Stamina.Fraction >= 0.999f && !SurfaceCrawler.IsAttached
            ? _fullTimer + dt : 0f;
        bool hidden = CrawlSettings.StaminaBarAutoHide.Value && _fullTimer > AutoHideDelay;

        float target = wantVisible && !hidden ? 1f : 0f;
        _alpha = Mathf.MoveTowards(_alpha, target, dt * FadeSpeed);
        if (_alpha <= 0f)
        {
            if (_root != null) _root.SetActive(false);
            return;
        }
        // Ensure can fail for a frame, for example before the controller exists, without marking
        // the bar broken.
        if (!Ensure()) return;

        _root.SetActive(true);
        Place();

        float f = Mathf.Clamp01(Stamina.Fraction);
        // Example: f=0.5 gives a fill width of 0.08 centred at x=-0.04, so its left edge stays at
        // -0.08, flush with the background. The minimum width avoids a zero scale, and the small z
        // offset keeps the fill from z-fighting the background.
        _fill.localScale = new Vector3(Mathf.Max(Width * f, 0.0001f), Height * 0.7f, 1f);
        _fill.localPosition = new Vector3(-Width * 0.5f + Width * f * 0.5f, 0f, -0.0005f);

        Color c;
        // When exhausted, the bar pulses between bright and dark red twice a second. Otherwise it
        // blends red to yellow below half and yellow to green above; f=0.75 sits halfway between
        // yellow and green.
        if (Stamina.Exhausted)
            c = Color.Lerp(new Color(1f, 0.1f, 0.1f), new Color(0.35f, 0f, 0f), Mathf.PingPong(Time.time * 4f, 1f));
        else
            c = f > 0.5f
                ? Color.Lerp(new Color(1f, 0.85f, 0.1f), new Color(0.25f, 1f, 0.35f), (f - 0.5f) * 2f)
                : Color.Lerp(new Color(1f, 0.15f, 0.1f), new Color(1f, 0.85f, 0.1f), f * 2f);
        c.a = _alpha;
        SetColor(_fillMat, c);
        // The background stays black at 55% opacity, scaled by the fade.
        SetColor(_bgMat, new Color(0f, 0f, 0f, 0.55f * _alpha));
    }

    /// <summary>
    /// The shared mesh and materials are kept for the next build. Clearing _root is enough to make
    /// Ensure rebuild.
    /// </summary>
    public static void Destroy()
    {
        if (_root != null) Object.Destroy(_root);
        _root = null; _fill = null; _parent = null; _alpha = 0f;
    }

    /// <summary>
    /// Rebuilds when the wanted parent transform changes, such as a replaced rig, or when the
    /// position setting changes. It returns false without building when no parent exists yet.
    /// </summary>
    static bool Ensure()
    {
        Transform wanted = ParentFor(CrawlSettings.StaminaBarPosition.Value);
        if (wanted == null) return false;
        if (_root != null && _parent == wanted && _builtFor == CrawlSettings.StaminaBarPosition.Value) return true;
        Destroy();
        try
        {
            if (_quad == null) _quad = BuildQuad();
            if (_bgMat == null) _bgMat = BuildMaterial();
            if (_fillMat == null) _fillMat = BuildMaterial();

            _root = new GameObject("XenoCrawler_StaminaBar");
            _root.transform.SetParent(wanted, false);
            _parent = wanted;
            _builtFor = CrawlSettings.StaminaBarPosition.Value;

            Transform bg = MakeQuad("Background", _root.transform, _bgMat);
            // The background is 4 mm larger in each dimension, leaving a 2 mm border around the
            // fill.
            bg.localScale = new Vector3(Width + 0.004f, Height + 0.004f, 1f);
            _fill = MakeQuad("Fill", _root.transform, _fillMat);
            return true;
        }
        catch (Exception e)
        {
            _broken = true;
            Main.Log.Warning("Stamina bar unavailable: " + e.Message);
            Destroy();
            return false;
        }
    }

    /// <summary>
    /// The wrist bar goes on the left controller; the HUD bar prefers the headset and falls back to
    /// m_head.
    /// </summary>
    static Transform ParentFor(BarPosition pos)
    {
        if (pos == BarPosition.Wrist)
        {
            var hand = Player.LeftController;
            return hand != null ? hand.transform : null;
        }
        OpenControllerRig cr = Player.ControllerRig;
        if (cr == null) return null;
        return cr.headset != null ? cr.headset.transform : (cr.m_head != null ? cr.m_head.transform : null);
    }

    /// <summary>
    /// Runs every frame because the parent's scale can change. Example: a parent lossy scale of 2
    /// gives a root scale of 0.5, so the bar keeps its 16 cm width.
    /// </summary>
    static void Place()
    {
        Transform root = _root.transform;
        Vector3 s = _parent.lossyScale;
        root.localScale = new Vector3(SafeInv(s.x), SafeInv(s.y), SafeInv(s.z));
        if (_builtFor == BarPosition.Hud)
        {
            root.localPosition = Vector3.Scale(HudOffset, root.localScale);
            root.localRotation = Quaternion.identity;
            return;
        }
        // Wrist: float above the hand along the head's up axis, facing away from the head.
        Transform head = ParentFor(BarPosition.Hud);
        Vector3 up = head != null ? head.up : Vector3.up;
        // The wrist bar is placed in world space 9 cm along the head's up axis, so it ignores the
        // hand's own rotation.
        root.position = _parent.position + up * WristOffset.y;
        if (head != null)
        {
            Vector3 toHead = head.position - root.position;
            // Rotation is skipped when the head is within 1 cm, where LookRotation would be
            // unstable. Using -toHead points the forward axis away from the head.
            if (toHead.sqrMagnitude > 1e-4f) root.rotation = Quaternion.LookRotation(-toHead, up);
        }
    }

    static Transform MakeQuad(string name, Transform parent, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = _quad;
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        return go.transform;
    }

    /// <summary>
    /// A unit quad centred on the origin; the transforms' scale gives it its size.
    /// </summary>
    static Mesh BuildQuad()
    {
        var m = new Mesh { name = "XenoCrawler_Quad" };
        m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
        m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        m.RecalculateBounds();
        // Keeps the mesh, which is referenced only from a static field, from being removed by
        // unused-asset cleanup.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    /// <summary>
    /// Tries shaders in order and throws if none exists, which makes Ensure mark the bar broken.
    /// Queue 4000 draws it after ordinary geometry.
    /// </summary>
    static Material BuildMaterial()
    {
        var shader = Shader.Find("UI/Default");
        bool ui = shader != null;
        if (!ui) shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) throw new Exception("no usable unlit shader found");
        var m = new Material(shader) { renderQueue = 4000 };
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // The depth-test override is only set when the UI shader was found, since that property
        // belongs to that shader.
        if (ui) m.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always); // always draw on top
        return m;
    }

    /// <summary>
    /// Sets both the main colour and _BaseColor, so the tint works whichever fallback shader was
    /// chosen.
    /// </summary>
    static void SetColor(Material m, Color c)
    {
        if (m != null) m.color = c;
        if (m != null && m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
    }

    /// <summary>
    /// Near-zero scales map to 1 instead of a huge or infinite inverse.
    /// </summary>
    static float SafeInv(float v) => Mathf.Abs(v) > 1e-4f ? 1f / v : 1f;
}

/// <summary>Stealth cling: currently never active and adds no clearance.</summary>
public static class StealthCling
{
    /// <summary>
    /// Both values are constants, so callers always see it inactive with no extra clearance.
    /// </summary>
    public static bool IsActive => false;
    public static float Clearance => 0f;
}

/// <summary>
/// Surface pickup: hits on big solid geometry (floors, walls, crates) weigh twice as much as small props,
/// and the chosen surface is the cluster of agreeing hit normals with the best total weight rather than
/// the nearest hit. One aimed ray plus a ring of eight tilted rays around the reach direction are cast.
/// Size classes are measured once per collider from its world-space bounds and cached by pointer.
/// </summary>
public static class SurfaceAssist
{
    const float MajorSize = 0.9f;      // meters, world-space - floors, walls, bins, crates
    const float ClusterAngle = 15f;    // hits within this angle of the winner count as the same surface
    const float ConeAngle = 12f;       // tilted-ray cone half-angle around the reach direction
    /// <summary>
    /// Size class keyed by native collider pointer. Entries stay until ClearCache, so a collider
    /// that is resized keeps its first class.
    /// </summary>
    static readonly Dictionary<nint, bool> _major = new();
    struct Candidate { public Vector3 Normal, Point; public float Dist, Weight; }
    static readonly List<Candidate> _candidates = new();

    /// <summary>
    /// Uses the middle of the three bounds sizes. Example: 0.1×3×3 has a median of 3 and is major,
    /// while a 0.1×0.1×4 plank has a median of 0.1 and is minor.
    /// </summary>
    public static bool IsMajor(Collider c)
    {
        if (c == null) return false;
        if (_major.TryGetValue(c.Pointer, out bool v)) return v;
        Vector3 s = c.bounds.size;
        float median = Mathf.Max(Mathf.Min(s.x, s.y), Mathf.Min(Mathf.Max(s.x, s.y), s.z));
        v = median >= MajorSize;
        _major[c.Pointer] = v;
        return v;
    }

    public static void ClearCache() => _major.Clear();

    /// <param name="head">Origin of the reach rays.</param>
    public static bool FindGripSurface(Vector3 head, Vector3 hand, Transform ignoreRoot, out Vector3 normal, out Vector3 point)
    {
        normal = Vector3.up; point = hand;
        Vector3 dir = hand - head;
        float armLen = dir.magnitude;
        if (armLen < 0.1f) return false;
        dir /= armLen;
        // The rays reach past the hand by GripReachBeyond meters.
        float reach = armLen + CrawlSettings.GripReachBeyond.Value;
        // Any unit vector perpendicular to the aim. It crosses with right instead of up when the
        // aim is nearly vertical, to avoid a near-zero cross product.
        Vector3 perp = Vector3.Cross(dir, Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;

        _candidates.Clear();
        // Weights: the aimed ray scores 3 on a major hit and 1.5 on a minor one; a tilted ray
        // scores 2 or 1.
        CastAll(head, dir, reach, ignoreRoot, 1.5f);                                       // aimed ray
        for (int i = 0; i < 8; i++)                                                        // tilted rays around the aim
        {
            // Turning perp in 45° steps around the aim and tilting the aim 12° about each result
            // spaces eight rays evenly on a cone.
            Quaternion spin = Quaternion.AngleAxis(i * 45f, dir);
            Vector3 tilted = Quaternion.AngleAxis(ConeAngle, spin * perp) * dir;
            CastAll(head, tilted, reach, ignoreRoot, 1f);
        }
        if (_candidates.Count == 0) return false;

        // Each candidate scores the summed weight of all candidates within 15°, itself included;
        // near-ties go to the closer hit. Example: an aimed floor hit (3) plus three tilted floor
        // hits (2 each) scores 9 and beats five minor wall hits (5).
        int best = -1; float bestScore = -1f, bestDist = float.MaxValue;
        for (int i = 0; i < _candidates.Count; i++)
        {
            float score = 0f;
            for (int j = 0; j < _candidates.Count; j++)
                if (Vector3.Angle(_candidates[i].Normal, _candidates[j].Normal) < ClusterAngle) score += _candidates[j].Weight;
            if (score > bestScore + 1e-3f || (Mathf.Abs(score - bestScore) <= 1e-3f && _candidates[i].Dist < bestDist))
            { best = i; bestScore = score; bestDist = _candidates[i].Dist; }
        }

        // The normal is the weight-averaged normal of the winning cluster; the point is the
        // nearest hit in that cluster.
        Vector3 n = Vector3.zero;
        float dmin = float.MaxValue;
        foreach (var c in _candidates)
        {
            if (Vector3.Angle(c.Normal, _candidates[best].Normal) >= ClusterAngle) continue;
            n += c.Normal * c.Weight;
            if (c.Dist < dmin) { dmin = c.Dist; point = c.Point; }
        }
        // If the cluster normals cancel out, the winner's own normal is used.
        normal = n.sqrMagnitude > 1e-6f ? n.normalized : _candidates[best].Normal;
        if (CrawlSettings.DebugRays.Value) DebugRays.Queue(point, normal, 0.5f, DebugRays.Lead);
        return true;
    }

    /// <summary>
    /// Adds at most one candidate per ray: the nearest major hit if there is one, otherwise the
    /// nearest hit. A small prop in front of a wall therefore does not hide the wall.
    /// </summary>
    static void CastAll(Vector3 origin, Vector3 dir, float reach, Transform ignoreRoot, float rayWeight)
    {
        // RaycastAll does not guarantee any order, so the loop compares distances itself.
        var hits = Physics.RaycastAll(origin, dir, reach, SurfaceCrawler.SurfaceMask, QueryTriggerInteraction.Ignore);
        if (hits == null) return;
        bool gotMajor = false, gotMinor = false;
        RaycastHit major = default, minor = default;
        foreach (RaycastHit h in hits)
        {
            if (h.collider == null) continue;
            // Skips colliders under the given root, so the rig's own body is not picked.
            if (ignoreRoot != null && h.collider.transform.IsChildOf(ignoreRoot)) continue;
            if (h.rigidbody != null && !h.rigidbody.isKinematic) continue;   // moving props are not grip surfaces
            if (!gotMinor || h.distance < minor.distance) { minor = h; gotMinor = true; }
            if (IsMajor(h.collider) && (!gotMajor || h.distance < major.distance)) { major = h; gotMajor = true; }
        }
        if (gotMajor)
            _candidates.Add(new Candidate { Normal = major.normal, Point = major.point, Dist = major.distance, Weight = 2f * rayWeight });
        else if (gotMinor)
            _candidates.Add(new Candidate { Normal = minor.normal, Point = minor.point, Dist = minor.distance, Weight = 1f * rayWeight });
    }
}

/// <summary>
/// Slippery legs: the feet and knee colliders get a zero-friction material while enabled; their original
/// materials are restored on disable.
/// </summary>
public static class LegFriction
{
    /// <summary>Per-caller state: the colliders swapped and their original materials.</summary>
    public sealed class State
    {
        /// <summary>
        /// Each collider paired with the material it had before the swap, in swap order.
        /// </summary>
        public readonly List<(Collider col, PhysicMaterial mat)> Saved = new();
        public bool Active;
    }

    static PhysicMaterial _slick;

    /// <summary>
    /// Does nothing while Active, so a second call cannot save the slick material as an "original".
    /// </summary>
    public static void Enable(RigBodies bodies, State s)
    {
        if (s.Active || bodies == null) return;
        if (_slick == null)
        {
            // Minimum combine makes each contact use the lower of the two frictions, which is zero
            // here.
            _slick = new PhysicMaterial("XenoCrawler_Slick") { dynamicFriction = 0f, staticFriction = 0f, frictionCombine = PhysicMaterialCombine.Minimum };
            _slick.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        Swap(bodies.Feet, s);
        Swap(bodies.Knee, s);
        s.Active = true;
    }

    static void Swap(Rigidbody rb, State s)
    {
        if (rb == null) return;
        Collider[] cols = LimbClearance.CollidersOf(rb).ToArray();
        for (int i = 0; i < cols.Length; i++)
        {
            Collider col = cols[i];
            if (col == null) continue;
            s.Saved.Add((col, col.sharedMaterial));
            col.sharedMaterial = _slick;
        }
    }

    /// <summary>
    /// Restores every saved material and skips colliders that have been destroyed; it also works
    /// when Enable was never called.
    /// </summary>
    public static void Disable(State s)
    {
        if (s == null) return;
        foreach ((Collider col, PhysicMaterial mat) in s.Saved)
        {
            if (col != null) col.sharedMaterial = mat;
        }
        // The list is emptied, so the next Enable records fresh originals.
        s.Saved.Clear();
        s.Active = false;
    }
}
