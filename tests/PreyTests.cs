using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static XenoCrawler.Tests.HostRun;

namespace XenoCrawler.Tests;

/// <summary>Jobs 14-18: ambush grab, headbite, stamina, stamina bar, light sensitivity.</summary>
public class PreyTests
{
    // A dark room with a 4.5 m ceiling; the player walks into the wall at z = 3, climbs it with the
    // head tilted up and rests on the ceiling near (0, 3.7, 1.55), looking along it.
    const string Ceiling = """
        box 0 -0.5 0 100 1 100
        box 0 5 0 100 1 100
        box 0 2.5 3.5 100 5 1
        player 0 0 0
        step 20
        stick R 0 1
        step 60
        look 0 60
        step 60
        stick R 0 0
        step 50
        look 0 0
        step 10
        where

        """;
    // The player latched on the same wall, at rest.
    const string Wall = """
        box 0 -0.5 0 20 1 20
        box 0 5 0 20 1 20
        box 0 2.5 3.5 20 5 1
        player 0 0 0
        step 20
        stick R 0 1
        step 60
        stick R 0 0
        step 30

        """;
    const string GrabButton = "press R stick 1\nstep 2\npress R stick 0\n";
    const string Show = "menu Xeno Crawler/Stamina & Light/Show Stamina & Light\nstep 1\n";

    static string Bite(string side) => $"press {side} trigger 1\nstep 2\npress {side} trigger 0\nstep 2\n";
    static string Repeat(string s, int n) => string.Concat(Enumerable.Repeat(s, n));

    // Each shown stamina value, and whether it was exhausted.
    static List<(int Value, bool Exhausted)> Shown(string output) =>
        Regex.Matches(output, @"\[Notice\] XenoCrawler: Stamina (\d+)/100( \(exhausted\))?")
            .Select(m => (int.Parse(m.Groups[1].Value), m.Groups[2].Success)).ToList();

    [Fact]
    public void AmbushGrab_ButtonOnCeiling_TakesTheNpcUnderTheAimLine_LiftsIt_AndRisesBack()
    {
        string o = HostRun.Run(Ceiling + "npc 0.9 0 1.04\nnpc 0 0 1.04\nstep 20\n" + GrabButton + "step 150\nwhere\n"
                               + GrabButton + "step 100\nwhere\n");
        Assert.Contains("[XenoCrawler] Descend grab: lowering toward NPC", o);
        Assert.Contains("[XenoCrawler] Descend grab: holding NPC (hand grab)", o);
        var pelvis = Vecs(o, "[Host] pelvis");
        Assert.True(pelvis[1][1] < pelvis[0][1] - 0.5f, "the crawler descended");
        // The NPC right below is taken, lifted off the floor and risen with; the other stays.
        Assert.Contains("hand R holds Head", o);
        Assert.True(Vecs(o, "npc 1 alive pelvis")[0][1] > 1.2f, "the NPC below was lifted");
        Assert.True(Vecs(o, "npc 0 alive pelvis")[0][1] < 1.0f, "the NPC aside was left");
        // A second press lets go and the crawler rises back to its rest height.
        Assert.Contains("[XenoCrawler] Descend grab released.", o);
        Assert.True(System.Math.Abs(pelvis[2][1] - pelvis[0][1]) < 0.1f, "back at rest height");
        Assert.True(Vecs(o, "npc 1 alive pelvis")[1][1] < 1.0f, "the NPC fell back");
        Assert.Contains("hand R holds nothing", o[o.LastIndexOf("> where")..]);
        // The game sees a full grip while the grab holds the NPC, though the player's grip is 0 all along.
        var grips = Regex.Matches(o, @"grip L ([\d.]+) R ([\d.]+)").Select(m => m.Groups[2].Value);
        Assert.Equal(new[] { "0.00", "1.00", "0.00" }, grips);
    }

