using System.Linq;
using Xunit;

// Jobs 1, 2, 14, 15 and 24: the plugin loaded by the host, its toggle, setting keys and wheel.
public class StartTests
{
    [Fact]
    public void LoadBindsSettingsAddsPreviewAndPatches()
    {
        string output = Host.Run("config\npress Keypad0\npress Keypad9\nwait 1\nbutton AltPlace\npreview\n");
        Assert.Contains("[Keys]", output);
        Assert.Contains("Toggle 2ndHoe = Keypad0", output);
        Assert.Contains("# Default value: 4\n# Acceptable value range: From 1 to 10\nWidth = 4", output);
        Assert.Contains("Undo history = 10", output);
        Assert.Contains("Preview = Surface", output);
        // To Aim forces AltPlace through the ZInput.GetButton patch.
        Assert.Contains("button AltPlace: True", output);
        Assert.Contains("preview: 2ndHoe_Outline 40 points", output);
    }

    [Fact]
    public void ToggleCyclesHoeModesThenTurnsOff()
    {
        string output = Host.Run(string.Concat(Enumerable.Repeat("press Keypad0\n", 7)));
        Assert.Equal(new[]
        {
            "[TopLeft] 2ndHoe on (4 x 6 m)", "[TopLeft] 2ndHoe: Raise Ground", "[TopLeft] 2ndHoe: Pathen",
            "[TopLeft] 2ndHoe: Paved Road", "[TopLeft] 2ndHoe: Remove Mods", "[TopLeft] 2ndHoe off", "[TopLeft] 2ndHoe on (4 x 6 m)"
        }, Host.Messages(output));
        // Turned on again, the first mode is selected anew.
        Assert.Contains("2ndHoe: Level Ground", Host.Run(string.Concat(Enumerable.Repeat("press Keypad0\n", 7)) + "window\n"));
    }

    [Fact]
    public void SettingKeysCycleAndSaveTheirSettings()
    {
        string output = Host.Run("press Keypad0\npress KeypadMinus\npress KeypadMinus\npress KeypadMinus\npress Keypad7\n" +
            "press KeypadDivide\npress Keypad8\npress Keypad4\npress Keypad6\npress Keypad9\npress Keypad5\nconfig\n");
        Assert.Equal(new[]
        {
            "[TopLeft] 2ndHoe on (4 x 6 m)", "[TopLeft] 2ndHoe clear area: No Drops", "[TopLeft] 2ndHoe clear area: Off",
            "[TopLeft] 2ndHoe clear area: Drops", "[TopLeft] 2ndHoe shape: circle, radius 6 m", "[TopLeft] 2ndHoe preview: Grid",
            "[TopLeft] 2ndHoe target: near end", "[TopLeft] 2ndHoe dress edges on", "[TopLeft] 2ndHoe lumpiness on (0.50 m)",
            "[TopLeft] 2ndHoe: to aim"
        }, Host.Messages(output));
        // Look ahead is for Pathen and Paved Road only, so its key did nothing on Level Ground.
        Assert.Contains("Brush shape = Circle", output);
        Assert.Contains("Target at near end = true", output);
        Assert.Contains("Height mode = Aim", output);
        Assert.Contains("Look ahead = false", output);
    }

    [Fact]
    public void WheelChangesSettingsAndTheGameReadsNoWheelOrCrouch()
    {
        string output = Host.Run("press Keypad0\nplayer\nhold LeftControl\nwheel up\nwait 5\nwheel up\nplayer\nrelease LeftControl\n" +
            "hold LeftAlt\nwait 5\nwheel down\nrelease LeftAlt\nhold Keypad9\nwait 5\nwheel up\nrelease Keypad9\nwait 5\nwheel up\nplayer\nconfig\n");
        Assert.Contains("Length = 8", output);
        Assert.Contains("Width = 3", output);
        Assert.Contains("Step = 0.6", output);
        // The held Step key's release after a wheel turn doesn't cycle the height mode.
        Assert.Contains("Height mode = Feet", output);
        var players = Host.Lines(output, "player");
        Assert.Equal("player stamina 100 crouching False rotation 0 stone 50", players[1]);
        // An uncaptured notch turns the game's placement.
        Assert.Equal("player stamina 100 crouching False rotation 1 stone 50", players[2]);
    }

    [Fact]
    public void HeightModeReleaseAfterWheelOnAnotherToolStillCycles()
    {
        // Step changed on Level Ground, then the key tapped on Pathen: it cycles there.
        string output = Host.Run("press Keypad0\nhold Keypad9\nwait 5\nwheel up\nrelease Keypad9\npress Keypad0\npress Keypad0\npress Keypad9\n");
        Assert.Equal("[TopLeft] 2ndHoe: to aim", Host.Messages(output).Last());
    }

    [Fact]
    public void NewWorldDropsUndoHistoryAndHeightLock()
    {
        string output = Host.Run("press Keypad0\npress Keypad9\nstand 0 30\naim 0 40\nwait 15\nhold LeftControl\nclick\nrelease LeftControl\n" +
            "click\nwindow\nnewworld\nwindow\n");
        var windows = Host.Lines(output, "window");
        Assert.Contains("Undo: 1 of 10", windows[0]);
        Assert.Contains("2ndHoe height locked at", output);
        Assert.Contains("Undo: 0 of 10", windows[1]);
        Assert.DoesNotContain("locked at", windows[1]);
    }
}
