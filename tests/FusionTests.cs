using System;
using Xunit;
using static XenoCrawler.Tests.HostRun;

namespace XenoCrawler.Tests;

/// <summary>Jobs 19-23: server policy, crawl state sync, grabbing players, being grabbed, bites over the network.</summary>
public class FusionTests
{
    const string Floor = "box 0 -0.5 0 20 1 20\n";
    // A wall facing -x at x = 1, 6 m high; facing it (+x) and pushing the move stick walks into it.
    const string Wall = "box 1.2 2 0 0.4 6 6\n";
    const string IntoWall = "look 90 0\nstick R 0 1\n";
    const string AllowAll = "true true true true true true 0 0";

    // A 4.5 m wall at x = 1 meeting a ceiling; the player climbs the wall onto the ceiling, stops there
    // (pelvis about (-0.1, 3.7, 0)), and peer 2 stands right below.
    const string OnCeilingAbovePeer = """
        box 0 -0.5 0 20 1 20
        box 1.2 2.25 0 0.4 4.5 6
        box -2 4.75 0 6.8 0.5 6
        player 0 0 0
        server host
        look 90 0
        stick R 0 1
        step 80
        stick R 0 0
        step 50
        peer 2 -0.3 0 0
        step 10

        """;
    const string GrabButton = "press R stick 1\nstep 1\npress R stick 0\n";

    // The parts of the output between the Log State marks.
    static string[] Parts(string output) => output.Split("> " + LogState.TrimEnd());

    [Fact]
    public void Job19_ServerPolicy_HostSendsIt_ClientCrawlsOnlyWhenAllowed()
    {
        string host = HostRun.Run(Floor + "player 0 0 0\nserver host\nstep 5\nmenu Xeno Crawler/Server (Host)/Show Server Status\n"
                                  + "step 250\n" + LogState + "menu Xeno Crawler/Server (Host)/Allow Pounce false\nstep 3\n", fusion: true);
        var h = Parts(host);
        Assert.Equal(1, Count(h[0], "send ServerPolicyMessage Reliable to Clients : true true true true true true 0 0"));
        Assert.Contains("[Notice] XenoCrawler: Hosting - crawl ON, pounce ON", h[0]);
        // 5 s between: the unreliable refresh every 2 s, and no reliable one.
        Assert.Equal(2, Count(h[0], "send ServerPolicyMessage Unreliable to Clients"));
        Assert.Contains("send ServerPolicyMessage Reliable to Clients : true false true true true true 0 0", h[1]);

        string client = HostRun.Run(Floor + Wall + "player 0 0 0\nserver join\n" + IntoWall + "step 100\n" + LogState
                                    + "step 150\n" + LogState + $"send 0 ServerPolicyMessage {AllowAll}\nstep 50\n" + LogState
                                    + "send 0 ServerPolicyMessage false true true true true true 0 0\nstep 5\n" + LogState
                                    + "server leave\nstep 1\n", fusion: true);
        var c = Parts(client);
        // Pressed into the wall for 2 s with no policy: no latch, no notice yet.
        Assert.Contains("Attached=False", c[1]);
        Assert.DoesNotContain("Host isn't running", c[0]);
        Assert.Contains("[Notice] XenoCrawler: Host isn't running XenoCrawler - disabled on this server.", c[1]);
        Assert.Contains("[XenoCrawler] Host allows XenoCrawler on this server.", c[2]);
        Assert.Contains("Attached to surface", c[2]);
        Assert.Contains("Attached=True", c[3]);
        Assert.Contains("[XenoCrawler] Host has disabled XenoCrawler on this server.", c[3]);
        Assert.Contains("send CrawlStateMessage Reliable to OtherClients : false", c[3]);
        Assert.Contains("Attached=False", c[4]);
        Assert.Contains("[XenoCrawler] Left server - XenoCrawler follows your own settings again.", c[4]);
    }

    [Fact]
    public void ServerPolicy_OnlyThePacketFromTheHostCounts_InWireOrder()
    {
        const string status = "menu Xeno Crawler/Server (Host)/Show Server Status\n";
        string output = HostRun.Run(Floor + "player 0 0 0\nserver join\nstep 1\n" + $"send 2 ServerPolicyMessage {AllowAll}\nstep 1\n"
                                    + status + "send 0 ServerPolicyMessage true false true true true false 0 0\nstep 1\n" + status, fusion: true);
        var parts = output.Split("> " + status.TrimEnd());
        Assert.DoesNotContain("Host allows", parts[0]);
        Assert.Contains("Client - waiting for host permission", parts[1]);
        Assert.Contains("Client - host allows: crawl ON, pounce OFF, NPC stealth ON, ambush grab ON, player grab ON, headbite OFF.", parts[2]);
    }