    [Fact]
    public void AmbushGrab_GripPressNearNpc_DescendsHoldsAndLetsGoWithTheGrip()
    {
        string o = HostRun.Run(Ceiling + "npc 0 0 1.8\nhand R 0.1 0.6 0.3\nstep 10\ngrip R 1\nstep 80\nwhere\nstep 70\nwhere\n"
                               + "grip R 0\nstep 80\nwhere\n");
        Assert.Contains("Descend grab: lowering toward NPC", o);
        Assert.Contains("Descend grab: holding NPC (hand grab)", o);
        Assert.Matches(@"hand R holds (Head|Chest)", o);
        Assert.True(Vecs(o, "npc 0 alive pelvis")[1][1] > 1.1f, "the NPC was lifted");
        Assert.Contains("Descend grab released.", o);
        var pelvis = Vecs(o, "[Host] pelvis");
        Assert.True(pelvis[1][1] < pelvis[0][1] - 0.5f, "the crawler descended");
        Assert.True(System.Math.Abs(pelvis[3][1] - pelvis[0][1]) < 0.1f, "back at rest height");
    }

    [Fact]
    public void AmbushGrab_Refusals_OnAWallWithoutGrabFromWalls_NobodyBelow_BothHandsFull()
    {
        string o = HostRun.Run(Wall + "menu Xeno Crawler/Xenomorph/Grab From Walls false\n" + GrabButton + "step 5\n"
                               + "stick R 0 1\nlook 0 60\nstep 60\nstick R 0 0\nstep 50\nlook 0 0\nstep 10\n"
                               + GrabButton + "step 5\nnpc 0 0 1.0\nhand L -0.2 -1.6 0.3\nhand R 0.2 -1.6 0.3\n"
                               + "grip L 1\ngrip R 1\nstep 20\n" + GrabButton + "step 5\nwhere\n");
        Assert.Contains("[Notice] XenoCrawler: Grab from a ceiling (or a wall with Grab From Walls on).", o);
        Assert.Contains("[Notice] XenoCrawler: Nobody below you to grab.", o);
        Assert.Contains("[Notice] XenoCrawler: Empty a hand to grab.", o);
        Assert.DoesNotContain("Descend grab", o);
        Assert.Contains("hand R holds Box", o);
    }

    [Fact]
    public void AmbushGrab_TheGamesOwnGripOnAnNpc_IsAdopted_AndEndsWithTheGrip()
    {
        // On the wall (Grab From Walls on), the right hand reaches out against an NPC's chest and grips.
        string o = HostRun.Run(Wall + "hand R 0 0.8 0.2\nstep 20\nnpc 0 0 0.55\nstep 5\ngrip R 1\nstep 20\nwhere\n"
                               + "grip R 0\nstep 5\n");
        Assert.Contains("[XenoCrawler] Grab: holding NPC (your own grip, no pull)", o);
        Assert.DoesNotContain("lowering toward", o);
        Assert.Contains("hand R holds Chest", o);
        Assert.Contains("Descend grab released.", o);
    }

    [Fact]
    public void Headbite_EitherTrigger_BothTriggers_AndAHeadThrust_KillTheNpcInFront()
    {
        string o = HostRun.Run("box 0 -0.5 0 40 1 20\nplayer 0 0 0\nnpc 0 0 0.55\nnpc 3 0 0.55\nnpc 6 0 0.55\nstep 20\n"
                               + Bite("L") + "step 110\n"
                               // Both triggers (the bite button moved to B/Y): one trigger alone does nothing.
                               + "menu Xeno Crawler/Headbite/Bite Button BOrY\nplayer 3 0 0\nstep 10\n" + Bite("L")
                               + "step 110\npress L trigger 1\npress R trigger 1\nstep 3\npress L trigger 0\npress R trigger 0\nstep 110\n"
                               // A quick forward head move, 2.5 m/s.
                               + "menu Xeno Crawler/Headbite/Bite Input TriggersOrThrust\nplayer 6 0 0\nstep 30\n"
                               + "head 0 0 0.05\nstep 1\nhead 0 0 0.1\nstep 1\nhead 0 0 0.15\nstep 1\nhead 0 0 0\nstep 10\nwhere\n");
        Assert.Contains("[Host] NPC 0 died", o);
        Assert.Contains("[Host] NPC 1 died", o);
        Assert.Contains("[Host] NPC 2 died", o);
        Assert.Equal(3, Regex.Matches(o, @"\[XenoCrawler\] Headbite: NPC").Count);
        // The lone left trigger in B/Y mode bit nothing: NPC 1 died after the both-triggers pull only.
        int lone = o.IndexOf("Bite Button = BOrY");
        Assert.True(o.IndexOf("NPC 1 died") > o.IndexOf("press R trigger 1", lone));
    }

