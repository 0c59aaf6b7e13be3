using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static XenoCrawler.Tests.HostRun;

namespace XenoCrawler.Tests;

/// <summary>Jobs 5-13: crawl input, latch, crawl, playspace, drop, pounce, surface leap, idle sway, debug rays.</summary>
public class CrawlTests
{
    // The opposite wall, facing +x at x = 1.
    const string FarWall = "box 0.5 2.5 0 1 7 20\n";
    const string Tap = "press R a 1\nstep 3\npress R a 0\nstep 2\n";

    [Fact]
    public void Input_WalksDetached_CrawlsAttachedWithNeutralGameStick_SwapMovesWithLeft()
    {
        string o = Run(Room + Stand + "stick R 0 1\nstep 5\nwhere\nstep 60\npress R a 1\nstep 1\nwhere\nstep 2\npress R a 0\nstep 2\n" + LogState);
        // Detached: the game sees the stick and walks the rig toward the wall.
        Assert.Contains("game sees move stick (0.00, 1.00) A False", o);
        Assert.Equal(2.50f, Vecs(o, "vel")[0][0], 2);
        Assert.Contains("Attached to surface (normal (-1.00, 0.00, 0.00))", o);
        // Attached, stick and A just pressed: the game sees neither, nor A's press edge; the crawl climbs the wall instead.
        Assert.Contains("game sees move stick (0.00, 0.00) A False (down False)", o);
        Assert.True(Vecs(o, "pelvis")[1][1] > 2f);
        // The A tap dropped.
        Assert.Contains("Attached=False", o);

        string swapped = Run("menu Xeno Crawler/Crawl Locomotion/Swap Sticks true\n" + Room + Latch +
                             "stick L 0 1\nstep 40\nwhere\n");
        Assert.True(Vecs(swapped, "pelvis")[0][1] > 1.5f);
    }

