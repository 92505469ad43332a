/*
 * Each test writes a script of key presses, positions, aims and clicks. It runs the script through
 * Host, then reads back the printed heights, paint values and messages. Tools and modes are
 * stepped with keypad presses and repeated as needed, and some tests also pass config text.
 * Expected heights are worked out from World.Ground, which gives 30 m at z 30 or below, rising
 * 0.005 × (z − 20)² beyond that.
 */
using System.Linq;
using Xunit;

// Jobs 3 to 7, 9, 11, 12, 13, 21 and 22: hoe clicks reshaping the stand-in terrain.
public class ClickTests
{
    /// <summary>
    /// The first Keypad0 turns the mod on at Level Ground. Further presses step to Raise Ground,
    /// Pathen, Paved Road and Restore, and a sixth press turns it off, so a tool is chosen by
    /// repeating On.
    /// </summary>
    const string On = "press Keypad0\n";
    /// <summary>
    /// Keypad9 moves the level target away from the feet: one press targets the aimed point, two
    /// the area's average, and three paint only.
    /// </summary>
    const string AimMode = "press Keypad9\n";

    /// <summary>
    /// Takes the paint triple from the given height line. Here 1.00 0.00 0.00 is the dirt of Level
    /// Ground and Pathen, 0.00 0.00 1.00 is the paved paint, and all zeros means no paint.
    /// </summary>
    static string Paint(string output, int line) => Host.Lines(output, "height ")[line].Split("paint ")[1].Trim();

    [Fact]
    public void LevelToFeetMovesByStepAndBlendsTheEdge()
    {
        // The feet at z 30 are at 30.5 and the aimed ground at z 36 is at 31.28. The Edge blend
        // setting sets the 2 m easing band beyond the area's far end.
        string output = Host.Run(On + "stand 0 30\naim 0 36\nwait 5\nclick\nheight 0 36\nclick\nheight 0 36\nclick\nheight 0 36\nheight 0 40\nheight 0 41\n", "[Size]\nEdge blend = 2\n");
        float[] h = Host.Heights(output);
        // 31.28 down by 0.5 a click to the feet at 30.5, and never past them.
        Assert.Equal(new[] { 30.78f, 30.5f, 30.5f }, h.Take(3).Select(x => (float)System.Math.Round(x, 2)));
        // A metre past the far end the ground is eased part way; at the 2 m blend it is untouched.
        Assert.InRange(h[3], 30.5f + 0.1f, World.Ground(0f, 40f) - 0.1f);
        Assert.Equal(World.Ground(0f, 41f), h[4], 3);
        Assert.Equal("1.00 0.00 0.00", Paint(output, 0));
        Assert.Contains("level with your feet", output);
    }

    [Fact]
    public void LevelToAimGradesAlongTheHillCappedAtMaxGrade()
    {
        // At z 70 the hill's slope is 0.01 × 50 = 0.5, about 27°, so the grade is capped at 20°.
        // Step = 0 applies the whole change in one click, which the message reports as full.
        string output = Host.Run(On + AimMode + "stand 0 60\naim 0 70\nwait 15\nclick\nheight 0 67\nheight 0 73\n", "[General]\nStep = 0\n");
        float[] h = Host.Heights(output);
        // Heights 6 m apart at z 67 and z 73 differ by tan 20° × 6, about 2.2 m.
        Assert.Equal(System.Math.Tan(20 * System.Math.PI / 180), (h[1] - h[0]) / 6f, 2);
        Assert.Contains("2ndHoe Level: full, uphill 20°, rises 2.2 m over 6 m, too steep: ground is 27°, capped at 20°", output);
    }

    [Fact]
    public void AreaAverageAndPaintOnly()
    {
        // Two AimMode presses give the area average. After the first click, a third press gives
        // paint only, tried on the flat at z -10.
        string output = Host.Run(On + AimMode + AimMode + "stand 0 30\naim 0 40\nwait 15\nclick\nheight 0 37\nheight 0 40\nheight 0 43\n" +
            AimMode + "aim 0 -10\nwait 15\nclick\nheight 0 -10\n", "[General]\nStep = 0\n");
        float[] h = Host.Heights(output);
        // A straight grade through the area's average on the rounded hill: cut at both ends, fill
        // in the middle.
        Assert.Equal(h[1] - h[0], h[2] - h[1], 3);
        Assert.True(h[0] < World.Ground(0f, 37f) && h[1] > World.Ground(0f, 40f) && h[2] < World.Ground(0f, 43f));
        // The ground is 31.445 at z 37 and 32.645 at z 43, so it rises 1.2 m over 6 m, and atan
        // 0.2 is 11.3°.
        Assert.Contains("uphill 11.3°", output);
        // Paint only leaves the flat ground at 30 m.
        Assert.Equal(30f, h[3], 3);
        Assert.Equal("1.00 0.00 0.00", Paint(output, 3));
        Assert.Contains("paint only, heights kept", output);
    }