    [Fact]
    public void Headbite_CostsStamina_CooldownSwallowsASecondBite_BehindOrOutOfReachLives()
    {
        // NPC 0 in front, NPC 1 behind the head, NPC 2 1.3 m ahead (reach 0.6).
        string o = HostRun.Run("box 0 -0.5 0 40 1 20\nnpc 0 0 0.55\nnpc 3 0 -0.55\nnpc 6 0 1.3\nplayer 3 0 0\nstep 20\n"
                               + Show + Bite("R") + Show + "player 0 0 0\nstep 5\n" + Bite("R") + Show
                               + "step 110\n" + Bite("R") + "player 6 0 0\nstep 110\n" + Bite("R") + "step 5\nwhere\n"
                               + "menu Xeno Crawler/Headbite/Stamina Cost 100\nstep 110\n" + Bite("R"));
        var shown = Shown(o);
        Assert.Equal(100, shown[0].Value);
        Assert.Equal(70, shown[1].Value);   // a miss costs Stamina Cost (30) too
        Assert.Equal(70, shown[2].Value);   // the press inside the cooldown did nothing
        Assert.Single(Regex.Matches(o, @"\[Host\] NPC \d died"));
        Assert.Contains("[Host] NPC 0 died", o);  // after the cooldown
        Assert.Contains("npc 1 alive", o);
        Assert.Contains("npc 2 alive", o);
        // Short of the cost: refused with a notice.
        Assert.Contains("[Notice] XenoCrawler: Too tired to bite.", o);
    }

    [Fact]
    public void Headbite_RightAfterAGrabEngages_DoesNotStrike_ThenBitesTheHeldNpc()
    {
        string o = HostRun.Run(Ceiling + "npc 0 0 1.04\nstep 150\n" + Show + GrabButton + Bite("R") + Show
                               + "step 150\n" + Bite("R") + "where\n");
        var shown = Shown(o);
        Assert.Equal(100, shown[0].Value);
        Assert.Equal(100, shown[1].Value);   // the grace: no strike, nothing paid
        Assert.Single(Regex.Matches(o, @"Headbite: NPC"));
        Assert.True(o.IndexOf("Headbite: NPC") > o.IndexOf("Descend grab: holding NPC"));
        Assert.Contains("[Host] NPC 0 died", o);
    }

    [Fact]
    public void Stamina_HeldScuttle_Exhausts_SlowsTheCrawl_AndRecoversAt30()
    {
        string o = HostRun.Run(Ceiling + "stick R 0 1\nstep 100\nwhere\nstep 250\nwhere\nstick R 0 0\n"
                               + Repeat("step 10\n" + Show, 16));
        Assert.Contains("[Notice] XenoCrawler: Exhausted! Rest to recover.", o);
        var vel = Vecs(o, "vel");
        Assert.True(vel[1][2] < -4f, "scuttling");
        Assert.True(vel[2][2] > -2f && vel[2][2] < -1.5f, "slowed while exhausted: " + vel[2][2]);
        int recovered = o.IndexOf("[Notice] XenoCrawler: Stamina recovered.");
        Assert.True(recovered > 0);
        var before = Shown(o[..recovered]);
        var after = Shown(o[recovered..]);
        Assert.True(before[^1].Exhausted && before[^1].Value < 30);
        Assert.True(!after[0].Exhausted && after[0].Value >= 30 && after[0].Value < 40);
    }

