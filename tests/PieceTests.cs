using System.Linq;
using Xunit;

// Jobs 5, 6 and 21: trim and paving pieces laid, cleaned, charged, refunded and undone.
public class PieceTests
{
    const string Pathen = "press Keypad0\npress Keypad0\npress Keypad0\nstand 0 -60\naim 0 -50\nwait 5\n";
    const string Config = "[General]\nClear area = Off\n[Keys]\nCycle trim = Keypad3\n";
    const string Paving = "[General]\nClear area = Off\n[Paving]\nPaving material = Stone\n[Trim]\nTrim material = WoodBeam\n";
    const string Undo = "hold LeftShift\nclick\nrelease LeftShift\n";

    static string[] Objects(string output, string name) =>
        Host.Lines(output, "object " + name + " ");

    [Fact]
    public void PathenLaysWoodBeamsAlongBothEdgesAndKeepsThem()
    {
        string output = Host.Run(Pathen + "press Keypad3\nclick\nobjects 0 -50 6\naim 0 -49\nwait 5\nclick\nobjects 0 -50 8\n", Config);
        string[] clicks = output.Split("[TopLeft] 2ndHoe Path");
        string[] first = Objects(clicks[1], "wood_beam");
        // Three 2 m beams a side, their tops Trim showing (at least half a beam) above the path.
        Assert.Equal(6, first.Length);
        Assert.All(first, l => Assert.Matches(@"at -?2\.1\d 29\.88 -(48|50|52)\.00 yaw 270 creator=1, 2ndHoe_freetrim=True, 2ndHoe_trim=2", l));
        // A metre further on, the old beams stay and only the new metre gets a 1 m beam a side.
        Assert.Contains("2ndHoe Path: level with your feet, 2 Wood Beam trim", output);
        Assert.Equal(6, Objects(clicks[2], "wood_beam").Length);
        Assert.Equal(2, Objects(clicks[2], "wood_beam_1").Length);
        // With trim off, a click 2 m to the side removes the line of trim inside its area.
        string off = Host.Run(Pathen + "press Keypad3\nclick\n" + string.Concat(Enumerable.Repeat("press Keypad3\n", 8)) + "aim 2 -50\nwait 5\nclick\nobjects 0 -50 8\n", Config);
        Assert.Contains("[TopLeft] 2ndHoe trim: off", off);
        Assert.Contains("2ndHoe Path: level with your feet, 3 trim removed", off);
        Assert.All(Objects(off, "wood_beam"), l => Assert.Contains("at -2.13", l));
    }

    [Fact]
    public void PavedRoadCoversTheAreaKeepingPiecesThere()
    {
        // Paved Road where Pathen laid beams just outside the area's sides, then a metre back.
        string output = Host.Run(Pathen.Replace("-50", "-45") + "click\npress Keypad0\nwait 5\nclick\naim 0 -46\nwait 5\nclick\nobjects 0 -45 3.2\n", Paving);
        Assert.Contains("2ndHoe Pave: level with your feet, 6 Stone Floor paving", output);
        Assert.Contains("2ndHoe Pave: level with your feet, 2 Stone Floor paving", output);
        string[] floors = Objects(output, "stone_floor_2x2");
        // The second layer overlaps the first and sits a little higher.
        Assert.Equal(8, floors.Length);
        Assert.Contains(floors, l => l.Contains("at -1.00 29.65 -47.00") && l.EndsWith("2ndHoe_pave=1"));
        Assert.Contains(floors, l => l.Contains("at -1.00 29.66 -48.00") && l.EndsWith("2ndHoe_pave=2"));
    }

    [Fact]
    public void APieceNotLearnedIsRefusedEvenFree()
    {
        string output = Host.Run(Pathen + "press Keypad0\nforget Stone\nwait 5\nclick\nobjects 0 -50 3.2\n", Paving);
        Assert.Contains("2ndHoe Pave: level with your feet, 0 Stone Floor paving, stopped: you haven't learned $piece_stone_floor_2x2, 6 Wood Beam trim", output);
        Assert.Empty(Objects(output, "stone_floor_2x2"));
        Assert.Equal(6, Objects(output, "wood_beam").Length);
    }

    [Fact]
    public void PiecesAreChargedAndRefundedUnlessFree()
    {
        string[] free = Host.Run(Pathen + "press Keypad3\nclick\nobjects 0 -50 8\n" + Undo + "objects 0 -50 8\n", Config).Split("[TopLeft] 2ndHoe undo: Path");
        // Six free beams laid; undone, they are gone and refund nothing.
        Assert.Equal(6, Objects(free[0], "wood_beam").Length);
        Assert.DoesNotContain("object", free[1]);
        string paid = Host.Run(Pathen + "press Keypad3\ngive Wood 4\nclick\nobjects 0 -50 8\n" + Undo + "objects 0 -50 8\n", Config + "[General]\nNo stone cost = false\n");
        Assert.Contains("2ndHoe Path: level with your feet, 4 Wood Beam trim, stopped: not enough materials for $piece_wood_beam", paid);
        // Four beams for the four wood; undone, each gives its wood back.
        Assert.Equal(4, Objects(paid, "wood_beam").Length);
        Assert.Equal(4, Objects(paid, "Wood").Length);
    }
}