    [Fact]
    public void CircleTargetAtNearEndAndDressEdges()
    {
        // Keypad7 makes the area a circle. After two more Keypad7 presses, Keypad8 and Keypad4 set
        // up the near-end and dressed-edge case aimed at x 10, z -10.
        string output = Host.Run(On + "press Keypad7\nstand 0 -30\naim 0 -30\nclick\nheight 5 -30\nheight 0 -37\n" +
            "press Keypad7\npress Keypad7\npress Keypad8\npress Keypad4\naim 10 -10\nclick\nheight 10 -9\nheight 10 -5\nheight 10 -11\nheight 13 -7\n");
        // These are six paint readings in height-line order, two for the circle and four for the
        // near-end area. The point at x 13 lies a metre outside x 8 to 12, the 4 m width around
        // the aim at x 10.
        string[] paint = Enumerable.Range(0, 6).Select(i => Paint(output, i)).ToArray();
        // Circle radius 6: painted at 5 m, not at 7 m.
        Assert.Equal(new[] { "1.00 0.00 0.00", "0.00 0.00 0.00" }, paint.Take(2));
        // Near end: the area runs 6 m away from the aimed point, not behind it; the dress strip
        // beside the 4 m wide area is dirt too.
        Assert.Equal(new[] { "1.00 0.00 0.00", "1.00 0.00 0.00", "0.00 0.00 0.00", "1.00 0.00 0.00" }, paint.Skip(2));
        Assert.Contains("edges dressed", output);
    }

    [Fact]
    public void OverlappingClicksJoinTheRoadAndLandSwitchbacks()
    {
        // The second click is aimed 5 m further up, so its area overlaps the first road, and its
        // final message says it joins it.
        string joined = Host.Run(On + AimMode + "stand 0 30\naim 0 40\nwait 15\nclick\naim 0 45\nwait 15\nclick\n");
        Assert.EndsWith("rises 1.4 m over 6 m, joins road", Host.Messages(joined).Last());
        // West of x -40 the ground falls across the path. The first road runs west to x -50, and
        // the second turns north from its end. That turn lands flat as a switchback.
        string landing = Host.Run(On + AimMode + "stand -44 0\nface 270\naim -50 0\nwait 15\nclick\nface 0\naim -50 4\nwait 15\nclick\n");
        Assert.Equal("[TopLeft] 2ndHoe Level: 0.5 m, flat, switchback landing", Host.Messages(landing).Last());
    }

    [Fact]
    public void LookAheadAndLumpyOnPathen()
    {
        // AimMode followed by two more Keypad0 presses gives Pathen. Keypad5 turns on the
        // look-ahead. Later, Keypad6 adds lumpiness, which the test checks as more than three
        // distinct heights in the grid around z 40.
        string output = Host.Run(On + AimMode + "press Keypad0\npress Keypad0\npress Keypad5\nstand -34 0\nface 270\naim -42 0\nwait 15\nclick\nheight -39 0\n" +
            "press Keypad6\nface 0\nstand 0 30\naim 0 40\nwait 15\nclick\ngrid 0 40 1\n");
        // Where the cross slope starts, the line fitted over the look-ahead range is gentler than
        // the area's own ends (11.8°, 30.125 m at -39).
        Assert.Contains("2ndHoe Path: downhill 9.3°, drops 1.0 m over 6 m, looking ahead", output);
        Assert.Equal(29.992f, Host.Heights(output)[0], 3);
        Assert.EndsWith("looking ahead, lumpiness 0.50 m", Host.Messages(output).Last());
        Assert.True(Host.Heights(output).Skip(1).Distinct().Count() > 3);
    }

