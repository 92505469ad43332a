/*
 * Extra host arguments name peer mods, so the plugin finds them. The tests then check the peers'
 * fields the plugin reads or writes, and when it hands out or withholds the hoe.
 */
using System.Linq;
using Xunit;

// Jobs 20 and 23: a hoe without carrying one, and the plugin beside the peers it looks for.
public class PeerTests
{
    /// <summary>
    /// After one earlier Keypad0, these five presses step through the remaining tools and back to
    /// off.
    /// </summary>
    const string Off = "press Keypad0\npress Keypad0\npress Keypad0\npress Keypad0\npress Keypad0\n";

    [Fact]
    public void HoeKeyTakesOutAWorkingHoeOnceFoundAndPutsItAway()
    {
        // give Hoe 0 empties the carried hoe. After forget Hoe, P only reports that none has been
        // found.
        string unknown = Host.Run("give Hoe 0\nforget Hoe\npress P\npress Keypad0\n");
        Assert.Equal(new[] { "[Center] You haven't found a Hoe yet" }, Host.Messages(unknown));
        string output = Host.Run("give Hoe 0\npress P\npress Keypad0\nstand 0 30\naim 0 36\nwait 5\nclick\nheight 0 36\npress P\nghost\n");
        Assert.Contains("[TopLeft] 2ndHoe Level: 0.5 m, level with your feet", output);
        Assert.Equal(30.78f, Host.Heights(output)[0], 3);
        // Put away, there is no placement any more.
        Assert.EndsWith("ghost: none\n", output);
    }

    [Fact]
    public void NorseSenseSwitchHeldWhileOnAndReplantFindsThePhantomCultivator()
    {
        // The switch starts empty, reads 2ndHoe while the mod is on, and returns to the hand-set
        // value once it is off. replant finds the cultivator even after its stack is set back to
        // 0.
        string output = Host.Run("get NorseSense.Compat.AreaTerrainDisabledBy\nset NorseSense.Compat.AreaTerrainDisabledBy other\npress Keypad0\n" +
            "get NorseSense.Compat.AreaTerrainDisabledBy\n" + Off + "wait 1\nget NorseSense.Compat.AreaTerrainDisabledBy\nreplant\ngive Cultivator 1\ngive Cultivator 0\nreplant\n",
            null, "NorseSense");
        Assert.Equal(new[] { "", "2ndHoe", "other" }, Host.Lines(output, "NorseSense").Select(l => l.Split(": ")[1]));
        Assert.Contains("replant: none\nreplant: $item_cultivator", output);
    }

    [Fact]
    public void TerrainLimitsComeFromOCDheimElseEightMetres()
    {
        // The feet at z 20 are at 30, and the ground at z 100 is 30 + 18 + 12 = 60. The 30 m cut
        // is far past either limit, so the points stop at the limit below the original ground.
        const string Cut = "press Keypad0\nstand 0 20\naim 0 100\nwait 5\nclick\nheight 0 100\n";
        const string Config = "[General]\nStep = 0\nClear area = Off\n";
        string vanilla = Host.Run(Cut, Config);
        Assert.Contains("35 points at the height limit (+8/-8 m)", vanilla);
        Assert.Equal(World.Ground(0f, 100f) - 8f, Host.Heights(vanilla)[0], 3);
        string limited = Host.Run(Cut, Config, "dymek.dev.OCDheim");
        Assert.Contains("35 points at the height limit (+1.5/-1 m)", limited);
        Assert.Equal(World.Ground(0f, 100f) - 1f, Host.Heights(limited)[0], 3);
    }

    [Fact]
    public void BuildCameraShowsInTheWindowAndBuildingRefusesTheHoe()
    {
        // The BuildCamera entries stay dimmed until its Active field is set true.
        string output = Host.Run("press Keypad0\nwindow\nset BuildCamera.Plugin.Active true\nwait 1\nwindow\n", null, "valheim.buildcamera");
        string[] windows = Host.Lines(output, "window");
        Assert.EndsWith("Camera facing (dim) | Middle mouse (dim)", windows[0]);
        Assert.EndsWith("Camera facing | Middle mouse", windows[1]);
        // While SecondBuild reports building, P shows its message and gives no hoe. Once building
        // stops, P and Keypad0 work again.
        string building = Host.Run("give Hoe 0\nset SecondBuild.Api.Building true\npress P\nset SecondBuild.Api.Building false\npress P\npress Keypad0\n", null, "SecondBuild");
        Assert.Equal(new[] { "[Center] 2ndBuild is building: no hoe until it's done (or aborted)", "[TopLeft] 2ndHoe on (4 x 6 m)" }, Host.Messages(building));
    }
}
