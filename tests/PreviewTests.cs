using System.Linq;
using Xunit;

// Jobs 16 and 17: the preview and the window show what a click would do.
public class PreviewTests
{
    const string Hill = "press Keypad0\npress Keypad9\nstand 0 30\naim 0 40\nwait 15\n";

    [Fact]
    public void SurfaceAndGridForecastTheHeightsAClickMakes()
    {
        string output = Host.Run(Hill + "preview\nforecast 0 38\nforecast 0 42\npress KeypadDivide\nwait 15\npreview\nforecast 0 38\nforecast 0 42\n" +
            "press KeypadDivide\npress KeypadDivide\npress KeypadDivide\nwait 15\nclick\nheight 0 38\nheight 0 42\n");
        string[] forecasts = output.Split('\n').Where(l => l.StartsWith("forecast")).Select(l => l.Split(": ")[1]).ToArray();
        string[] heights = Host.Ground(output).Select(l => l.Split(": ")[1].Split(' ')[0]).ToArray();
        Assert.Equal(heights, forecasts.Take(2));
        Assert.Equal(heights, forecasts.Skip(2));
        Assert.Contains("preview: 2ndHoe_Outline 40 points, 2ndHoe_Axis 13 points, 2ndHoe_PreviewGrid 63 vertices; forecast 63 points, cut 0.14, fill 0.06", output);
    }

    [Fact]
    public void TerrainGhostDrawsTheForecastAndPutsItBack()
    {
        string output = Host.Run(Hill + "press KeypadDivide\npress KeypadDivide\nwait 15\nmesh 0 38\nheight 0 38\npress KeypadDivide\nwait 15\nmesh 0 38\n" +
            "press KeypadDivide\npress KeypadDivide\npress KeypadDivide\nwait 15\nmesh 0 38\npress Keypad0\npress Keypad0\npress Keypad0\npress Keypad0\npress Keypad0\nwait 15\nmesh 0 38\n");
        string[] mesh = output.Split('\n').Where(l => l.StartsWith("mesh")).ToArray();
        Assert.Equal("mesh 0 38: render 31.600 collision 31.620 paint 1.00 0.00 0.00", mesh[0]);
        Assert.Contains("height 0 38: 31.620 paint 0.00 0.00 0.00", output);
        Assert.Equal("mesh 0 38: render 31.620 collision 31.620 paint 0.00 0.00 0.00", mesh[1]);
        Assert.Equal(mesh[0], mesh[2]);
        Assert.Equal(mesh[1], mesh[3]);
    }

    [Fact]
    public void ClearBoxesAndGrassKeptOffThePlot()
    {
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
        string output = Host.Run("press Keypad0\nwindow\npress Keypad9\nwindow\npress Keypad0\nwindow\n");
        string[] windows = output.Split('\n').Where(l => l.StartsWith("window")).ToArray();
        Assert.StartsWith("window: [window] | 2ndHoe: Level Ground | 4 x 6 m |", windows[0]);
        Assert.Contains("Num 9 | To Feet | Target · 0.5 m", windows[0]);
        Assert.Contains("Num - | Drops | Clear Area", windows[0]);
        Assert.Contains("Num 9 | To Aim | Target · 0.5 m", windows[1]);
        Assert.StartsWith("window: [window] | 2ndHoe: Raise Ground", windows[2]);
        string hidden = Host.Run("press Keypad0\nwindow\n", "[Window]\nShow window = false\n") + Host.Run("window\n");
        Assert.Equal(2, hidden.Split('\n').Count(l => l == "window: "));
    }
}