    [Fact]
    public void RaiseMovesOnlyTowardTheTarget()
    {
        // Feet at 31.28; the area runs from 30.98 to 31.62 under the hill.
        string up = Host.Run(On + On + "stand 0 36\naim 0 36\nwait 5\nclick\nheight 0 34\nheight 0 38\n");
        // With the default 0.5 m step, the ground at z 34 (30.98) would pass the 31.28 target, so
        // it stops there. The ground at z 38 is already above the target and stays as it was.
        Assert.Equal(31.28f, Host.Heights(up)[0], 3);
        Assert.Equal(World.Ground(0f, 38f), Host.Heights(up)[1], 3);
        // A negative step lowers instead: z 34, below the target, is left alone, and z 38 drops by
        // 0.2 m.
        string down = Host.Run(On + On + "stand 0 36\naim 0 36\nwait 5\nclick\nheight 0 34\nheight 0 38\n", "[General]\nStep = -0.2\n");
        Assert.Equal(World.Ground(0f, 34f), Host.Heights(down)[0], 3);
        Assert.Equal(World.Ground(0f, 38f) - 0.2f, Host.Heights(down)[1], 3);
        Assert.Contains("2ndHoe Raise: −0.2 m, lowers toward 31.3 m", down);
    }

    [Fact]
    public void PathenAndPavedRoadPaintTheirRoads()
    {
        string output = Host.Run(On + On + On + AimMode + "stand 0 30\naim 0 40\nwait 15\nclick\nheight 0 40\n" + On + "aim 0 50\nwait 15\nclick\nheight 0 50\n");
        Assert.Equal("1.00 0.00 0.00", Paint(output, 0));
        Assert.Equal("0.00 0.00 1.00", Paint(output, 1));
        Assert.Contains("2ndHoe Path: uphill", output);
        Assert.Contains("2ndHoe Pave: uphill", output);
    }

    [Fact]
    public void RemoveModsResetsTheArea()
    {
        // The first click levels z 36 from 31.28 to 30.78. Four more presses reach Restore, whose
        // click puts back the original ground and clears the paint.
        string output = Host.Run(On + "stand 0 30\naim 0 36\nclick\nheight 0 36\n" + On + On + On + On + "click\nheight 0 36\n");
        Assert.Equal(30.78f, Host.Heights(output)[0], 3);
        Assert.Equal(World.Ground(0f, 36f), Host.Heights(output)[1], 3);
        Assert.Equal("0.00 0.00 0.00", Paint(output, 1));
        Assert.Contains("2ndHoe Restore: restored", output);
    }

    [Fact]
    public void ClickInsideAWardChangesNothing()
    {
        // The ward at WardAt gives the player no access, so the click only shows the private-zone
        // message.
        string output = Host.Run(On + "stand -95 -95\naim -100 -100\nclick\nheight -100 -100\n");
        Assert.Equal(new[] { "[TopLeft] 2ndHoe on (4 x 6 m)", "[Center] $msg_privatezone" }, Host.Messages(output));
        Assert.Equal(World.Ground(-100f, -100f), Host.Heights(output)[0], 3);
        Assert.EndsWith("paint 0.00 0.00 0.00", Host.Lines(output, "height ")[0]);
    }

    [Fact]
    public void HeightLockKeepsTheTargetUntilCleared()
    {
        // Holding LeftControl while clicking sets or clears the height lock instead of reshaping
        // the ground.
        const string Lock = "hold LeftControl\nclick\nrelease LeftControl\n";
        // The lock taken on the flat at 0, 0 reads 30.0. The later click at z 36, with Step = 0,
        // then levels all the way to 30 rather than to the feet at 30.5.
        string output = Host.Run(On + "stand 0 0\naim 0 0\nwait 15\n" + Lock + "stand 0 30\naim 0 36\nwait 15\nclick\nheight 0 36\n" + Lock + On + Lock + On + On + Lock,
            "[General]\nStep = 0\n");
        Assert.Contains("[TopLeft] 2ndHoe height locked at 30.0 m", output);
        Assert.Contains("height locked at 30.0 m", Host.Messages(output)[2]);
        Assert.Equal(30f, Host.Heights(output)[0], 3);
        // Set on Raise Ground at its target (the feet), cleared from Paved Road.
        Assert.Equal(new[] { "[TopLeft] 2ndHoe height lock off", "[TopLeft] 2ndHoe: Raise Ground", "[TopLeft] 2ndHoe height locked at 30.5 m",
            "[TopLeft] 2ndHoe: Pathen", "[TopLeft] 2ndHoe: Paved Road", "[TopLeft] 2ndHoe height lock off" }, Host.Messages(output).Skip(3));
        // Three presses reach Pathen, where the lock is refused.
        string other = Host.Run(On + On + On + "stand 0 0\naim 0 0\nwait 15\n" + Lock);
        Assert.Equal("[TopLeft] 2ndHoe height lock: Level Ground and Raise Ground only", Host.Messages(other).Last());
    }