    [Fact]
    public void Job20_CrawlStateGoesOut_AndARemoteCrawlerIsHeldToItsWall()
    {
        // We climb the wall at z = 0; peer 2 appears in the air beside it (z = 2) and says it crawls there.
        string output = HostRun.Run(Floor + Wall + "player 0 0 0\nserver host\n" + IntoWall + "step 60\nstick R 0 0\nstep 10\n" + LogState
                                    + "peer 2 0.3 2 2\nsend 2 CrawlStateMessage true false -1,0,0 1,3,2 9.81 0 0\nstep 50\n" + LogState
                                    + "where\nmenu Xeno Crawler/Drop From Surface\nsend 2 CrawlStateMessage false false -1,0,0 1,3,2 9.81 0 0\n"
                                    + "step 25\nwhere\nstep 195\n" + LogState, fusion: true);
        var p = Parts(output);
        Assert.Equal(1, Count(p[0], "send CrawlStateMessage Reliable to OtherClients : true"));
        // About 10 a second while attached.
        Assert.InRange(Count(p[1], "send CrawlStateMessage Unreliable to OtherClients : true"), 8, 11);
        Assert.Equal(1, Count(p[2], "send CrawlStateMessage Reliable to OtherClients : false"));
        Assert.Equal(0, Count(p[2], "send CrawlStateMessage Unreliable"));
        // 6 s in all: a presence packet at once and every 3 s.
        Assert.Equal(3, Count(output, "send PresenceMessage Unreliable to OtherClients"));

        // Held at the wall with its gravity off, then its gravity back after the detached packet.
        var peer = Ys(output, "peer 2 pelvis");
        Assert.InRange(peer[0], 2.75f, 2.95f);   // its pelvis stays 0.85 over its feet at 2
        Assert.True(peer[1] < 2.5f, "peer should fall after its detached packet: " + peer[1]);
    }

    [Fact]
    public void RemoteCrawler_LetGoAfterSilence()
    {
        string output = HostRun.Run(Floor + Wall + "player -3 0 0\nserver host\npeer 2 0.3 2 0\n"
                                    + "send 2 CrawlStateMessage true false -1,0,0 1,3,0 9.81 0 0\nstep 70\nwhere\nstep 30\nwhere\n", fusion: true);
        var peer = Ys(output, "peer 2 pelvis");
        Assert.InRange(peer[0], 2.75f, 2.95f);   // 1.4 s after the packet: still held
        Assert.True(peer[1] < 2.5f, "peer should fall after 1.5 s of silence: " + peer[1]);
    }

    [Fact]
    public void Job21_DescendGrabOnAPeer_SendsCarryMessagesToThem()
    {
        string output = HostRun.Run(OnCeilingAbovePeer + GrabButton + "step 100\n" + LogState + "step 50\n" + LogState + "where\n"
                                    + GrabButton + "step 20\n" + LogState, fusion: true);
        var p = Parts(output);
        Assert.Contains("Descend grab: lowering toward player 2", p[0]);
        Assert.Matches(@"Descend grab: holding player 2 \((hand grab|soft hold)\)", p[0]);
        Assert.Equal(1, Count(p[0], "send PlayerGrabMessage Reliable to player 2 : true"));
        // Every 0.05 s, counted in whole 0.02 s steps: 1 s gives 16 or 17.
        Assert.InRange(Count(p[1], "send PlayerGrabMessage Unreliable to player 2 : true"), 15, 21);
        Assert.Contains("hand R holds Head", p[2]);
        Assert.Contains("send PlayerGrabMessage Reliable to player 2 : false", p[2]);
        // From the release on, that one message and no more carry ones.
        Assert.Equal(1, Count(p[2].Substring(p[2].IndexOf("Descend grab released.", StringComparison.Ordinal)), "send PlayerGrabMessage"));
    }

    [Fact]
    public void GrabPlayersOff_APeerBelowIsNoTarget()
    {
        string output = HostRun.Run("menu Xeno Crawler/Xenomorph/Grab Players false\n" + OnCeilingAbovePeer + GrabButton + "step 50\n",
                                    fusion: true);
        Assert.Contains("[XenoCrawler] Nobody below you to grab.", output);
        Assert.DoesNotContain("PlayerGrabMessage", output);
    }

    const string Grabbed = Floor + "player 0 0 0\nserver host\npeer 2 1 0 0\npeer 3 -1 0 0\nstep 20\n";
    static string Pull(int id, string point = "0,2,0") => $"send {id} PlayerGrabMessage true {point} 120\nstep 10\n";

    [Fact]
    public void Job22_BeingGrabbed_PullsUsUp_UntilTheGrabberReleases()
    {
        string output = HostRun.Run(Grabbed + Pull(2) + Pull(2) + Pull(2) + "where\n" + "send 2 PlayerGrabMessage false 0,0,0 0\n"
                                    + "step 30\nwhere\n", fusion: true);
        Assert.Contains("[Notice] XenoCrawler: A Xenomorph has grabbed you!", output);
        Assert.Contains("[Notice] XenoCrawler: You broke free.", output);
        var me = Ys(output, "[Host] pelvis");
        Assert.InRange(me[0], 1.85f, 2.1f);    // pulled from 0.8 up to the point at 2
        Assert.True(me[1] < 1.5f, "should fall after the release: " + me[1]);
    }

