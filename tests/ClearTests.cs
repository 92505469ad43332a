using System.Linq;
using Xunit;

// Job 8: a click clears trees, logs, rocks and bushes in the area, with or without their drops.
public class ClearTests
{
    const string Click = "press Keypad0\nstand 40 -30\naim 40 -40\nwait 5\n";

    static string[] Names(string output) =>
        Host.Lines(output, "object ").Select(l => l.Split(' ')[1]).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();

    [Fact]
    public void DropsDestroysWhatIsInTheAreaAndLeavesItsDrops()
    {
        string output = Host.Run(Click + "click\nwait 2s\nobjects 40 -40 20\n");
        // The tree's log, spawned where it stood, goes at the rescan and drops its wood too.
        Assert.Equal(new[] { "Beech1", "Player", "Spawner_Greydwarf", "Stone", "Stone", "Wood", "Wood", "Wood", "wood_floor" }, Names(output));
    }

    [Fact]
    public void NoDropsRemovesTheDropsToo()
    {
        string output = Host.Run(Click + "press KeypadMinus\nclick\nwait 4s\nobjects 40 -40 20\n");
        Assert.Equal(new[] { "Beech1", "Player", "Spawner_Greydwarf", "wood_floor" }, Names(output));
    }

    [Fact]
    public void OffAndRemoveModsLeaveEverything()
    {
        string all = "Beech1 Beech1 Bush01 Player Rock_3 Spawner_Greydwarf rock4_forest wood_floor";
        string off = Host.Run(Click + "press KeypadMinus\npress KeypadMinus\nclick\nwait 2s\nobjects 40 -40 20\n");
        Assert.Equal(all, string.Join(" ", Names(off)));
        string restore = Host.Run(Click + "press Keypad0\npress Keypad0\npress Keypad0\npress Keypad0\nclick\nwait 2s\nobjects 40 -40 20\n");
        Assert.Equal(all, string.Join(" ", Names(restore)));
    }
}
