/*
 * Edits are made by clicking, then undone by clicking while LeftShift is held, and the ground is
 * checked through height lines and messages. The tests cover exact restoration, the 50 m range
 * with newest-first order, the history cap, and a history of zero.
 */
using System.Linq;
using Xunit;

// Job 10: Undo modifier + click takes back the newest edit in range.
public class UndoTests
{
    /// <summary>
    /// A click with LeftShift held undoes an edit rather than making one.
    /// </summary>
    const string Undo = "hold LeftShift\nclick\nrelease LeftShift\n";

    [Fact]
    public void UndoPutsHeightsAndPaintBackExactly()
    {
        // Each grid call prints 81 height lines, so the three blocks are before the click, after
        // it, and after the undo.
        string output = Host.Run("press Keypad0\nstand 0 30\naim 0 36\nwait 5\ngrid 0 36 4\nclick\ngrid 0 36 4\n" + Undo + "grid 0 36 4\n");
        string[] ground = Host.Lines(output, "height ");
        Assert.NotEqual(ground.Take(81), ground.Skip(81).Take(81));
        Assert.Equal(ground.Take(81), ground.Skip(162));
        Assert.Equal("[TopLeft] 2ndHoe undo: Level, 0 left", Host.Messages(output).Last());
    }

    [Fact]
    public void OnlyEditsInRangeAreUndoneNewestFirst()
    {
        // Edits are made at z 36, z 50 and z 106. Back at z 30, the z 106 edit lies 76 m away, so
        // only the two near edits can be undone, z 50 first. A third undo then finds nothing.
        string output = Host.Run("press Keypad0\nstand 0 30\naim 0 36\nclick\naim 0 50\nclick\nstand 0 100\naim 0 106\nclick\n" +
            "stand 0 30\n" + Undo + "height 0 36\nheight 0 50\nheight 0 106\n" + Undo + "height 0 36\n" + Undo);
        float[] h = Host.Heights(output);
        // The click at z 50 is undone first; z 36 keeps its edit, the far one at z 106 stays.
        Assert.Equal(30.780f, h[0], 3);
        Assert.Equal(World.Ground(0f, 50f), h[1], 3);
        Assert.NotEqual(World.Ground(0f, 106f), h[2], 2);
        Assert.Equal(31.280f, h[3], 3);
        Assert.Equal("[TopLeft] 2ndHoe: nothing to undo within 50 m", Host.Messages(output).Last());
    }

    [Fact]
    public void HistoryKeepsAtMostUndoHistoryEdits()
    {
        // Three edits with a cap of two: the oldest, at z 36, is dropped from the history. Two
        // undos then succeed and the third finds nothing.
        string output = Host.Run("press Keypad0\nstand 0 30\naim 0 36\nclick\naim 0 42\nclick\naim 0 48\nclick\nwindow\n" +
            Undo + Undo + Undo + "height 0 36\nheight 0 48\n", "[General]\nUndo history = 2\n");
        Assert.Contains("Undo: 2 of 2", output);
        Assert.Equal("[TopLeft] 2ndHoe: nothing to undo within 50 m", Host.Messages(output).Last());
        float[] h = Host.Heights(output);
        Assert.Equal(30.780f, h[0], 3);
        Assert.Equal(World.Ground(0f, 48f), h[1], 3);
    }

    [Fact]
    public void HistoryZeroRecordsNothing()
    {
        // With a history of zero the window shows Undo: off, and the click's edit at z 36 stays.
        string output = Host.Run("press Keypad0\nstand 0 30\naim 0 36\nclick\nwindow\n" + Undo + "height 0 36\n", "[General]\nUndo history = 0\n");
        Assert.Contains("Undo: off", output);
        Assert.Equal("[TopLeft] 2ndHoe: nothing to undo within 50 m", Host.Messages(output).Last());
        Assert.Equal(30.780f, Host.Heights(output)[0], 3);
    }
}
