/*
 * Each test places survey pins by aiming, waiting and clicking, then reads the pins back from
 * their printed object lines and the ground from height lines. Pins are raised, sloped, resized
 * and turned with the wheel and its modifiers, and they are linked as they are placed. Keypad1
 * pressed twice applies the survey to the ground. One press alone lets it time out, and Keypad2
 * twice destroys the pins. An extra two Keypad0 presses first put the tool on Pathen, where pins
 * make a road with segments rather than an outlined area.
 */
using System.Linq;
using Xunit;

// Jobs 18 and 19: survey pins placed, linked, adjusted, removed, applied and destroyed.
public class SurveyTests
{
    /// <summary>
    /// Turns the tool on, presses Keypad7 twice and stands at z 20, short of every pin placed
    /// below.
    /// </summary>
    const string Survey = "press Keypad0\npress Keypad7\npress Keypad7\nstand 0 20\n";

    /// <summary>
    /// The two-step wait between aiming and clicking comes before each click.
    /// </summary>
    static string Pin(float x, float z) => $"aim {x} {z}\nwait 2\nclick\n";

    /// <summary>
    /// Pins are listed as piece_groundtorch_wood objects.
    /// </summary>
    static string[] Pins(string output) => Host.Lines(output, "object piece_groundtorch_wood");

    [Fact]
    public void AreaSurveyAppliedLevelsToThePinsAndUndoPutsAllBack()
    {
        // The far pin raised 0.5 m first; the triangle is then a plane through the three pins
        // (30.5 at z 30, 32.12 at z 38).
        string output = Host.Run(Survey + Pin(-4, 30) + Pin(4, 30) + Pin(4, 38) + string.Concat(Enumerable.Repeat("wait 5\nwheel up\n", 5)) +
            "press Keypad1\npress Keypad1\nheight 3 32\nobjects 4 38 1\nhold LeftShift\nclick\nrelease LeftShift\nheight 3 32\nobjects 4 38 1\n",
            "[General]\nStep = 0\n");
        // The five wheel notches at 0.1 m each raise the far pin by 0.5 m.
        Assert.Contains("[TopLeft] 2ndHoe survey applied: full, survey: 3 outline pins, heights 30.5-32.1 m", output);
        float[] h = Host.Heights(output);
        // The plane rises 1.62 m over 8 m, so at z 32 the ground is 30.5 + 2 × 0.2025 ≈ 30.905.
        Assert.InRange(h[0], 30.9f, 30.91f);
        Assert.Equal(World.Ground(3f, 32f), h[1], 3);
        string[] pins = Pins(output);
        // Re-seated on the raised ground, then stood back on the old ground.
        Assert.Contains("at 4.00 32.12 38.00", pins[0]);
        // After undo the pin is stood back 0.5 m lower, at 32.12 − 0.5 = 31.62.
        Assert.Contains("at 4.00 31.62 38.00", pins[1]);
    }

    [Fact]
    public void RoadSurveyGradesAPathBetweenItsPins()
    {
        // There are three Keypad0 presses in all, so the pins at z 22 and z 30 make one Pathen
        // segment.
        string output = Host.Run("press Keypad0\npress Keypad0\n" + Survey + Pin(0, 22) + Pin(0, 30) + "press Keypad1\npress Keypad1\nheight 0 26\n",
            "[General]\nStep = 0\n");
        Assert.Contains("[TopLeft] 2ndHoe survey applied: survey: 1 segment, 4 m wide", output);
        // z 26 is halfway between the pins, so the graded height is the mean of the ground under
        // the two pins.
        Assert.Equal((World.Ground(0f, 22f) + World.Ground(0f, 30f)) / 2f, Host.Heights(output)[0], 3);
        Assert.EndsWith("paint 1.00 0.00 0.00", Host.Lines(output, "height ")[0]);
    }

