/*
 * Declares the mod's tunable settings as MelonLoader preference entries held in public static
 * fields and registers them all under one preference category. Load must run before any field is
 * read, because every entry field stays null until Load assigns it. After that, callers can read
 * or change an entry's Value, and Save writes the category back to disk. The enums at the end
 * define the choices that the enum-typed entries store.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

namespace XenoCrawler;

/// <summary>
/// Holds one static entry per setting with no instance state, so every caller shares the same entry
/// objects.
/// </summary>
public static class CrawlSettings
{
    /// <summary>
    /// Load assigns this and Save uses it; it is null until Load runs, which is why Save goes
    /// through the null-conditional operator.
    /// </summary>
    private static MelonPreferences_Category _cat;

    /// <summary>
    /// Every entry field below is null until Load. Field names do not always match the stored keys:
    /// Latch is saved as "LatchMode", AmbushBoost as "AmbushDropBoost", and BiteReach as
    /// "HeadbiteReach". Search a saved preference file by key, not by field name.
    /// </summary>
    public static MelonPreferences_Entry<bool>      Enabled;
    public static MelonPreferences_Entry<float>     CrawlSpeed;
    public static MelonPreferences_Entry<float>     CrawlAcceleration;
    public static MelonPreferences_Entry<float>     Stickiness;
    public static MelonPreferences_Entry<float>     SurfaceGravity;
    public static MelonPreferences_Entry<LatchMode> Latch;
    public static MelonPreferences_Entry<CornerMode> Corners;
    public static MelonPreferences_Entry<bool>      ReleaseGripToDrop;
    public static MelonPreferences_Entry<float>     ProbeDistance;
    public static MelonPreferences_Entry<float>     WallThreshold;
    public static MelonPreferences_Entry<float>     TurnSpeed;
    public static MelonPreferences_Entry<bool>      SwapSticks;
    public static MelonPreferences_Entry<bool>      HandOverHand;
    public static MelonPreferences_Entry<float>     HandPullStrength;
    public static MelonPreferences_Entry<bool>      LimbAntiClip;
    public static MelonPreferences_Entry<float>     LimbSkin;
    public static MelonPreferences_Entry<float>     LegStraighten;
    public static MelonPreferences_Entry<bool>      SlipperyFeet;
    public static MelonPreferences_Entry<float>     GripReachBeyond;
    public static MelonPreferences_Entry<float>     CeilingLegLock;
    public static MelonPreferences_Entry<float>     TransitionTime;
    public static MelonPreferences_Entry<bool>      InstantSnap;
    public static MelonPreferences_Entry<float>     LatchReach;
    public static MelonPreferences_Entry<bool>      AirLatch;
    public static MelonPreferences_Entry<bool>     PounceEnabled;
    public static MelonPreferences_Entry<float>    PounceMinSpeed;
    public static MelonPreferences_Entry<float>    PounceMaxSpeed;
    public static MelonPreferences_Entry<float>    ScuttleMultiplier;
    public static MelonPreferences_Entry<float>    AmbushBoost;
    public static MelonPreferences_Entry<float>    DropPush;
    public static MelonPreferences_Entry<bool>     AmbushGrab;
    public static MelonPreferences_Entry<float>    DescendReach;
    public static MelonPreferences_Entry<float>    MaxDescend;
    public static MelonPreferences_Entry<float>    DescendSpeed;
    public static MelonPreferences_Entry<float>    GrabContact;
    public static MelonPreferences_Entry<float>    VictimWeight;
    public static MelonPreferences_Entry<bool>     SurfaceLeap;
    public static MelonPreferences_Entry<float>    LeapRange;
    public static MelonPreferences_Entry<float>    LeapSpeed;
    /// <summary>
    /// Enum-typed entries such as this one take their allowed values from the enums declared after
    /// the class.
    /// </summary>
    public static MelonPreferences_Entry<GrabButtonMode> GrabButton;
    public static MelonPreferences_Entry<bool>     RiseWithVictim;
    public static MelonPreferences_Entry<bool>     RiseWithPlayers;
    public static MelonPreferences_Entry<float>    RiseWithVictimSpeed;
    public static MelonPreferences_Entry<float>    AmbushPullStrength;
    public static MelonPreferences_Entry<bool>     GrabFromWalls;
    public static MelonPreferences_Entry<bool>     GrabPlayers;
    public static MelonPreferences_Entry<bool>     CanBeGrabbed;
    public static MelonPreferences_Entry<bool>      HeadbiteEnabled;
    public static MelonPreferences_Entry<BiteInputMode> BiteInput;
    public static MelonPreferences_Entry<BiteButtonMode> BiteButton;
    public static MelonPreferences_Entry<float>     ThrustSpeed;
    public static MelonPreferences_Entry<float>     BiteReach;
    public static MelonPreferences_Entry<float>     BiteCooldown;
    public static MelonPreferences_Entry<float>     BiteStaminaCost;
    public static MelonPreferences_Entry<float>     HeadbiteDamage;
    public static MelonPreferences_Entry<BitePlayerMode> BitePlayers;
    public static MelonPreferences_Entry<bool>       IdleSway;
    public static MelonPreferences_Entry<float>      SwayIntensity;
    public static MelonPreferences_Entry<bool>      ServerAllowCrawl;
    public static MelonPreferences_Entry<bool>      ServerAllowPounce;
    public static MelonPreferences_Entry<bool>      ServerAllowNpcStealth;
    public static MelonPreferences_Entry<bool>      ServerAllowAmbushGrab;
    public static MelonPreferences_Entry<bool>      ServerAllowPlayerGrab;
    public static MelonPreferences_Entry<bool>      ServerAllowHeadbite;
    public static MelonPreferences_Entry<bool>     StaminaEnabled;
    public static MelonPreferences_Entry<float>    StaminaRegen;
    public static MelonPreferences_Entry<float>    ScuttleDrain;
    public static MelonPreferences_Entry<float>    PounceCostMin;
    public static MelonPreferences_Entry<float>    PounceCostMax;
    public static MelonPreferences_Entry<bool>     StaminaBar;
    public static MelonPreferences_Entry<bool>     StaminaBarAutoHide;
    public static MelonPreferences_Entry<BarPosition> StaminaBarPosition;
    public static MelonPreferences_Entry<bool>     LightEnabled;
    public static MelonPreferences_Entry<float>    DarkThreshold;
    public static MelonPreferences_Entry<float>    BrightThreshold;
    public static MelonPreferences_Entry<float>    DarkSpeed;
    public static MelonPreferences_Entry<float>    BrightSpeed;
    public static MelonPreferences_Entry<ServerRule> ServerStaminaRule;
    public static MelonPreferences_Entry<ServerRule> ServerLightRule;
    public static MelonPreferences_Entry<bool>     PerformanceMode;
    public static MelonPreferences_Entry<bool>     DebugRays;

    /// <summary>
    /// Creates the category and then every entry in turn, with nothing read between steps. The
    /// order only affects where entries appear within the category, not what any entry holds.
    /// </summary>
    public static void Load()
    {
        // Entries are matched to saved values under this category identifier, so renaming it would
        // leave values stored under the old name unmatched.
        _cat = MelonPreferences.CreateCategory("XenoCrawler");

        // The second argument of each CreateEntry is the default, used when the preference file
        // holds no value for that key. The key string ties a stored value to its entry.
        Enabled           = _cat.CreateEntry("Enabled", true);
        CrawlSpeed        = _cat.CreateEntry("CrawlSpeed", 2.2f);
        CrawlAcceleration = _cat.CreateEntry("CrawlAcceleration", 14f);
        Stickiness        = _cat.CreateEntry("Stickiness", 25f);
        SurfaceGravity    = _cat.CreateEntry("SurfaceGravity", 9.81f);
        // Latch starts at Grip, the first and so the zero member of LatchMode; Corners likewise
        // starts at StickAndGrip.
        Latch             = _cat.CreateEntry("LatchMode", LatchMode.Grip);
        Corners           = _cat.CreateEntry("CornerMode", CornerMode.StickAndGrip);
        ReleaseGripToDrop = _cat.CreateEntry("ReleaseGripToDrop", false);
        ProbeDistance     = _cat.CreateEntry("ProbeDistance", 1.1f);
        WallThreshold     = _cat.CreateEntry("WallThreshold", 0.65f);
        TurnSpeed         = _cat.CreateEntry("TurnSpeed", 120f);
        SwapSticks        = _cat.CreateEntry("SwapSticks", false);
        HandOverHand      = _cat.CreateEntry("HandOverHand", true);
        HandPullStrength  = _cat.CreateEntry("HandPullStrength", 60f);
        LimbAntiClip      = _cat.CreateEntry("LimbAntiClip", true);
        LimbSkin          = _cat.CreateEntry("LimbSkin", 0.03f);
        LegStraighten     = _cat.CreateEntry("LegStraighten", 1f);
        SlipperyFeet      = _cat.CreateEntry("SlipperyFeet", true);
        GripReachBeyond   = _cat.CreateEntry("GripReachBeyond", 0.6f);
        CeilingLegLock    = _cat.CreateEntry("CeilingLegLock", 1.0f);
        TransitionTime    = _cat.CreateEntry("TransitionTime", 0.6f);
        InstantSnap       = _cat.CreateEntry("InstantSnap", false);
        LatchReach        = _cat.CreateEntry("LatchReach", 0.9f);
        AirLatch          = _cat.CreateEntry("AirLatch", true);
        PounceEnabled     = _cat.CreateEntry("PounceEnabled", true);
        // Default pounce speeds span 4 to 11. Both ends are stored as independent entries, and
        // Load sets each one on its own.
        PounceMinSpeed    = _cat.CreateEntry("PounceMinSpeed", 4f);
        PounceMaxSpeed    = _cat.CreateEntry("PounceMaxSpeed", 11f);
        ScuttleMultiplier = _cat.CreateEntry("ScuttleMultiplier", 1.75f);
        // Stored under "AmbushDropBoost" rather than the field name, with a default of 0.
        AmbushBoost       = _cat.CreateEntry("AmbushDropBoost", 0f);
        DropPush          = _cat.CreateEntry("DropPush", 0.4f);
        AmbushGrab        = _cat.CreateEntry("AmbushGrab", true);
        // This key and the next four are all stored with a "Grab" prefix that the field names
        // drop. DescendReach and MaxDescend both default to 2.5.
        DescendReach      = _cat.CreateEntry("GrabDescendReach", 2.5f);
        MaxDescend        = _cat.CreateEntry("GrabMaxDropDepth", 2.5f);
        DescendSpeed      = _cat.CreateEntry("GrabDescendSpeed", 1.5f);
        GrabContact       = _cat.CreateEntry("GrabContactGap", 0.05f);
        // Defaults to 0 and is stored as "GrabVictimWeight".
        VictimWeight      = _cat.CreateEntry("GrabVictimWeight", 0f);
        SurfaceLeap       = _cat.CreateEntry("SurfaceLeap", true);
        LeapRange         = _cat.CreateEntry("SurfaceLeapRange", 4f);
        LeapSpeed         = _cat.CreateEntry("SurfaceLeapSpeed", 4f);
        // GrabButton starts at MoveStickClick, the first member of GrabButtonMode; Off is also
        // offered as a choice.
        GrabButton        = _cat.CreateEntry("GrabButtonMode", GrabButtonMode.MoveStickClick);
        RiseWithVictim    = _cat.CreateEntry("GrabRiseWithVictim", true);
        RiseWithPlayers   = _cat.CreateEntry("GrabRiseWithPlayers", false);
        RiseWithVictimSpeed = _cat.CreateEntry("GrabRiseWithVictimSpeed", 0.6f);
        AmbushPullStrength  = _cat.CreateEntry("AmbushPullStrength", 120f);
        GrabFromWalls       = _cat.CreateEntry("GrabFromWalls", true);
        GrabPlayers         = _cat.CreateEntry("GrabPlayers", true);
        CanBeGrabbed        = _cat.CreateEntry("CanBeGrabbed", true);
        HeadbiteEnabled   = _cat.CreateEntry("HeadbiteEnabled", true);
        // The default BothTriggers is the same underlying value as TriggerPull, so a stored
        // TriggerPull and the default are indistinguishable.
        BiteInput         = _cat.CreateEntry("BiteInput", BiteInputMode.BothTriggers);
        BiteButton        = _cat.CreateEntry("BiteButton", BiteButtonMode.EitherTrigger);
        ThrustSpeed       = _cat.CreateEntry("ThrustSpeed", 1.6f);
        BiteReach         = _cat.CreateEntry("HeadbiteReach", 0.6f);
        BiteCooldown      = _cat.CreateEntry("BiteCooldown", 2f);
        BiteStaminaCost    = _cat.CreateEntry("BiteStaminaCost", 30f);
        // Stored as "HeadbitePlayerDamage" with a default of 0.5; the BitePlayerMode summary ties
        // this setting to the Damage mode.
        HeadbiteDamage     = _cat.CreateEntry("HeadbitePlayerDamage", 0.5f);
        // BitePlayers starts at Off, the zero member of BitePlayerMode.
        BitePlayers        = _cat.CreateEntry("BitePlayers", BitePlayerMode.Off);
        IdleSway          = _cat.CreateEntry("IdleSway", true);
        SwayIntensity     = _cat.CreateEntry("SwayIntensity", 1f);
        // All six ServerAllow entries, from here to ServerAllowHeadbite, default to true.
        ServerAllowCrawl  = _cat.CreateEntry("ServerAllowCrawl", true);
        ServerAllowPounce = _cat.CreateEntry("ServerAllowPounce", true);
        ServerAllowNpcStealth = _cat.CreateEntry("ServerAllowNpcStealth", true);
        ServerAllowAmbushGrab = _cat.CreateEntry("ServerAllowAmbushGrab", true);
        ServerAllowPlayerGrab = _cat.CreateEntry("ServerAllowPlayerGrab", true);
        ServerAllowHeadbite = _cat.CreateEntry("ServerAllowHeadbite", true);
        StaminaEnabled    = _cat.CreateEntry("StaminaEnabled", true);
        StaminaRegen      = _cat.CreateEntry("StaminaRegen", 14f);
        ScuttleDrain      = _cat.CreateEntry("ScuttleDrain", 18f);
        // The pounce cost defaults span 20 to 45, the same min/max pairing as the pounce speed
        // entries.
        PounceCostMin     = _cat.CreateEntry("PounceCostMin", 20f);
        PounceCostMax     = _cat.CreateEntry("PounceCostMax", 45f);
        StaminaBar        = _cat.CreateEntry("StaminaBar", true);
        StaminaBarAutoHide = _cat.CreateEntry("StaminaBarAutoHide", true);
        StaminaBarPosition = _cat.CreateEntry("StaminaBarPosition", BarPosition.Hud);
        LightEnabled       = _cat.CreateEntry("LightEnabled", true);
        // The default DarkThreshold of 0.08 sits below the default BrightThreshold of 0.6. The
        // paired speed defaults are 1.15 for dark and 0.75 for bright.
        DarkThreshold      = _cat.CreateEntry("DarkThreshold", 0.08f);
        BrightThreshold    = _cat.CreateEntry("BrightThreshold", 0.6f);
        DarkSpeed          = _cat.CreateEntry("DarkSpeed", 1.15f);
        BrightSpeed        = _cat.CreateEntry("BrightSpeed", 0.75f);
        // Both server rule entries start at ServerRule.Default.
        ServerStaminaRule  = _cat.CreateEntry("ServerStaminaRule", ServerRule.Default);
        ServerLightRule    = _cat.CreateEntry("ServerLightRule", ServerRule.Default);
        // PerformanceMode defaults to on and DebugRays to off.
        PerformanceMode   = _cat.CreateEntry("PerformanceMode", true);
        DebugRays         = _cat.CreateEntry("DebugRays", false);
    }

    /// <summary>
    /// Writes the category to its file. Because of the null-conditional operator, a call made
    /// before Load does nothing and throws nothing.
    /// </summary>
    public static void Save() => _cat?.SaveToFile(false);
}

/// <summary>
/// The first member of each enum here is also the default that Load gives its entry. For example,
/// Grip is the default for Latch.
/// </summary>
public enum LatchMode { Grip, GripOverWall }

/// <summary>
/// Three corner choices; StickAndGrip is the default that Load sets for Corners.
/// </summary>
public enum CornerMode { StickAndGrip, GripOnly, StickOnly }

/// <summary>
/// Off is one of the four choices, alongside three button assignments.
/// </summary>
public enum GrabButtonMode { MoveStickClick, TurnStickClick, BOrY, Off }

/// <summary>
/// BOrY also appears in GrabButtonMode. Since the two are separate enums, a value from one cannot
/// be stored in an entry of the other without a cast.
/// </summary>
public enum BiteButtonMode { EitherTrigger, LeftTrigger, RightTrigger, BOrY }

/// <summary>
/// Two display positions for the stamina bar; Hud is the default that Load gives
/// StaminaBarPosition.
/// </summary>
public enum BarPosition { Hud, Wrist }

/// <summary>BothTriggers is the Headbite summary's name for pulling both triggers, the same value as TriggerPull.</summary>
public enum BiteInputMode { TriggerPull, TriggersOrThrust, BothTriggers = TriggerPull }

/// <summary>Damage sends the Player Damage setting; Kill sends a lethal 1000.</summary>
public enum BitePlayerMode { Off, Kill, Damage }