    [Fact]
    public void Latch_PressingInto_FallingWithAirLatch_GripOverWall_NotRightAfterADrop()
    {
        // A fall into a tall wall after a short run-up, the stick let go in the air.
        const string fall = "box 0 -0.5 0 20 1 20\nbox 5.5 4 0 1 10 20\nbox 0 9.5 0 20 1 20\n" +
                            "player 3 5 0\nlook 90 0\nstick R 0 1\nstep 3\nstick R 0 0\nstep 50\n";
        Assert.Contains("Attached to surface (normal (-1.00, 0.00, 0.00))", Run(fall));
        Assert.DoesNotContain("Attached to surface", Run("menu Xeno Crawler/Xenomorph/Air Latch (Automatic mode) false\n" + fall));

        // GripOverWall: a free hand reached at the wall with grip latches; after a drop the held grip does
        // not, a fresh grip does.
        string o = Run("menu Xeno Crawler/Latch Mode GripOverWall\n" + Room + Stand +
                       "hand R 0.25 -0.3 1.7\nstep 10\ngrip R 1\nstep 40\n" + Tap + LogState +
                       "step 50\n" + LogState + "grip R 0\nstep 10\ngrip R 1\nstep 10\n" + LogState);
        var states = Regex.Matches(o, "Attached=(True|False)").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "False", "False", "True" }, states);
        Assert.Equal(2, Count(o, "Attached to surface (normal (-1.00, 0.00, 0.00))"));
        // Grip must be over 0.6 to count.
        Assert.DoesNotContain("Attached to surface", Run("menu Xeno Crawler/Latch Mode GripOverWall\n" + Room + Stand +
                                                         "hand R 0.25 -0.3 1.7\nstep 10\ngrip R 0.55\nstep 40\n"));
    }

    [Fact]
    public void Crawl_ClimbsOntoCeiling_Scuttles_GripCorner_LetsGo_HandOverHand()
    {
        // Up the wall with the head tilted up and over onto the ceiling, where it stays; slick legs.
        string up = Run(Room + Latch + "find Feet\nlook 90 60\nstick R 0 1\nstep 120\nstick R 0 0\nstep 50\nwhere\n" + LogState);
        Assert.Contains("Feet pos", up);
        Assert.Contains("material XenoCrawler_Slick", up);
        var ceilingUp = Vecs(up, "Up=").Last();
        Assert.True(ceilingUp[1] < -0.98f, "Up " + string.Join(",", ceilingUp));
        Assert.True(Vecs(up, "pelvis").Last()[1] > 3.8f);

        // Sideways along the wall: a full stick scuttles faster; a grip on the side wall turns onto it.
        string side = Run(Room + "box 2 2.5 -9 6 7 1\n" + Latch + "stick R 0.9 0\nstep 50\nwhere\nstick R 1 0\nstep 50\nwhere\n" +
                          "stick R 0 0\nstep 50\nlook 180 0\nhand R 0.25 -0.3 2.2\nstep 10\ngrip R 1\nstep 60\n" + LogState);
        var vel = Vecs(side, "vel");
        Assert.True(-vel[1][2] > 1.5f * -vel[0][2], $"{vel[0][2]} then {vel[1][2]}");
        Assert.Contains("Grip corner: turning onto surface (0.00, 0.00, 1.00)", side);
        Assert.True(Vecs(side, "Up=").Last()[2] > 0.98f);

        // Down the wall onto the floor: lets go, the legs get their material back, the game walks again.
        string down = Run(Room + Latch + "stick R 0 -1\nstep 160\n" + LogState + "find Feet\n");
        Assert.Contains("Attached=False", down);
        Assert.DoesNotContain("material XenoCrawler_Slick", down);

        // Hand-over-hand: a hand gripping the wall, its controller pulled down, lifts the body.
        string pull = Run(Room + Latch + "hand R 0.25 -1.7 0.3\nstep 10\ngrip R 1\nstep 5\nwhere\nhand R 0.25 -1.7 -0.5\nstep 25\nwhere\n");
        var p = Vecs(pull, "pelvis");
        Assert.True(p[1][1] - p[0][1] > 0.4f, $"{p[0][1]} -> {p[1][1]}");

        // GripOverWall with Release Grip To Drop: letting go of both grips drops.
        string release = Run("menu Xeno Crawler/Latch Mode GripOverWall\nmenu Xeno Crawler/Release Grip To Drop true\n" + Room + Stand +
                             "hand R 0.25 -0.3 1.7\ngrip R 1\nstep 30\n" + LogState + "grip R 0\nstep 12\n" + LogState);
        Assert.Equal(new[] { "True", "False" }, Regex.Matches(release, "Attached=(True|False)").Select(m => m.Groups[1].Value));
    }

    [Fact]
    public void Playspace_FollowsTheWall_TurnsAboutIt_ReturnsUpright()
    {
        string o = Run(Room + Latch + "where\nfind Controller R\nstick L 1 0\nstep 25\nstick L 0 0\nstep 5\nwhere\nfind Controller R\n" +
                       Tap + "step 150\nwhere\n");
        var up = Vecs(o, "playspace up");
        Assert.True(up[0][0] < -0.95f, "up after the transition " + up[0][0]);
        Assert.True(up[1][0] < -0.99f);
        // The turn spins the controllers about the wall's normal (x): y and z move, x barely.
        var c = Vecs(o, "Controller R pos");
        Assert.True(System.Math.Abs(c[1][1] - c[0][1]) + System.Math.Abs(c[1][2] - c[0][2]) > 0.3f);
        Assert.Equal("(0.00, 1.00, 0.00)", Regex.Matches(o, @"playspace up (\(.*\))").Last().Groups[1].Value);
    }

    [Fact]
    public void Drop_ATapPushesOff_MenuDrop_EnabledOff()
    {
        const string relatch = "step 50\nstick R 0 1\nstep 40\nstick R 0 0\nstep 60\n";
        string o = Run("menu Xeno Crawler/Xenomorph/Drop Push 3\n" + Room + Latch + "step 50\n" + Tap + "where\n" + LogState +
                       relatch + "menu Xeno Crawler/Drop From Surface\nstep 1\nwhere\n" + LogState +
                       relatch + "menu Xeno Crawler/Enabled false\nstep 1\n" + LogState + "stick R 0 1\nstep 40\n" + LogState);
        Assert.Equal(3, Count(o, "Attached to surface"));
        Assert.Equal(4, Count(o, "Attached=False"));
        var vel = Vecs(o, "vel");
        Assert.True(vel[0][0] < -2.5f && vel[1][0] < -2.5f, $"{vel[0][0]} {vel[1][0]}");
    }

    [Fact]
    public void Pounce_HoldAndRelease_Launches_PaysStamina_TooTired_LatchesOppositeWall()
    {
        const string pounce = "look 0 90\nstep 5\npress R a 1\nstep 50\npress R a 0\nstep 2\nwhere\n";
        string o = Run("menu Xeno Crawler/Xenomorph/Air Latch (Automatic mode) false\n" +
                       "menu Xeno Crawler/Stamina & Light/Pounce Cost Min 90\nmenu Xeno Crawler/Stamina & Light/Pounce Cost Max 90\n" +
                       Room + FarWall + Latch + "step 50\n" + pounce + "menu Xeno Crawler/Stamina & Light/Show Stamina & Light\n" +
                       "step 40\n" + pounce + LogState);
        Assert.Contains("Pounce! charge 100 %, 11.0 m/s", o);
        Assert.True(Vecs(o, "vel")[0][0] < -10.5f);
        Assert.Contains("Stamina 10/100", o);
        // Air Latch is off: the pounce's 2-s window latches the opposite wall.
        Assert.Contains("Attached to surface (normal (1.00, 0.00, 0.00))", o);
        Assert.Contains("[Notice] XenoCrawler: Too tired to pounce.", o);
        Assert.Equal(1, Count(o, "Pounce!"));
        Assert.Contains("Attached=True Up=(1.00", o);
    }

    [Fact]
    public void Leap_ToOppositeWallAndCeiling_FloorAndNothingRefused()
    {
        const string click = "step 2\npress L stick 1\nstep 2\npress L stick 0\n";
        string o = Run(Room + FarWall + Latch + "step 50\nlook -90 0\n" + click + "look 0 0\n" + click +
                       "look 0 90\n" + click + "step 80\n" + LogState);
        Assert.Contains("[Notice] XenoCrawler: That's the floor - tap A to drop.", o);
        Assert.Contains("[Notice] XenoCrawler: No wall or ceiling there to leap to.", o);
        Assert.Contains("Surface leap: to (1.00, 0.00, 0.00)", o);
        Assert.Contains("Attached=True Up=(1.00", o);

        string ceiling = Run(Room + Stand + "stick R 0 1\nstep 45\nstick R 0 0\nstep 30\n" + click + "step 100\nwhere\n" + LogState);
        Assert.Contains("Surface leap: to (0.00, -1.00, 0.00)", ceiling);
        Assert.Contains("Attached=True", ceiling);
        Assert.True(Vecs(ceiling, "Up=").Last()[1] < -0.98f);
        Assert.True(Vecs(ceiling, "pelvis").Last()[1] > 3.8f);
    }

    [Fact]
    public void IdleSway_MovesAStillCrawler_OffKeepsItStill()
    {
        const string watch = Room + Latch + "step 50\nwhere\nstep 150\nwhere\n";
        var on = Vecs(Run("menu Xeno Crawler/Xenomorph/Sway Intensity 3\n" + watch), "pelvis");
        var off = Vecs(Run("menu Xeno Crawler/Xenomorph/Idle Sway false\n" + watch), "pelvis");
        Assert.True(System.Math.Abs(on[1][2] - on[0][2]) > 0.05f, $"{on[0][2]} -> {on[1][2]}");
        Assert.True(System.Math.Abs(off[1][2] - off[0][2]) < 0.011f, $"{off[0][2]} -> {off[1][2]}");
    }

    [Fact]
    public void DebugRays_DrawnWhileOn_GoneWhenOff()
    {
        string o = Run(Room + Latch + "find XenoCrawler_DebugRay\nmenu Xeno Crawler/Debug/Show Normal Rays true\nstep 1\n" +
                       "find XenoCrawler_DebugRay\nmenu Xeno Crawler/Debug/Show Normal Rays false\nstep 1\nfind XenoCrawler_DebugRay\n");
        Assert.Equal(2, Count(o, "find XenoCrawler_DebugRay: none"));
        Assert.True(Count(o, "find XenoCrawler_DebugRay pos") >= 3);
    }

    // Attached, aimed at nothing and over nobody, each button pressed in turn (right click, left click, B and Y
    // together): what it did (a grab press says "Nobody below", a leap press "No wall or ceiling") and whether
    // the game still saw it.
    [Theory]
    [InlineData("MoveStickClick", "grab False", "leap False", "- True")]
    [InlineData("TurnStickClick", "leap False", "grab False", "- True")]
    [InlineData("BOrY", "- True", "leap False", "grab False")]
    [InlineData("Off", "- True", "leap False", "- True")]
    public void GrabAndLeapButtons_FollowGrabButton_ClaimedOnesHiddenFromTheGameWhileAttached(string mode, string right, string left, string by)
    {
        string o = Run($"menu Xeno Crawler/Xenomorph/Grab Button {mode}\n" + Room + Latch + "look 0 0\nstep 2\n" +
                       "press R stick 1\nstep 2\nwhere\npress R stick 0\nstep 2\npress L stick 1\nstep 2\nwhere\npress L stick 0\nstep 2\n" +
                       "press R b 1\npress L b 1\nstep 2\nwhere\npress R b 0\npress L b 0\n");
        var seg = Regex.Split(o, @"> press \w \w+ 0\n");
        string Did(string s, int flag)
        {
            string act = s.Contains("Nobody below you to grab.") ? "grab" : s.Contains("No wall or ceiling there to leap to.") ? "leap" : "-";
            var seen = Regex.Match(s, "clicks L (\\w+) R (\\w+) Y (\\w+) B (\\w+)").Groups;
            if (flag == 3) Assert.Equal(seen[3].Value, seen[4].Value);
            return act + " " + seen[flag].Value;
        }
        Assert.Equal(right, Did(seg[0], 2));
        Assert.Equal(left, Did(seg[1], 1));
        Assert.Equal(by, Did(seg[2], 3));
    }

    [Fact]
    public void BiteButton_OneTriggerOrBY_BYDroppedWhenGrabUsesIt_LeftToTheGameDetached()
    {
        // On the floor, nobody in front: each bite that fires costs 20 stamina.
        const string show = "menu Xeno Crawler/Stamina & Light/Show Stamina & Light\nstep 15\n";
        static string Press(string side, string button) => $"press {side} {button} 1\nstep 2\npress {side} {button} 0\n" + show;
        string o = Run("menu Xeno Crawler/Headbite/Cooldown (s) 0.25\nmenu Xeno Crawler/Headbite/Stamina Cost 20\n" +
                       "box 0 -0.5 0 20 1 20\nplayer 0 0 0\nstep 20\nmenu Xeno Crawler/Headbite/Bite Button LeftTrigger\n" +
                       Press("R", "trigger") + Press("L", "trigger") + "menu Xeno Crawler/Headbite/Bite Button BOrY\n" +
                       Press("L", "trigger") + "press R b 1\nstep 2\nwhere\npress R b 0\n" + show + Press("L", "b") +
                       "menu Xeno Crawler/Xenomorph/Grab Button BOrY\n" + Press("R", "b"));
        var shown = Regex.Matches(o, @"\[Notice\] XenoCrawler: Stamina (\d+)/100").Select(m => int.Parse(m.Groups[1].Value));
        Assert.Equal(new[] { 100, 80, 80, 60, 40, 40 }, shown);
        // Detached, B is left to the game although it bites.
        Assert.Contains("Y False B True", o);
    }

    [Fact]
    public void Latch_GripMode_AHandHoldingTheWallLatches_NotWithinTheCooldownAfterADrop()
    {
        // Close to the wall, no stick: a grip with the hand short of the wall does nothing; reached to it, the
        // game's grab holds the wall and that latches. An A tap drops; the held grip latches again only after
        // the drop's cooldown.
        string o = Run(Room + "player 4.4 0 0\nlook 90 0\nstep 20\ngrip R 1\nstep 20\n" + LogState +
                       "hand R 0.25 -0.3 0.7\nstep 20\nwhere\n" + Tap + "step 8\n" + LogState + "step 30\n" + LogState);
        Assert.Contains("hand R holds Box", o);
        Assert.Equal(new[] { "False", "False", "True" }, Regex.Matches(o, "Attached=(True|False)").Select(m => m.Groups[1].Value));
        Assert.Equal(2, Count(o, "Attached to surface (normal (-1.00, 0.00, 0.00))"));
    }

    [Fact]
    public void Crawl_SidewaysPastAPillarsEdge_TurnsOntoItsSide_OffAThinPlatesEnd_LetsGoAfterTheGrace()
    {
        // A pillar 2 m wide (z from -1 to 1) and 4 m deep (x from 5 to 9), crawled along sideways round its edge.
        string pillar = Run(Room.Replace("box 5.5 2.5 0 1 7 20", "box 7 2.5 0 4 7 2") + Latch + "stick R 0.9 0\nstep 100\nwhere\n" + LogState);
        var up = Vecs(pillar, "Up=").Last();
        Assert.True(up[2] < -0.99f, "Up " + string.Join(",", up));
        Assert.True(Vecs(pillar, "pelvis")[0][0] > 6f);
        Assert.Contains("Attached=True", pillar);

        // A plate 10 cm thick: past its end no face is in reach; it holds on through the grace, then lets go.
        string plate = Run(Room.Replace("box 5.5 2.5 0 1 7 20", "box 5.05 2.5 0 0.1 7 2") + Latch +
                           "stick R 0.9 0\nstep 60\nwhere\n" + LogState + "step 30\n" + LogState);
        Assert.True(Vecs(plate, "pelvis")[0][2] < -1.8f);
        Assert.Equal(new[] { "True", "False" }, Regex.Matches(plate, "Attached=(True|False)").Select(m => m.Groups[1].Value));
    }

    // Rules the jobs rest on.

    [Fact]
    public void AHold_UnderThresholdIsATap_PartialHoldChargesPartly_PounceOffMakesItATap()
    {
        const string hold = "step 50\nlook 0 90\npress R a 1\nstep 25\npress R a 0\nstep 2\n";
        string partial = Run(Room + Latch + hold);
        // 0.5 s held: (0.5 - 0.3) / 0.7 of the way from Pounce Min (4) to Max (11).
        Assert.Contains("Pounce! charge 29 %, 6.0 m/s", partial);

        string off = Run("menu Xeno Crawler/Xenomorph/Pounce (hold A) false\n" + Room + Latch + hold + LogState);
        Assert.DoesNotContain("Pounce!", off);
        Assert.Contains("Attached=False", off);
    }

    [Fact]
    public void Latch_NeedsTheStickIntoTheWall_NotAlongIt()
    {
        // Half a metre from the wall, looking at it: the head's ray sees the wall either way.
        const string beside = "player 4.5 0 0\nlook 90 0\nstep 20\nstick R 1 0\nstep 40\nwhere\n";
        string along = Run(Room + beside);
        Assert.DoesNotContain("Attached to surface", along);
        Assert.True(Vecs(along, "pelvis")[0][2] < -1.5f);   // it walked along the wall instead
        Assert.Contains("Attached to surface", Run(Room + beside.Replace("stick R 1 0", "stick R 0 1")));
    }

    [Fact]
    public void Drop_FromTheCeilingAddsTheAmbushBoost()
    {
        const string toCeiling = Stand + "stick R 0 1\nstep 45\nstick R 0 0\nstep 30\npress L stick 1\nstep 2\npress L stick 0\nstep 100\n";
        string o = Run("menu Xeno Crawler/Xenomorph/Ceiling Ambush Boost 3\n" + Room + toCeiling + Tap + "where\n");
        Assert.True(Vecs(o, "vel").Last()[1] < -3.3f);   // Drop Push 0.4 plus the boost 3, downward
        string wall = Run("menu Xeno Crawler/Xenomorph/Ceiling Ambush Boost 3\n" + Room + Latch + "step 50\n" + Tap + "where\n");
        Assert.True(Vecs(wall, "vel").Last()[0] > -1.5f);   // on a wall the boost is not added
    }
}