    [Fact]
    public void BeingGrabbed_OnlyTheGrabberReleases_AndNobodyElseTakesOver()
    {
        string output = HostRun.Run(Grabbed + Pull(2) + "send 3 PlayerGrabMessage false 0,0,0 0\n" + Pull(3, "1,1,0") + Pull(2) + Pull(2)
                                    + "where\n", fusion: true);
        Assert.DoesNotContain("You broke free.", output);
        Assert.Equal(1, Count(output, "[Notice] XenoCrawler: A Xenomorph has grabbed you!"));
        Assert.InRange(Ys(output, "[Host] pelvis")[0], 1.85f, 2.1f);
    }

    [Fact]
    public void BeingGrabbed_EndsOrIsRefused_BySilenceOptOutAndDistance()
    {
        const string canGrabMe = "menu Xeno Crawler/Xenomorph/Players Can Grab Me ";
        string output = HostRun.Run(Grabbed + "send 2 PlayerGrabMessage true 0,2,0 120\nstep 19\n" + LogState + "step 2\n" + LogState
                                    + Pull(2) + canGrabMe + "false\n" + LogState + Pull(2) + canGrabMe + "true\nstep 50\n" + LogState
                                    + Pull(2, "0,7,0") + LogState + Pull(2, "0,4,0") + LogState, fusion: true);
        var p = Parts(output);
        // Silence: still held 0.38 s after the last message, let go past 0.4 s.
        Assert.DoesNotContain("broke free", p[0]);
        Assert.Contains("[XenoCrawler] You broke free.", p[1]);
        // Players Can Grab Me off ends the hold and refuses the next message.
        Assert.Contains("[XenoCrawler] You broke free.", p[2]);
        Assert.DoesNotContain("grabbed you", p[3]);
        // A point over 5 m away is refused; one 3 m away is taken, then let go past the 2.5 m pull distance.
        Assert.DoesNotContain("grabbed you", p[4]);
        Assert.Contains("[XenoCrawler] A Xenomorph has grabbed you!", p[5]);
        Assert.Contains("[XenoCrawler] You broke free.", p[5]);
    }

    const string Bite = "press L trigger 1\nstep 1\npress L trigger 0\n";

    [Fact]
    public void Job23_BitesRelayAndShowTheJaw_AnNpcIsTakenOverBeforeItDies()
    {
        string host = HostRun.Run(Floor + "player 0 0 0\nserver host\nlook 90 0\nstep 5\n" + Bite + "step 5\n"
                                  + "send 2 BiteFxMessage 1,1.6,0 -1,0,0\nstep 1\nfind XenoCrawler_InnerJaw\nstep 8\nfind XenoCrawler_InnerJaw\n"
                                  + "step 3\nfind XenoCrawler_InnerJaw\n", fusion: true);
        Assert.Matches(@"send BiteFxMessage Unreliable to OtherClients : \(0\.00, 1\.4\d, 0\.00\) \(1\.00, 0\.00, -?0\.00\)", host);
        Assert.Equal(2, Count(host, "find XenoCrawler_InnerJaw pos"));
        Assert.Contains("find XenoCrawler_InnerJaw: none", host);

        string client = HostRun.Run(Floor + "player 0 0 0\nnpc 0.5 0 0\nserver join\nstep 1\n" + $"send 0 ServerPolicyMessage {AllowAll}\n"
                                    + "look 90 0\nstep 5\n" + Bite + "step 3\nwhere\n", fusion: true);
        int asked = client.IndexOf("ownership requested for entity", StringComparison.Ordinal);
        int granted = client.IndexOf("ownership granted for entity", StringComparison.Ordinal);
        int died = client.IndexOf("[Host] NPC 0 died", StringComparison.Ordinal);
        Assert.True(asked >= 0 && granted > asked && died > granted, client);
        Assert.Contains("npc 0 dead", client);
    }

    [Fact]
    public void BiteOnAPeer_DamagePerBitePlayersSetting()
    {
        const string mode = "menu Xeno Crawler/Headbite/Bite Players ";
        // The cooldown is 2 s and each bite costs 30 stamina: 3 s between bites.
        string output = HostRun.Run(Floor + "player 0 0 0\nserver host\npeer 2 0.5 0 0\nlook 90 0\nstep 5\n" + Bite + "step 150\n" + LogState
                                    + mode + "Kill\n" + Bite + "step 150\n" + LogState + mode + "Damage\n"
                                    + "menu Xeno Crawler/Headbite/Player Damage 7.5\n" + Bite, fusion: true);
        var p = Parts(output);
        Assert.Contains("Headbite: player 2", p[0]);
        Assert.DoesNotContain("player damage", p[0]);
        Assert.Contains("[Fusion] player damage to 2: 1000.00 Head", p[1]);
        Assert.Contains("[Fusion] player damage to 2: 7.50 Head", p[2]);
    }
}