    [Fact]
    public void PinsAreSelectedAdjustedAndRemovedAndKeepTheirValues()
    {
        // Two notches, then one notch each under Control, Alt and Shift. The later single notch
        // comes after three Keypad7 presses and a fresh aim. Use selects the pin, and Mouse2
        // removes one.
        string output = Host.Run(Survey + Pin(-4, 30) + Pin(4, 30) + "aim 4 30\nwait 5\nwheel up\nwait 5\nwheel up\nwait 5\n" +
            "hold LeftControl\nwheel up\nrelease LeftControl\nwait 5\nhold LeftAlt\nwheel up\nrelease LeftAlt\nwait 5\nhold LeftShift\nwheel up\nrelease LeftShift\n" +
            "press Keypad7\npress Keypad7\npress Keypad7\naim 4 30\nwait 5\nwheel up\nobjects 4 30 1\nuse\npress Mouse2\nobjects 0 30 6\n");
        string[] pins = Pins(output);
        // Height 0.1 m a notch, slope 2.5°, radius 0.25 m, rotation 15°; a third notch after a rescan.
        Assert.Contains("2ndHoe_pinh=30.8, 2ndHoe_pinslope=2.5, 2ndHoe_pinrot=15, 2ndHoe_pinr=0.25", pins[0]);
        Assert.Contains("[TopLeft] 2ndHoe survey: pin 1 placed", output);
        Assert.Contains("[TopLeft] 2ndHoe survey: pin selected, click to place a pin linked to it", output);
        Assert.Contains("[TopLeft] 2ndHoe survey: pin removed", output);
        // After the removal message, only one pin object is left in the listing.
        Assert.Single(Pins(output.Split("pin removed")[1]));
        // The remaining pin lists no links once its partner is removed.
        Assert.Contains("2ndHoe_pinlinks=,", pins[1]);
    }

    [Fact]
    public void RemovingAMiddlePinRelinksItsNeighbours()
    {
        // Three Pathen pins on a line, with the middle one removed.
        string output = Host.Run("press Keypad0\npress Keypad0\n" + Survey + Pin(0, 22) + Pin(0, 26) + Pin(0, 30) + "aim 0 26\nwait 5\npress Mouse2\nobjects 0 26 6\n");
        string[] pins = Pins(output);
        Assert.Equal(2, pins.Length);
        // Takes the pin id that stands between "2ndHoe_pin=" and the next comma.
        string Id(string pin) => pin.Split("2ndHoe_pin=")[1].Split(',')[0];
        // The first remaining pin now links to the other, so the gap is bridged.
        Assert.Contains("2ndHoe_pinlinks=" + Id(pins[1]) + ",", pins[0]);
    }

    [Fact]
    public void ApplyTimesOutAndDestroyRemovesPinsWithoutDrops()
    {
        // One Keypad1 press waits 11 s without being confirmed, then Keypad2 twice destroys both
        // pins.
        string output = Host.Run(Survey + Pin(-4, 30) + Pin(4, 30) + "press Keypad1\nwait 11s\npress Keypad2\npress Keypad2\nobjects 0 30 6\n");
        Assert.Contains("[TopLeft] 2ndHoe survey: apply cancelled (timed out)", output);
        Assert.Contains("[TopLeft] 2ndHoe survey: 2 pin(s) destroyed", output);
        // Nothing at all is listed after the destroy message, so there are no pins and no drops.
        Assert.DoesNotContain("object", output.Split("destroyed")[1]);
    }

    [Fact]
    public void PinLimitsAndRangeRefuse()
    {
        // The pin at z 40 is 18 m from the first pin, more than the range of 10, and is refused.
        // The pin at z 30 then becomes the second pin, so the pin at z 26 goes past the limit of
        // two.
        string output = Host.Run("press Keypad0\npress Keypad0\n" + Survey + Pin(0, 22) + Pin(0, 40) + Pin(0, 30) + Pin(0, 26),
            "[Survey]\nMax pins (Pathen/Paved Road) = 2\n[General]\nRange = 10\n");
        Assert.Contains("[Center] 2ndHoe survey: too far from the first pin (range 10 m)", output);
        Assert.Contains("[Center] 2ndHoe survey: this survey already has 2 pins ([Survey] max pins)", output);
    }
}
