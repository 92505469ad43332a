/*
 * Each test scripts input through Host.Run and reads the printed text back with Host.Lines and
 * Host.Heights. The first compares the heights drawn by the Surface and Grid previews with the
 * heights a later click really makes. The second checks that the terrain ghost changes only the
 * rendered mesh and is undone when the mode moves on or the tool is turned off. The last two check
 * clear boxes, grass, and the window's text.
 */
using System.Linq;
using Xunit;

// Jobs 16 and 17: the preview and the window show what a click would do.
public class PreviewTests
{
    /// <summary>
    /// Turns the tool on, switches the height mode to aim with Keypad9, then stands at z 30 aiming
    /// at z 40.
    /// </summary>
    const string Hill = "press Keypad0\npress Keypad9\nstand 0 30\naim 0 40\nwait 15\n";

    [Fact]
    public void SurfaceAndGridDrawTheHeightsAClickMakes()
    {
        const string Forecasts = "forecast 0 36\nforecast 0 44\n";
        // Each KeypadDivide press moves the preview one mode on: from Surface, drawn as Triangles,
        // to Grid, drawn as Lines, then to a mode with no mesh, and two more presses come before
        // the click.
        string output = Host.Run(Hill + "window\npreview\n" + Forecasts + "press KeypadDivide\nwait 15\npreview\n" + Forecasts + "press KeypadDivide\nwait 15\n" + Forecasts +
            "press KeypadDivide\npress KeypadDivide\nwait 15\nclick\nheight 0 36\nheight 0 44\n", "[Size]\nEdge blend = 2\n");
        Assert.Contains("digs 0.14 m · fills 0.06 m", output);
        Assert.Contains("preview: 2ndHoe_Outline 40 points, 2ndHoe_Axis 13 points, 2ndHoe_PreviewGrid 63 vertices (Triangles)\n", output);
        Assert.Contains("preview: 2ndHoe_Outline 40 points, 2ndHoe_Axis 13 points, 2ndHoe_PreviewGrid 63 vertices (Lines)\n", output);
        // Each drawn vertex: its height (drawn 0.05 m above the ground) and colour, fill at 36 and cut at 44.
        float[][] drawn = Host.Lines(output, "forecast").Where(l => l.Contains("colour")).Select(l => l.Split(": ")[1].Replace("colour ", "").Split(' ')
            .Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToArray();
        // The ground after the click: index 0 at z 36 and index 1 at z 44.
        float[] heights = Host.Heights(output);
        // Four colour lines come from two forecasts under Surface and two under Grid, because the
        // third pair prints no mesh.
        Assert.Equal(4, drawn.Length);
        for (int i = 0; i < 4; i++)
        {
            // An even i is the z 36 forecast and an odd i is the z 44 one, so each drawn height
            // minus its 0.05 m lift must equal the height that the click left there.
            Assert.Equal(heights[i % 2], drawn[i][0] - 0.05f, 3);
            // The fourth parsed value beats the second at the fill point, and the reverse holds at
            // the cut point, so fill and cut are drawn in different colours.
            Assert.True(i % 2 == 0 ? drawn[i][3] > drawn[i][1] : drawn[i][1] > drawn[i][3], string.Join(" ", drawn[i]));
        }
        Assert.Contains("forecast 0 36: no preview mesh drawn\nforecast 0 44: no preview mesh drawn", output);
    }

    [Fact]
    public void TerrainGhostDrawsTheForecastAndPutsItBack()
    {
        // Two presses from Surface reach the ghost, one more leaves it, and three more return to
        // it: six presses in a cycle of four modes. Five Keypad0 presses after the first then turn
        // the tool off.
        string output = Host.Run(Hill + "press KeypadDivide\npress KeypadDivide\nwait 15\nmesh 0 38\nheight 0 38\npress KeypadDivide\nwait 15\nmesh 0 38\n" +
            "press KeypadDivide\npress KeypadDivide\npress KeypadDivide\nwait 15\nmesh 0 38\npress Keypad0\npress Keypad0\npress Keypad0\npress Keypad0\npress Keypad0\nwait 15\nmesh 0 38\n");
        string[] mesh = Host.Lines(output, "mesh");
        // Only the render height shows the forecast; collision keeps the real 31.620, which the
        // height line below also reads.
        Assert.Equal("mesh 0 38: render 31.600 collision 31.620 paint 1.00 0.00 0.00", mesh[0]);
        Assert.Contains("height 0 38: 31.620 paint 0.00 0.00 0.00", output);
        Assert.Equal("mesh 0 38: render 31.620 collision 31.620 paint 0.00 0.00 0.00", mesh[1]);
        Assert.Equal(mesh[0], mesh[2]);
        Assert.Equal(mesh[1], mesh[3]);
    }

    [Fact]
    public void ClearBoxesAndGrassKeptOffThePlot()
    {
        // Preview near the objects at 40,-40, then at the plot grass is off at z 40 but still on
        // at z 30. Six Keypad0 presses in all turn the tool off and bring the grass back.
        string output = Host.Run("press Keypad0\nstand 40 -30\naim 40 -40\nwait 15\npreview\nstand 0 30\naim 0 40\nwait 15\ngrass 0 40\ngrass 0 30\n" +
            "press Keypad0\npress Keypad0\npress Keypad0\npress Keypad0\npress Keypad0\nwait 15\ngrass 0 40\n");
        // A tree, two rocks and a bush: eight corners each.
        Assert.Contains("2ndHoe_PreviewClear 32 vertices", output);
        Assert.Contains("grass 0 40: False\ngrass 0 30: True", output);
        Assert.EndsWith("grass 0 40: True\n", output);
    }

    [Fact]
    public void WindowShowsModesKeysAndValues()
    {
        // Keypad9 switches the height mode to aim between the first two windows, and Keypad0 moves
        // on to Raise Ground for the third.
        string output = Host.Run("press Keypad0\nwindow\npress Keypad9\nwindow\npress Keypad0\nwindow\n");
        string[] windows = Host.Lines(output, "window");
        Assert.StartsWith("window: [window] | 2ndHoe: Level Ground | 4 x 6 m |", windows[0]);
        Assert.Contains("Num 9 | To Feet | Target · 0.5 m", windows[0]);
        Assert.Contains("Num - | Drops | Clear Area", windows[0]);
        Assert.Contains("Num 9 | To Aim | Target · 0.5 m", windows[1]);
        Assert.StartsWith("window: [window] | 2ndHoe: Raise Ground", windows[2]);
        string hidden = Host.Run("press Keypad0\nwindow\n", "[Window]\nShow window = false\n") + Host.Run("window\n");
        // One window line is empty because the window is hidden by config, and the other because
        // the second run never turns the tool on.
        Assert.Equal(2, hidden.Split('\n').Count(l => l == "window: "));
    }
}