    [Fact]
    public void AreaLockAppliesWhereLockedUntilReleased()
    {
        // KeypadMultiply locks the area at the aimed point and a second press unlocks it. A second
        // lock ends after the player stands at z 100, and a third ends when Keypad0 changes the
        // tool.
        string output = Host.Run(On + "stand 0 30\naim 0 36\nwait 5\npress KeypadMultiply\nstand 0 -10\naim 0 -20\nwait 5\nclick\nheight 0 36\nheight 0 -20\n" +
            "press KeypadMultiply\nstand 0 30\naim 0 36\npress KeypadMultiply\nstand 0 100\nwait 5\n" + "stand 0 30\naim 0 36\npress KeypadMultiply\npress Keypad0\n",
            "[General]\nStep = 0\n");
        // Levelled to the feet kept with the lock (30.5 m), not to where the player stands (30 m).
        Assert.Equal(30.5f, Host.Heights(output)[0], 3);
        // The click works only on the locked area, so the ground aimed at z -20 gets no paint.
        Assert.EndsWith("paint 0.00 0.00 0.00", Host.Lines(output, "height ")[1]);
        string[] messages = Host.Messages(output);
        Assert.Equal(3, messages.Count(m => m.StartsWith("[Center] 2ndHoe: area locked")));
        Assert.Equal(3, messages.Count(m => m.Contains("unlocked") || m.Contains("released")));
    }

    [Fact]
    public void CameraFacingTurnsTheAreaAndHoldsOffRemove()
    {
        // With Mouse1 held the Remove button reads pressed. Holding Mouse2 as well turns on camera
        // facing and holds Remove off. Camera yaw 90 then turns the 6 m length along x, so x 3 is
        // inside its 3 m half-length and z 3 is outside its 2 m half-width.
        string output = Host.Run(On + "stand 0 0\naim 0 0\nhold Mouse1\nbutton Remove\nhold Mouse2\nbutton Remove\nrelease Mouse2\nrelease Mouse1\n" +
            "camera 90\nwait 3\nclick\nheight 3 0\nheight 0 3\n");
        Assert.Contains("button Remove: True\n[TopLeft] 2ndHoe: area follows the camera\nbutton Remove: False", output);
        Assert.Equal("1.00 0.00 0.00", Paint(output, 0));
        Assert.Equal("0.00 0.00 0.00", Paint(output, 1));
    }

    [Fact]
    public void FreePlacementWaivesStoneAndStamina()
    {
        // Raise Ground costs 2 stone, yet by default the click goes through with no stone and no
        // stamina.
        const string Raise = On + On + "stand 0 36\naim 0 36\ngive Stone 0\nstamina 0\nclick\nplayer\n";
        string free = Host.Run(Raise);
        Assert.Contains("2ndHoe Raise", free);
        Assert.Contains("player stamina 0 crouching False rotation 0 stone 0", free);
        // With costs turned on, the first click leaves 48 of the 50 stone. The appended script
        // empties the stone, so its click is refused.
        string paid = Host.Run(On + On + "stand 0 36\naim 0 36\nclick\nplayer\n" + Raise, "[General]\nNo stone cost = false\nNo stamina = false\n");
        Assert.Contains("player stamina 90 crouching False rotation 0 stone 48", paid);
        Assert.Equal("[Center] $msg_missingrequirement", Host.Messages(paid).Last());
    }

    [Fact]
    public void PlacementRayPassesThroughPiecesWhileEngaged()
    {
        // The wall at 20, -20 stands on 30 m ground with a 2 m box centred a metre up, so its top
        // is at 32. While the mod is on, the ghost lands on the ground inside the wall. After five
        // more presses turn the mod off, the ghost lands on the wall's top.
        string output = Host.Run(On + "press Keypad9\nstand 20 -10\naim 20 -20\nwait 2\nghost\nbutton AltPlace\n" + On + On + On + On + On + "wait 2\nghost\nbutton AltPlace\n");
        Assert.Contains("ghost shown at 20.00 30.00 -20.00\nbutton AltPlace: True", output);
        Assert.Contains("ghost shown at 20.00 32.00 -20.00\nbutton AltPlace: False", output);
    }
}