    [Fact]
    public void Stamina_HostsServerRuleForceOff_KeepsItFull()
    {
        string o = HostRun.Run(Ceiling + "menu Xeno Crawler/Server (Host)/Stamina Rule ForceOff\nserver host\nstep 5\n"
                               + "stick R 0 1\nstep 400\nwhere\n" + Show, fusion: true);
        Assert.DoesNotContain("Exhausted", o);
        Assert.True(Vecs(o, "vel")[^1][2] < -4f, "still scuttling");
        Assert.Contains("[Notice] XenoCrawler: Stamina off", o);
    }

    [Fact]
    public void StaminaBar_UnderTheHeadsetOrAtTheWrist_FillInProportion_HiddenAfterFullAndDetached()
    {
        string o = HostRun.Run(Ceiling + "stick R 0 1\nstep 100\nstick R 0 0\nstep 2\n" + Show + "find Fill\n"
                               + "menu Xeno Crawler/Stamina & Light/Bar Position Wrist\nstep 20\nfind Fill\n"
                               + "menu Xeno Crawler/Stamina & Light/Bar Position Hud\npress R a 1\nstep 2\npress R a 0\n"
                               + Repeat("step 10\n" + Show, 20) + "find Fill\nstep 60\nfind Fill\n");
        var shown = Shown(o);
        var scale = Vecs(o, "scale");
        Assert.Contains("find RigManager/OpenControllerRig/Playspace/Headset/XenoCrawler_StaminaBar/Fill", o);
        Assert.Equal(0.16f * shown[0].Value / 100f, scale[0][0], 2);
        Assert.Contains("find RigManager/OpenControllerRig/Playspace/Controller L/XenoCrawler_StaminaBar/Fill", o);
        // Dropped off the ceiling: still shown a while after it is full, hidden 1.5 s later (after its fade).
        Assert.Contains(shown, s => s.Value == 100);
        var finds = o.Split("> find Fill");
        Assert.Contains("scale (0.16, ", finds[^2]);
        Assert.Contains("find Fill: none", finds[^1]);
    }

    [Fact]
    public void Light_DarkRoomReportsDarkness_CrawlFasterThanInTheLight_OffTheSame()
    {
        string crawl = "stick R 0 0.9\nstep 60\nwhere\n";
        string o = HostRun.Run(Ceiling + crawl + Show + "ambient 1\n" + crawl + Show
                               + "menu Xeno Crawler/Stamina & Light/Light Sensitivity false\n" + crawl + "ambient 0\n" + crawl);
        Assert.Contains("Light 0.000 (darkness 100 %)", o);
        Assert.Contains("Light 1.000 (darkness 0 %)", o);
        var vel = Vecs(o, "vel");
        float dark = -vel[1][2], bright = -vel[2][2], offBright = -vel[3][2], offDark = -vel[4][2];
        Assert.Equal(1.15f / 0.75f, dark / bright, 1);
        Assert.Equal(offBright, offDark, 2);
        Assert.True(dark > offDark && offDark > bright);
    }

    [Fact]
    public void Light_LampsAtTheHeadCount_AndStaminaRegenFollowsDarkness()
    {
        // A bite (no target) costs 30; one second of regen follows the delay: x1.5 dark, x0.75 bright.
        string o = HostRun.Run("box 0 -0.5 0 20 1 20\nplayer 0 0 0\nstep 20\n" + Bite("R") + "step 96\n" + Show
                               + "ambient 1\nstep 100\n" + Bite("R") + "step 96\n" + Show
                               + "ambient 0\nlight 0 1.6 0.5 0.35 50\nstep 20\n" + Show);
        var shown = Shown(o);
        Assert.InRange(shown[0].Value - 70, 19, 22);   // about 14 x 1.5
        Assert.InRange(shown[1].Value - 70, 9, 11);    // about 14 x 0.75
        Assert.Contains("Light 0.346 (darkness 49 %)", o);
    }
}
