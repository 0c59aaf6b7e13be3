/*
 * Each test drives a scripted host through HostRun.Run, feeding it newline-separated commands and
 * checking the returned text log. The tests cover LabFusion detection, settings kept between two
 * runs that share a folder, menu read-outs that appear both as a log line and as a notice, the
 * reset on level reload, and detaching when the local player dies. Room, Latch and LogState are
 * shared script pieces imported statically from HostRun. Tests that check state before and after
 * an event split the log on the echoed command, such as "> level".
 */
using System.IO;
using Xunit;
using static XenoCrawler.Tests.HostRun;

namespace XenoCrawler.Tests;

/// <summary>Jobs 1-4: load, settings, menu read-outs, level reload and death.</summary>
public class StartTests
{
    [Fact]
    public void Load_SinglePlayerWithoutLabFusion_ModuleWithIt()
    {
        // Fifty steps let the player settle on the floor box, so the pattern at the assert below
        // accepts a pelvis height from 0.70 to 0.89 with zero velocity.
        string solo = HostRun.Run("box 0 -0.5 0 20 1 20\nplayer 0 0 0\nstep 50\n" + LogState + "where\n");
        Assert.Contains("[XenoCrawler] LabFusion not found - running in single-player mode.", solo);
        Assert.Contains("Attached=False", solo);
        Assert.Contains("Fusion=False", solo);
        Assert.Matches(@"pelvis \(0\.00, 0\.[78]\d, 0\.00\) vel \(0\.00, 0\.00, 0\.00\)", solo);

        // The same scene is run with fusion: true; five steps are enough here because only the
        // start-up lines and the state line are checked.
        string fusion = HostRun.Run("box 0 -0.5 0 20 1 20\nplayer 0 0 0\nstep 5\n" + LogState, fusion: true);
        Assert.Contains("[XenoCrawler] LabFusion module registered.", fusion);
        Assert.DoesNotContain("single-player", fusion);
        Assert.Contains("Fusion=True", fusion);
    }

    [Fact]
    public void Settings_SavedUnderStoredKeys_AndReadBackOnTheNextStart()
    {
        // A fresh folder is used so that both runs in this test read and write one
        // MelonPreferences.cfg under UserData.
        string folder = HostRun.NewFolder();
        // A menu path followed by a value sets that element; the bare Enabled entry is expected to
        // end up saved as false.
        HostRun.Run("menu Xeno Crawler/Crawl Locomotion/Crawl Speed 3.5\nmenu Xeno Crawler/Latch Mode GripOverWall\n"
                    + "menu Xeno Crawler/Enabled\nmenu Xeno Crawler/Stamina & Light/Stamina Regen /s 20\n", folder: folder);
        string cfg = File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"));
        Assert.Contains("CrawlSpeed = 3.5", cfg);
        Assert.Contains("LatchMode = \"GripOverWall\"", cfg);
        Assert.Contains("Enabled = false", cfg);
        Assert.Contains("StaminaRegen = 20", cfg);   // an element whose name holds '/'

        // A hand-edited value arrives as written, past the menu's maximum.
        File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"), cfg + "PounceMaxSpeed = 99\n");
        // Menu paths without a value only report the current setting, which produces the "Crawl
        // Speed is 3.5" style lines checked below.
        string next = HostRun.Run("menu Xeno Crawler/Crawl Locomotion/Crawl Speed\nmenu Xeno Crawler/Latch Mode\n"
                                  + "menu Xeno Crawler/Xenomorph/Pounce Max Speed\n" + Room + Latch + LogState, folder: folder);
        Assert.Contains("Crawl Speed is 3.5", next);
        Assert.Contains("Latch Mode is GripOverWall", next);
        Assert.Contains("Pounce Max Speed is 99", next);
        // Behaviour follows the saved value: crawling is off, so walking into the wall does not latch.
        Assert.DoesNotContain("Attached to surface", next);
    }

    [Fact]
    public void MenuReadOuts_LogAndNotice()
    {
        // Both read-out buttons are pressed before LogState, and the extra step lets any notices
        // they queue reach the output.
        string output = HostRun.Run("box 0 -0.5 0 20 1 20\nplayer 0 0 0\nstep 5\n"
            + "menu Xeno Crawler/Stamina & Light/Show Stamina & Light\nmenu Xeno Crawler/Server (Host)/Show Server Status\n"
            + LogState + "step 1\n");
        Assert.Contains("[XenoCrawler] Stamina 100/100 | Light 0.000 (darkness 100", output);
        Assert.Contains("[Notice] XenoCrawler: Stamina 100/100 | Light", output);
        Assert.Contains("[XenoCrawler] Offline - all features follow your settings.", output);
        Assert.Contains("[Notice] XenoCrawler: Offline - all features follow your settings.", output);
        Assert.Contains("[XenoCrawler] Attached=False Up=(0.00, 1.00, 0.00) Fusion=False | Offline", output);
    }

    [Fact]
    public void LevelReload_ResetsEveryPerLevelState()
    {
        // Latched after a scuttle: stamina spent, the bar shown.
        string output = HostRun.Run(Room + Latch + "stick R 0 1\nstep 40\nstick R 0 0\nstep 10\nfind XenoCrawler_StaminaBar\n" + LogState + "level\nfind XenoCrawler_StaminaBar\nstep 1\n" + LogState
            + "menu Xeno Crawler/Stamina & Light/Show Stamina & Light\nstep 100\nwhere\n");
        // parts[0] holds everything up to the reload and parts[1] everything after it, so each
        // assert is tied to one side of the reset.
        string[] parts = output.Split("> level");
        Assert.Contains("Attached=True", parts[0]);
        Assert.Contains("Headset/XenoCrawler_StaminaBar pos", parts[0]);
        Assert.DoesNotContain("Stamina 100/100", parts[0]);
        Assert.Contains("Attached=False", parts[1]);
        Assert.Contains("Stamina 100/100", parts[1]);
        Assert.Contains("find XenoCrawler_StaminaBar: none", parts[1]);
        // Back at the spawn point, standing on the floor.
        Assert.Matches(@"pelvis \(3\.\d\d, 0\.[78]\d, [-\d.]+\)", parts[1]);
    }

    [Fact]
    public void Death_OfTheLocalPlayerDetaches_AnotherRigsDoesNot()
    {
        // Peer 2 is another rig; "die 2" kills it and a bare "die" kills the local player.
        // Splitting on "> die" gives three parts: before any death, after the peer's death, and
        // after the local death.
        string output = HostRun.Run("peer 2 -5 0 0\n" + Room + Latch + "die 2\nstep 1\n" + LogState + "die\nstep 1\n" + LogState
                                    + "step 200\nwhere\n", fusion: true);
        string[] parts = output.Split("> die");
        Assert.Contains("Attached=True", parts[1]);
        Assert.Contains("Attached=False", parts[2]);
        // Gravity is back on: the body falls off the wall to the floor.
        Assert.Matches(@"pelvis \([\d.]+, 0\.[78]\d, [-\d.]+\)", parts[2]);
    }
}
