/*
 * Registers the plugin, binds every setting to the BepInEx config file, and turns keys and the
 * mouse wheel into changes of those settings each frame. Awake binds the entries, adds the Preview
 * component and applies every Harmony patch in the assembly. From then on the static entries are
 * the shared state the rest of the program reads. Update runs once a frame: it publishes flags to
 * Patches and ticks clearing, area lock, survey and no-tool handling. It resets per-session state
 * when the network session object changes, and only then, with the hoe out, 2ndHoe on and nothing
 * being typed, does it handle the mode, cycle, toggle and wheel keys.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SecondHoe;

/// <summary>
/// The soft dependency makes BepInEx load the named plugin first when it is installed, while this
/// plugin still loads without it.
/// </summary>
[BepInPlugin(PluginGuid, "2ndHoe", "1.0.89")]
[BepInDependency("NorseSense", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
	/// <summary>
	/// The same id also names the Harmony instance in Awake, so every patch this plugin applies is
	/// grouped under it.
	/// </summary>
	public const string PluginGuid = "prilelin.2ndHoe";

	/// <summary>
	/// Assigned first thing in Awake; until then it is null despite the null-forgiving initialiser.
	/// </summary>
	internal static BepInEx.Logging.ManualLogSource Log = null!;
	/// <summary>
	/// Static so other classes and the Harmony patches can read the current bindings without a
	/// plugin instance; all are bound in Awake and are unset before it runs.
	/// </summary>
	internal static ConfigEntry<KeyboardShortcut> HoeKey, CultivatorKey, ShapeKey, ToggleKey, LumpsKey, PreviewKey, LockKey, ClearKey, ApplyKey, DestroyPinsKey;
	internal static ConfigEntry<KeyboardShortcut> HeightModeKey, DressKey, TrimKey, PavingKey, LookAheadKey, TargetKey;
	/// <summary>
	/// Plain key codes rather than shortcuts, because these are read with Input.GetKey as held
	/// modifiers combined with the wheel or a click.
	/// </summary>
	internal static ConfigEntry<KeyCode> LengthModifier, WidthModifier, HeightLockModifier, UndoModifier, CameraFacingKey;
	/// <summary>
	/// The integer limits below bound Width and Length both in the config file and when the wheel
	/// changes them, so the two paths can't drift apart.
	/// </summary>
	internal static ConfigEntry<int> Width, Length, UndoHistory, MaxAreaPins, MaxRoadPins;
	internal static ConfigEntry<BrushShape> Brush;
	internal static ConfigEntry<HeightMode> Mode, RaiseMode;
	internal static ConfigEntry<TrimMaterial> TrimMaterial;
	internal static ConfigEntry<PavingMaterial> PavingMaterial;
	internal static ConfigEntry<bool> NoToolNeeded, SwitchbackLandings, TargetAtEnd, LookAhead, LumpsOn, JoinRoad, ShowWindow, DressEdges, NoStamina, NoStone;
	internal static ConfigEntry<ClearMode> Clear;
	internal static ConfigEntry<PreviewMode> PreviewMode;
	internal static ConfigEntry<bool> PreviewSurface, PreviewGrid, PreviewTerrain;
	/// <summary>
	/// Several floats share the Min and Max constants below as config ranges, and the wheel code
	/// clamps to the same constants.
	/// </summary>
	internal static ConfigEntry<float> RotationStep, EdgeBlend, SlopeThreshold, MaxGrade, Step, Range, Lumpiness, LookAheadRange;
	internal static ConfigEntry<float> DressWidth, TrimShowing, PavingLift;
	internal static ConfigEntry<float> WindowX, WindowY;

	/// <summary>
	/// Length starts at 2 because a Circle uses Length as its radius and grading runs along it.
	/// </summary>
	internal const int MinWidth = 1, MaxWidth = 10, MinLength = 2, MaxLength = 30;
	/// <summary>
	/// Step ranges from MinRaise to MaxRaise, −2 to 2 m; Level Ground only uses the magnitude, so
	/// the wheel clamps it to 0..2 for that tool.
	/// </summary>
	internal const float MinRaise = -2f, MaxRaise = 2f, MaxLumps = 2f, MinDress = 0.5f, MaxDress = 10f;

	// Smallest Lumpiness, in metres.
	internal const float MinLumps = 0.05f;

	// Limits of Look ahead range, in area lengths.
	internal const float MinLookRange = 0.5f, MaxLookRange = 5f;

	// Turned on and moved through the hoe modes by the Toggle 2ndHoe key while the hoe is out.
	internal static bool Active;

	/// <summary>
	/// Earliest Time.time at which another wheel notch is accepted; Update pushes it 0.08 s ahead
	/// after each notch so a single fast spin doesn't jump several steps.
	/// </summary>
	private float scrollReadyAt;

	// Set when the wheel turned while the key was held, so the key's release doesn't also toggle.
	private static bool dressScrolled, lumpsScrolled, lookScrolled, stepScrolled;

	/// <summary>
	/// The ZNet instance seen last frame; when ZNet.instance stops matching it, Update treats that
	/// as a new session.
	/// </summary>
	private ZNet? session;

	// Set when cycling past the last hoe mode turned 2ndHoe off.
	private static bool cycledOff;

	// The next preview after mode: Off, or one of Surface, Grid and Terrain that is enabled for the cycle.
	private static PreviewMode NextPreview(PreviewMode mode)
	{
		// At most four tries covers every mode once, and Off is always accepted, so the loop
		// always returns.
		for (var step = 1; step <= 4; step++)
		{
			// Walks forward through the enum and wraps after its fourth value. For example, from
			// Surface with Grid disabled: the first try is Grid and is rejected, the second is
			// Terrain and is returned.
			var candidate = (PreviewMode)(((int)mode + step) % 4);
			// Off needs no setting, so even with all three previews disabled the key still toggles
			// between the current preview and Off.
			if (candidate == SecondHoe.PreviewMode.Off || (candidate == SecondHoe.PreviewMode.Surface && PreviewSurface.Value) ||
				(candidate == SecondHoe.PreviewMode.Grid && PreviewGrid.Value) ||
				(candidate == SecondHoe.PreviewMode.Terrain && PreviewTerrain.Value))
				return candidate;
		}

		return SecondHoe.PreviewMode.Off;
	}

	// Whether the 2ndDev plugin is installed.
	internal static bool DevLoaded => Chainloader.PluginInfos.ContainsKey("prilelin.2ndDev");

	// Whether the key is allowed and held; a fresh press clears its scrolled flag.
	private static bool Held(bool allowed, ConfigEntry<KeyboardShortcut> key, ref bool scrolled)
	{
		// Resetting only on the press frame means one wheel turn during a hold blocks that hold's
		// release toggle, but not the next one; it is reset even where the key isn't allowed, so a
		// flag left from another tool doesn't swallow this release.
		if (key.Value.IsDown()) scrolled = false;
		// An unbound key (None) never counts as held, so its wheel branch and release toggle stay
		// inactive.
		if (!allowed || key.Value.MainKey == KeyCode.None) return false;
		// IsPressed stays true for the whole hold, so the caller can route wheel notches to this
		// key on every frame until release.
		return key.Value.IsPressed();
	}

	/// <summary>
	/// Runs once when BepInEx loads the plugin. Every ConfigEntry must be bound here before Update,
	/// the patches or HoeWindow read a .Value.
	/// </summary>
	private void Awake()
	{
		// Done before anything else so later setup and the patches can log through it.
		Log = Logger;
		// Each Bind creates or reads an entry in the given section of the config file. The default
		// applies only when the file has no value yet.
		ToggleKey = Config.Bind("Keys", "Toggle 2ndHoe", new KeyboardShortcut(KeyCode.Keypad0),
			"Turns 2ndHoe on while the hoe is out; while on, moves to the next hoe mode " +
			"(Level Ground, Raise Ground, Pathen, Paved Road, Remove Mods), then turns it off.");
		PavingKey = Config.Bind("Keys", "Cycle paving material", new KeyboardShortcut(KeyCode.None),
			"Cycles [Paving] Paving material: Default -> Stone Floor -> Black Marble -> Grausten -> Default.");
		TrimKey = Config.Bind("Keys", "Cycle trim", new KeyboardShortcut(KeyCode.None),
			"Cycles [Trim] Trim material: Off -> Wood Beam -> Log Beam -> ... -> Off.");
		TargetKey = Config.Bind("Keys", "Toggle target position", new KeyboardShortcut(KeyCode.Keypad8),
			"Switches [Size] Target at near end: the aimed point is the area's centre, or the middle of its near end.");
		LookAheadKey = Config.Bind("Keys", "Toggle Look ahead", new KeyboardShortcut(KeyCode.Keypad5),
			"Turns [Slope] Look ahead on or off (on release; Pathen and Paved Road only). Hold it and turn the mouse wheel to change [Slope] Look ahead range instead.");
		PreviewKey = Config.Bind("Keys", "Toggle preview", new KeyboardShortcut(KeyCode.KeypadDivide),
			"Cycles [Window] Preview: Surface -> Grid -> Terrain -> Off.");
		ClearKey = Config.Bind("Keys", "Cycle clear area", new KeyboardShortcut(KeyCode.KeypadMinus),
			"Cycles [General] Clear area: Off -> Drops -> NoDrops -> Off.");
		ApplyKey = Config.Bind("Keys", "Survey apply", new KeyboardShortcut(KeyCode.Keypad1),
			"Survey: press twice within 10 s to apply the previewed survey (the one whose pin you aim at, or " +
			"selected, or last placed, or the nearest).");
		DestroyPinsKey = Config.Bind("Keys", "Survey destroy pins", new KeyboardShortcut(KeyCode.Keypad2),
			"Survey: press twice within 10 s to remove this mode's survey pins within [General] Range of you " +
			"(no drops).");
		LockKey = Config.Bind("Keys", "Lock area", new KeyboardShortcut(KeyCode.KeypadMultiply),
			"Freezes the area where it is (aimed point, facing, and your feet for to-feet height) so you can " +
			"walk or fly the camera around it and look at the preview; left click applies it from anywhere. " +
			"Press again to release (clicks keep it, so you can apply the same area again); changing tool, " +
			"turning 2ndHoe off or going more than 50 m away also releases it.");
		LumpsKey = Config.Bind("Keys", "Toggle Lumpiness", new KeyboardShortcut(KeyCode.Keypad6),
			"Turns [General] Lumpy on or off (on release; Level Ground, Pathen and Paved Road). Hold it and turn the mouse wheel to change [General] Lumpiness instead.");
		ShapeKey = Config.Bind("Keys", "Toggle brush shape", new KeyboardShortcut(KeyCode.Keypad7),
			"Switches [Size] Brush shape between Rectangle and Circle.");
		DressKey = Config.Bind("Keys", "Toggle Dress edges", new KeyboardShortcut(KeyCode.Keypad4),
			"Turns [General] Dress edges on or off (on release). Hold it and turn the mouse wheel to change [General] Dress width instead.");
		HeightModeKey = Config.Bind("Keys", "Cycle height mode", new KeyboardShortcut(KeyCode.Keypad9),
			"Cycles the target (on release): [General] Height mode (to feet -> to aim -> area average -> paint " +
			"only), or [General] Raise target (to feet -> to aim -> area average) with Raise Ground. Hold it " +
			"and turn the mouse wheel to change [General] Step instead (Level Ground and Raise Ground).");
		LengthModifier = Config.Bind("Keys", "Length modifier", KeyCode.LeftControl,
			"Hold with the mouse wheel to change the length while 2ndHoe is on.");
		WidthModifier = Config.Bind("Keys", "Width modifier", KeyCode.LeftAlt,
			"Hold with the mouse wheel to change the width while 2ndHoe is on.");
		CameraFacingKey = Config.Bind("Keys", "Camera facing", KeyCode.Mouse2,
			"Toggles turning the area with the camera instead of your character (for free-camera / build-camera " +
			"mods, where your character doesn't turn). The hammer's Remove (also middle click) is blocked when " +
			"this key is pressed.");
		UndoModifier = Config.Bind("Keys", "Undo modifier", KeyCode.LeftShift,
			"Hold and click to undo your newest 2ndHoe edit within [General] Range while 2ndHoe is on.");
		HeightLockModifier = Config.Bind("Keys", "Height lock modifier", KeyCode.LeftControl,
			"Hold and click to lock the target height (Level Ground and Raise Ground): the height the click " +
			"would aim for now (your feet, the aimed point or the area average) is kept for every click after, " +
			"wherever you stand or aim. Hold and click again to clear it.");
		// AcceptableValueRange makes BepInEx clamp out-of-range values from the file to
		// MinWidth..MaxWidth (1..10).
		Width = Config.Bind("Size", "Width", 4,
			new ConfigDescription("Width of the area across your facing, in metres.", new AcceptableValueRange<int>(MinWidth, MaxWidth)));
		Length = Config.Bind("Size", "Length", 6,
			new ConfigDescription("Length of the area along your facing, in metres.", new AcceptableValueRange<int>(MinLength, MaxLength)));
		// The shape key cycles through three values, Rectangle, Circle and Survey, and Update
		// checks for Survey in several places.
		Brush = Config.Bind("Size", "Brush shape", BrushShape.Rectangle,
			"Rectangle: Width x Length, turned with your facing. Circle: a disc whose radius is Length " +
			"(Width is ignored); grading still runs along your facing. Trim isn't laid with Circle. " +
			"Survey: place survey pins (wooden ground torches) that mark out the work (Level / Raise / Pathen / " +
			"Paved Road), check it in the preview, and apply it with [Keys] Survey apply.");
		TargetAtEnd = Config.Bind("Size", "Target at near end", false,
			"Off: the area is centred on the point you aim at. On: the aimed point is the middle of the area's " +
			"near end and the area runs away from you (easier with long areas).");
		// The range 0..45 degrees bounds the snapping step; 0 leaves the area following the facing
		// smoothly.
		RotationStep = Config.Bind("Size", "Rotation step", 0f,
			new ConfigDescription("Degrees the area turns in steps of as you turn. 0 = follows your facing smoothly; 5 or 15 make straight runs easy to line up.",
				new AcceptableValueRange<float>(0f, 45f)));
		EdgeBlend = Config.Bind("Size", "Edge blend", 1f,
			new ConfigDescription("Metres outside the area that are eased toward the new surface, so the edges slope off instead of leaving a step. 0 = hard edges.",
				new AcceptableValueRange<float>(0f, 3f)));
		Mode = Config.Bind("General", "Height mode", HeightMode.Feet,
			"Where the surface's height comes from. Feet: dead level (no grade, no joining) at the height of the " +
			"ground you stand on. Aim: through the point you aim at, graded along slopes (for ramps and roads). " +
			"Area: the average of the ground under the area (along the grade), so cuts and fills balance out. " +
			"PaintOnly: Level / Pathen / Pave change no heights, only paint (and lay paving / trim on the " +
			"ground as it is), for patching a stretch without moving it. Raise Ground uses [General] Raise " +
			"target instead.");
		RaiseMode = Config.Bind("General", "Raise target", HeightMode.Feet,
			"Raise Ground's target height: Feet (your feet), Aim (the aimed point) or Area (the average of the " +
			"ground under the area); the height lock replaces it. Each click moves the ground [General] Step " +
			"toward it and never past it: a positive step only raises ground below it, a negative step only " +
			"lowers ground above it (0: raises all the way). PaintOnly counts as Aim.");
		NoStamina = Config.Bind("General", "No stamina", true, "Hoe use costs no stamina while 2ndHoe is on.");
		NoStone = Config.Bind("General", "No stone cost", true,
			"Raise ground and Pave road cost no stone while 2ndHoe is on, and trim pieces cost nothing (no " +
			"materials or crafting station needed).");
		DressEdges = Config.Bind("General", "Dress edges", false,
			"Level, Raise, Pathen and Pave also paint a strip [General] Dress width wide on both sides of the " +
			"area (outside the trim) as dirt, like freshly levelled ground. Heights there are left alone, and " +
			"paint that's part of a bigger painted patch (a crossing road, a plaza) is kept.");
		DressWidth = Config.Bind("General", "Dress width", 1f,
			new ConfigDescription("Width in metres of the Dress edges strip on each side of the area. Hold the " +
				"Dress edges key and turn the mouse wheel to change it (0.5 m a notch).",
				new AcceptableValueRange<float>(MinDress, MaxDress)));
		Range = Config.Bind("General", "Range", 50f,
			new ConfigDescription("Metres. Undo only undoes edits this close to you; Survey looks for pins this " +
				"close to you when you start, and a survey's pins stay this close to its first pin.",
				new AcceptableValueRange<float>(10f, 200f)));
		MaxAreaPins = Config.Bind("Survey", "Max pins (Level/Raise)", 12,
			new ConfigDescription("Most pins one Level Ground / Raise Ground survey can have (at least 3).",
				new AcceptableValueRange<int>(3, 100)));
		MaxRoadPins = Config.Bind("Survey", "Max pins (Pathen/Paved Road)", 30,
			new ConfigDescription("Most pins one Pathen / Paved Road survey can have (at least 2).",
				new AcceptableValueRange<int>(2, 200)));
		UndoHistory = Config.Bind("General", "Undo history", 10,
			new ConfigDescription("How many of your 2ndHoe edits can be undone (Undo modifier + click). " +
				"Only edits within [General] Range of you are undone, newest first. Cleared trees and " +
				"rocks don't come back. 0 = off.", new AcceptableValueRange<int>(0, 50)));
		Clear = Config.Bind("General", "Clear area", ClearMode.Drops,
			"What happens to trees, stumps, logs, bushes, rocks and ore deposits in the area when you level, " +
			"raise, path or pave. Off: left alone. Drops: destroyed, dropping what they normally drop. " +
			"NoDrops: destroyed, and what they drop is removed. Player-built pieces, creature spawners and " +
			"anything behind a ward you can't access are always left alone.");
		// The config range is MinRaise..MaxRaise (−2..2 m), and the wheel moves it in 0.1 m steps.
		Step = Config.Bind("General", "Step", 0.5f,
			new ConfigDescription("How far one click moves the ground, in metres. Level Ground: toward the " +
				"target, up or down as needed (the sign is ignored; 0 = all the way in one click). Raise Ground: " +
				"positive raises, negative lowers (see [General] Raise target). Hold the Cycle height mode key " +
				"and turn the mouse wheel to change it (0.1 m a notch).", new AcceptableValueRange<float>(MinRaise, MaxRaise)));
		LumpsOn = Config.Bind("General", "Lumpy", false,
			"Level Ground, Pathen and Paved Road leave natural-looking bumps of [General] Lumpiness " +
			"(the same spot always gets the same bump, so clicks overlap cleanly; in paint only each click " +
			"adds more on top of the ground). Off: perfectly flat.");
		Lumpiness = Config.Bind("General", "Lumpiness", 0.5f,
			new ConfigDescription("Size of the bumps with [General] Lumpy on, in metres up and down. Hold the " +
				"Lumpiness key and turn the mouse wheel to change it (0.05 m a notch).", new AcceptableValueRange<float>(MinLumps, MaxLumps)));
		PavingMaterial = Config.Bind("Paving", "Paving material", SecondHoe.PavingMaterial.Default,
			"With Pave road, Default paves with the hoe's cobbles; the others also cover the area with that " +
			"material's floor pieces (biggest that fit; spots that already have a piece are kept, and overlaps " +
			"are offset a few mm so they don't flicker). Costs normal materials unless [General] No stone cost " +
			"is on. Undo removes them.");
		PavingLift = Config.Bind("Paving", "Paving lift", 0.05f,
			new ConfigDescription("How far the paving's top sits above the path, in metres (Stone Floor and " +
				"Grausten 0.1 m more, Black Marble 0.05 m more, as with trim).", new AcceptableValueRange<float>(0f, 0.5f)));
		TrimMaterial = Config.Bind("Trim", "Trim material", SecondHoe.TrimMaterial.Off,
			"With Pathen or Pave road, each click also lays this material along both sides of the area, " +
			"just outside its edge (longest pieces that fit: 4, 2, then 1 m; spots that already have a piece " +
			"are skipped). Costs normal materials unless [General] No stone cost is on. Undo removes it.");
		TrimShowing = Config.Bind("Trim", "Trim showing", 0.1f,
			new ConfigDescription("How far the trim's top sticks up above the path, in metres; the rest is " +
				"buried. Wood, log, ashwood and timber beams show at least half their height; Grausten Floor " +
				"sits 0.1 m proud.", new AcceptableValueRange<float>(0f, 2f)));
		JoinRoad = Config.Bind("Slope", "Join road", true,
			"When either end of the area overlaps ground the hoe already edited (Level / Pathen / Pave; Aim and " +
			"Area height modes), the surface starts from that ground's height and slope and eases into the new " +
			"grade, so stretches meet without a step or kink; a gap between two stretches is bridged with a " +
			"smooth curve. With trim on, the area also shifts sideways (up to 1 m) to line its edges up with " +
			"existing 2ndHoe trim of the same material.");
		SwitchbackLandings = Config.Bind("Slope", "Switchback landings", true,
			"With Join road, when an end of the area overlaps a road that runs another way (its ground tilts across " +
			"the new road, as at a hairpin), the overlap and a few metres past it are levelled flat at the road's " +
			"height, and the new grade starts from that landing, so the turn is flat enough for a cart and suits " +
			"both legs.");
		LookAhead = Config.Bind("Slope", "Look ahead", false,
			"Pathen and Paved Road: works out the grade from the ground under the area plus [Slope] Look ahead range ahead and behind (a straight line fitted through it all) instead of just the area's two ends, so bumps and dips at the ends don't swing it. Smoother on switchbacks and long climbs. Only the grade comes from it; heights still come from the ground under the area.");
		// The limits are the ones the wheel clamps to.
		LookAheadRange = Config.Bind("Slope", "Look ahead range", 1f,
			new ConfigDescription("How far Look ahead looks past each end of the area, in area lengths (1 = one " +
				"area length ahead and one behind). Hold the Look ahead key and turn the mouse wheel to change it (0.5 a notch).",
				new AcceptableValueRange<float>(MinLookRange, MaxLookRange)));
		PreviewSurface = Config.Bind("Window", "Preview cycle: Surface", true,
			"Surface is one of the previews the Toggle preview key cycles through.");
		PreviewGrid = Config.Bind("Window", "Preview cycle: Grid", true,
			"Grid is one of the previews the Toggle preview key cycles through.");
		PreviewTerrain = Config.Bind("Window", "Preview cycle: Terrain", true,
			"Terrain is one of the previews the Toggle preview key cycles through.");
		PreviewMode = Config.Bind("Window", "Preview", SecondHoe.PreviewMode.Surface,
			"What a click would do, shown on the area (heights as the click leaves them; red boxes around what it " +
			"would clear). Surface: the new ground as a see-through shaded surface, red where it digs, blue where it fills, white under 5 cm. " +
			"Grid: the same as a 1 m line grid. Terrain: the ground itself drawn as it would be, paint included " +
			"(only on your screen; nothing is changed or sent, and you can't walk on it). Off: none.");
		ShowWindow = Config.Bind("Window", "Show window", true,
			"Shows the 2ndHoe window (current modes and their keys) while 2ndHoe is on and the hoe is out.");
		WindowX = Config.Bind("Window", "X", 78f,
			new ConfigDescription("Window's left edge, in percent of the screen width.", new AcceptableValueRange<float>(0f, 100f)));
		WindowY = Config.Bind("Window", "Y", 30f,
			new ConfigDescription("Window's top edge, in percent of the screen height.", new AcceptableValueRange<float>(0f, 100f)));
		SlopeThreshold = Config.Bind("Slope", "Slope threshold", 0.5f,
			new ConfigDescription("Height difference in metres between the near and far ends (uphill/downhill) or the two " +
				"sides (across a hill) that counts as a slope.", new AcceptableValueRange<float>(0.1f, 5f)));
		MaxGrade = Config.Bind("Slope", "Max grade", 20f,
			new ConfigDescription("Steepest ramp, in degrees, that grading along a hill makes. A steeper hill gets a ramp " +
				"this steep, cut or filled to fit.", new AcceptableValueRange<float>(1f, 45f)));
		NoToolNeeded = Config.Bind("No tool", "No tool needed", true,
			"The Hoe and Cultivator keys take out a hoe / cultivator without one in your inventory (press again to put it " +
			"away), once you've found that tool (had one in your inventory at least once).");
		HoeKey = Config.Bind("No tool", "Hoe key", new KeyboardShortcut(KeyCode.P),
			"Takes out or puts away a hoe without one in your inventory " +
			"([No tool] No tool needed on, hoe found).");
		CultivatorKey = Config.Bind("No tool", "Cultivator key", new KeyboardShortcut(KeyCode.LeftBracket),
			"Takes out or puts away a cultivator without one in your inventory " +
			"([No tool] No tool needed on, cultivator found).");

		// Attaches Preview to the plugin's own GameObject, so it lives and updates as long as the
		// plugin does.
		gameObject.AddComponent<Preview>();
		// Applies every Harmony patch class in this assembly under the plugin's id; after this the
		// patches start reading the flags that Update sets.
		new Harmony(PluginGuid).PatchAll();
	}

	/// <summary>
	/// Called several times in Update; while it is true the plugin ignores its keys, so typing a
	/// digit or letter into chat, the console or a form never changes a setting.
	/// </summary>
	private static bool Typing()
	{
		// Chat, console, text input, menu or inventory open, or a text field focused.
		if ((Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() ||
			Menu.IsVisible() || InventoryGui.IsVisible())
			return true;
		// Checked last because it is the costliest test, looking up components on the selected UI
		// object.
		return InTextField();
	}

	// catches other UI text fields (seed box, server browser...) without naming them
	private static bool InTextField()
	{
		// With no EventSystem, or nothing selected, selected becomes null and the method returns
		// false.
		var selected = EventSystem.current && EventSystem.current.currentSelectedGameObject
			? EventSystem.current.currentSelectedGameObject
			: null;
		if (!selected) return false;
		// Checks both the TextMeshPro field and the legacy Unity UI field, since a screen can use
		// either kind.
		var tmp = selected.GetComponent<TMPro.TMP_InputField>();
		// The field must be focused, not just selected; a selected but unfocused field doesn't
		// block keys.
		if (tmp && tmp.isFocused) return true;
		var legacy = selected.GetComponent<InputField>();
		return legacy && legacy.isFocused;
	}

	/// <summary>
	/// Order matters. Flags the patches read are set first every frame, even with 2ndHoe off, so a
	/// stale value can't linger. Background ticks run next, the hoe-held check follows, then
	/// toggles, and the wheel comes last.
	/// </summary>
	private void Update()
	{
		// Runs before anything reads settings this frame.
		Compat.Sync();

		var player = Player.m_localPlayer;
		// hoeHeld is false when there is no local player, such as in menus, which skips everything
		// after the background ticks.
		var hoeHeld = player && Shape.HoeOut(player);
		// active folds in Typing, so every held-modifier flag below is false while a text field or
		// menu has focus.
		var active = Active && hoeHeld && !Typing();

		// Patches reads this flag each frame. It is true only when 2ndHoe is active with a hoe
		// mode selected and either the tool's height mode isn't To Feet or the brush is Survey.
		// ModeFor is used so Raise Ground is judged by its own target.
		Patches.ForceAltPlace = active && Shape.Tool(player) != Tool.None &&
			(ModeFor(Shape.Tool(player)) != HeightMode.Feet || Brush.Value == BrushShape.Survey);

		// Clear the axis keys while typing, so a scroll can't latch on and fire later.
		var lengthHeld = active && Input.GetKey(LengthModifier.Value);
		// Each modifier is checked only while active, and each wheel key only for tools where its
		// setting applies. Holding the Lumpiness key with Raise Ground, for instance, captures
		// nothing and leaves the wheel to the game.
		var widthHeld = active && Input.GetKey(WidthModifier.Value);
		var heldTool = player ? Shape.Tool(player) : Tool.None;
		var dressHeld = Held(active, DressKey, ref dressScrolled);
		var lumpsHeld = Held(active && LumpsApply(heldTool), LumpsKey, ref lumpsScrolled);
		var lookHeld = Held(active && LookAheadApplies(heldTool), LookAheadKey, ref lookScrolled);
		var stepHeld = Held(active && StepApplies(heldTool), HeightModeKey, ref stepScrolled);
		// While any of these is held, Patches sees ScrollCaptured and the wheel is taken for
		// 2ndHoe instead of the game's own use this frame.
		Patches.ScrollCaptured = lengthHeld || widthHeld || stepHeld || dressHeld || lumpsHeld || lookHeld;
		// Set only while the length modifier is held and bound to a Control key (the default). The
		// height-lock modifier also defaults to Left Control, but it is a click, not a hold with
		// the wheel.
		Patches.CrouchBlocked = lengthHeld &&
			LengthModifier.Value is KeyCode.LeftControl or KeyCode.RightControl;

		// Ticks every frame, before the hoe check, so clearing already under way keeps running
		// after the hoe is put away.
		Clearing.Tick();

		// A different ZNet instance, including going from one to null on leaving a world, means
		// undo entries and the locked height refer to a world that is gone, so both are dropped.
		if (ZNet.instance != session)
		{
			session = ZNet.instance;
			Undo.Clear();
			Shape.LockedHeight = null;
		}

		// Runs without the hoe out, because its keys are what take a hoe or cultivator out in the
		// first place.
		if (player && !Typing()) NoTool.Update(player);

		// Ticked before the hoe check, so it can release the lock on its own, for example when the
		// tool changes or the player goes far away.
		AreaLock.Tick(player);

		// Survey.Tick reports whether a pin was placed this frame. If so, the wheel is captured
		// and the scroll handling at the end is skipped.
		var placed = !Typing() && Survey.Tick(player);
		if (placed) Patches.ScrollCaptured = true;

		// Everything below needs the hoe in hand and no text input.
		if (!hoeHeld || Typing()) return;

		// Toggles 2ndHoe on while the hoe is out; each press while on moves to the next hoe mode, and a press
		// past the last one turns it off.
		if (ToggleKey.Value.IsDown())
		{
			// Turning on after cycling off selects the first hoe mode again (fromStart: true),
			// because cycling off went past the last one.
			if (!Active)
			{
				Active = true;
				if (cycledOff) Shape.NextTool(player, select: true, fromStart: true);
				cycledOff = false;
				player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe on ({SizeText()})");
			}
			else
			{
				// NextTool returns None after the last mode. That path turns 2ndHoe off and sets
				// cycledOff, so the next press on re-selects a mode.
				var now = Shape.NextTool(player, select: true);
				if (now == Tool.None)
				{
					Active = false;
					cycledOff = true;
				}
				player.Message(MessageHud.MessageType.TopLeft,
					now == Tool.None ? "2ndHoe off" : $"2ndHoe: {HoeWindow.ToolName(now)}");
			}
		}

		// Only the toggle works while 2ndHoe is off; all the setting keys below need it on.
		if (!Active) return;

		if (PreviewKey.Value.IsDown())
		{
			PreviewMode.Value = NextPreview(PreviewMode.Value);
			player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe preview: {PreviewMode.Value}");
		}

		// The lock key is ignored in Survey, where pins fix the area instead.
		if (LockKey.Value.IsDown() && !Survey.On(player)) AreaLock.Key(player);

		if (ClearKey.Value.IsDown())
		{
			// Adds one and wraps at 3 over ClearMode's values; ClearName gives the name shown.
			Clear.Value = (ClearMode)(((int)Clear.Value + 1) % 3);
			player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe clear area: {ClearName(Clear.Value)}");
		}

		// The else keeps the two apart: with both modifiers held, a click undoes and never also
		// toggles the lock. The piece-selection check keeps a click in the build menu from
		// triggering either.
		if (Patches.UndoHeld && Shape.Engaged(player) && ZInput.GetButtonDown("Attack") && !Hud.IsPieceSelectionVisible())
			Undo.Run(player);
		else if (Patches.HeightLockHeld && !Survey.On(player) && Shape.Engaged(player) &&
			ZInput.GetButtonDown("Attack") && !Hud.IsPieceSelectionVisible())
			ToggleHeightLock(player, heldTool);

		// In Survey, the camera-facing key removes the aimed pin instead of switching facing, and
		// the else-if keeps one press from doing both.
		if (CameraFacingKey.Value != KeyCode.None && Input.GetKeyDown(CameraFacingKey.Value) && Survey.On(player))
			Survey.RemoveAimed(player);
		else if (CameraFacingKey.Value != KeyCode.None && Input.GetKeyDown(CameraFacingKey.Value))
		{
			Patches.CameraFacingOn = !Patches.CameraFacingOn;
			player.Message(MessageHud.MessageType.TopLeft,
				Patches.CameraFacingOn ? "2ndHoe: area follows the camera" : "2ndHoe: area follows your character");
		}

		if (PavingKey.Value.IsDown())
		{
			// Steps to the next enum value by its integer plus one, wrapping at the number of
			// values, so the last material goes back to the first.
			var values = (PavingMaterial[])Enum.GetValues(typeof(PavingMaterial));
			PavingMaterial.Value = values[((int)PavingMaterial.Value + 1) % values.Length];
			player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe paving: {Paving.Name(PavingMaterial.Value)}");
		}

		if (TrimKey.Value.IsDown())
		{
			var values = (TrimMaterial[])Enum.GetValues(typeof(TrimMaterial));
			TrimMaterial.Value = values[((int)TrimMaterial.Value + 1) % values.Length];
			player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe trim: {Trim.Name(TrimMaterial.Value)}");
		}

		if (ShapeKey.Value.IsDown())
		{
			// Three-way cycle: Rectangle → Circle → Survey → Rectangle.
			Brush.Value = Brush.Value == BrushShape.Rectangle ? BrushShape.Circle :
				Brush.Value == BrushShape.Circle ? BrushShape.Survey : BrushShape.Rectangle;
			player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe shape: {SizeText()}");
		}

		// Ignored in Survey, where the target position has no use.
		if (TargetKey.Value.IsDown() && !Survey.On(player))
		{
			TargetAtEnd.Value = !TargetAtEnd.Value;
			player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe target: {(TargetAtEnd.Value ? "near end" : "center")}");
		}

		// Acts on release, and only if the wheel wasn't turned during this hold (lookScrolled), so
		// holding the key to change the range doesn't also flip Look ahead off.
		if (LookAheadKey.Value.IsUp() && !lookScrolled && LookAheadApplies(heldTool))
		{
			LookAhead.Value = !LookAhead.Value;
			player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe look ahead/behind {(LookAhead.Value ? "on" : "off")}");
		}

		// Same release rule as above: after a hold with the wheel turned, Lumpy stays as the wheel
		// set it (on).
		if (LumpsKey.Value.IsUp() && !lumpsScrolled && LumpsApply(heldTool))
		{
			LumpsOn.Value = !LumpsOn.Value;
			player.Message(MessageHud.MessageType.TopLeft,
				LumpsOn.Value ? $"2ndHoe lumpiness on ({DescribeLumps()})" : "2ndHoe lumpiness off");
		}

		// Dress edges applies to every tool, so unlike the two toggles above there is no tool
		// check.
		if (DressKey.Value.IsUp() && !dressScrolled)
		{
			DressEdges.Value = !DressEdges.Value;
			player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe dress edges {(DressEdges.Value ? "on" : "off")}");
		}

		// Raise Ground cycles its own target, the other tools the shared height mode.
		if (HeightModeKey.Value.IsUp() && !stepScrolled && heldTool != Tool.Restore && !Survey.On(player))
		{
			// ModeFor reads a stored Paint Only as Aim, so pressing from there moves Raise Ground
			// on to Area, not back to Feet.
			if (heldTool == Tool.Raise)
			{
				RaiseMode.Value = ModeFor(Tool.Raise) == HeightMode.Feet ? HeightMode.Aim :
					ModeFor(Tool.Raise) == HeightMode.Aim ? HeightMode.Area : HeightMode.Feet;
			}
			else
			{
				// The shared mode cycles through four values, To Feet → To Aim → Area Average →
				// Paint Only → To Feet; Raise Ground's cycle above has no Paint Only.
				Mode.Value = Mode.Value == HeightMode.Feet ? HeightMode.Aim :
					Mode.Value == HeightMode.Aim ? HeightMode.Area :
					Mode.Value == HeightMode.Area ? HeightMode.PaintOnly : HeightMode.Feet;
			}

			// ModeFor(heldTool) reports the mode in effect for the tool in hand, which for Raise
			// Ground is its own target.
			player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe: {Describe(ModeFor(heldTool))}");
		}

		// a survey placed this frame goes to its own wheel count, not this one
		if (placed) return;

		// Wheel notches are taken only while a modifier is held, after the 0.08 s cooldown, and
		// never with the build menu open.
		if ((lengthHeld || widthHeld || stepHeld || dressHeld || lumpsHeld || lookHeld) && Time.time >= scrollReadyAt &&
			!Hud.IsPieceSelectionVisible())
		{
			var scroll = Input.GetAxis("Mouse ScrollWheel");
			// The dead zone ignores tiny axis noise, so a resting wheel neither changes a value
			// nor starts the cooldown.
			if (Mathf.Abs(scroll) > 0.001f)
			{
				scrollReadyAt = Time.time + 0.08f;
				// Only the direction counts, not how far the wheel moved, so each accepted notch
				// is exactly one step.
				var direction = scroll > 0f ? 1 : -1;
				// When several keys are held, the first branch wins: Dress, Lumpiness, Look ahead,
				// Length, Width, then Step.
				if (dressHeld)
				{
					dressScrolled = true;
					DressEdges.Value = true; // scrolling turns it on
					// Works in half metres and snaps to that grid. For example, 1.0 → 1.0·2 + 1 =
					// 3 → 1.5 m, and a hand-entered 1.2 → 2.4 + 1 = 3.4, rounded to 3 → 1.5.
					DressWidth.Value = Mathf.Clamp(Mathf.Round(DressWidth.Value * 2f + direction) / 2f, MinDress, MaxDress);
				}
				else if (lumpsHeld)
				{
					lumpsScrolled = true;
					LumpsOn.Value = true; // scrolling turns it on
					// Snaps to 0.05 m: 0.5 → 10 + 1 = 11 → 0.55 m; a file value of 0.52 → 11.4
					// rounds to 11 → 0.55. It clamps at 0.05..2.
					Lumpiness.Value = Mathf.Clamp(Mathf.Round(Lumpiness.Value * 20f + direction) / 20f, MinLumps, MaxLumps);
				}
				else if (lookHeld)
				{
					lookScrolled = true;
					LookAhead.Value = true; // scrolling turns it on
					// The half-length grid works the same as Dress width: 1.0 scrolled down → 2 −
					// 1 = 1 → 0.5, the lowest allowed.
					LookAheadRange.Value = Mathf.Clamp(Mathf.Round(LookAheadRange.Value * 2f + direction) / 2f,
						MinLookRange, MaxLookRange);
				}
				else if (lengthHeld) Length.Value = Mathf.Clamp(Length.Value + direction, MinLength, MaxLength);
				else if (widthHeld) Width.Value = Mathf.Clamp(Width.Value + direction, MinWidth, MaxWidth);
				else
				{
					stepScrolled = true;
					// Raise Ground keeps the sign, so scrolling down goes through 0 into lowering.
					// Other tools scroll the magnitude. For example, Step −0.5 with Level Ground:
					// 0.5·10 − 1 = 4 → 0.4, clamped to 0..2, so the stored sign is lost. With
					// Raise Ground, −0.5 → −0.6.
					var signedMode = heldTool == Tool.Raise;
					var current = signedMode ? Step.Value : Mathf.Abs(Step.Value);
					Step.Value = Mathf.Clamp(Mathf.Round(current * 10f + direction) / 10f, signedMode ? MinRaise : 0f, MaxRaise);
				}
			}
		}
	}

	/// <summary>
	/// Any value other than Drops or Off, which is NoDrops, shows as "No Drops".
	/// </summary>
	internal static string ClearName(ClearMode mode) => mode switch
	{
		ClearMode.Drops => "Drops",
		ClearMode.Off => "Off",
		_ => "No Drops"
	};

	/// <summary>
	/// A Circle's radius is Length, so only Length appears in its text. The default arm covers
	/// Rectangle.
	/// </summary>
	internal static string SizeText()
	{
		return Brush.Value switch
		{
			BrushShape.Survey => "survey",
			BrushShape.Circle => $"circle, radius {Length.Value} m",
			_ => $"{Width.Value} x {Length.Value} m"
		};
	}

	// The mode in effect right now: Raise Ground never paints, so Paint only falls back to Aim for it.
	internal static HeightMode ModeFor(Tool tool)
	{
		// Every tool other than Raise Ground, including Restore and None, reports the shared
		// Height mode.
		if (tool != Tool.Raise) return Mode.Value;
		// For example, a config file with Raise target set to PaintOnly makes Raise Ground act To
		// Aim, and the window shows To Aim.
		return RaiseMode.Value == HeightMode.PaintOnly ? HeightMode.Aim : RaiseMode.Value;
	}

	// Level Ground and Raise Ground use [General] Step.
	internal static bool StepApplies(Tool tool) => tool is Tool.Level or Tool.Raise;

	// The height lock is for the same tools as Step.
	internal static bool HeightLockApplies(Tool tool) => StepApplies(tool);

	// "full" when a click goes all the way, otherwise how far it moves.
	internal static string DescribeStep(Tool tool)
	{
		// Below 0.001 m counts as zero, meaning "full": the click goes all the way to the target.
		var step = Step.Value;
		// Level Ground ignores the sign, so Step −0.5 reads "0.5 m" here, while Raise Ground would
		// read "−0.5 m".
		if (tool == Tool.Level) return Mathf.Abs(step) < 0.001f ? "full" : $"{Mathf.Abs(step):0.0} m";
		if (Mathf.Abs(step) < 0.001f) return "full";
		// The negative case prints the minus sign before the negated value, so the number is
		// formatted as a positive.
		return step > 0f ? $"+{step:0.0} m" : $"−{-step:0.0} m";
	}

	// Clears the height lock, or sets it to the height the current preview aims for (Level Ground and
	// Raise Ground only).
	private static void ToggleHeightLock(Player player, Tool tool)
	{
		// Clearing comes first and doesn't check the tool, so a lock set with Level Ground can be
		// cleared with any hoe mode.
		if (Shape.LockedHeight.HasValue)
		{
			Shape.LockedHeight = null;
			player.Message(MessageHud.MessageType.TopLeft, "2ndHoe height lock off");
			return;
		}
		// A lock needs a current preview to read a height from. Without one, or with a tool other
		// than Level or Raise Ground, the same message is shown.
		if (!HeightLockApplies(tool) || Preview.Current == null)
		{
			player.Message(MessageHud.MessageType.TopLeft, "2ndHoe height lock: Level Ground and Raise Ground only");
			return;
		}
		// Locks the height this click would aim for now, from the preview, so later clicks reuse
		// it wherever the player stands or aims.
		Shape.LockedHeight = Preview.Current.NaturalY;
		player.Message(MessageHud.MessageType.TopLeft,
			$"2ndHoe height locked at {Shape.LockedHeight.Value:0.0} m");
	}

	// Level Ground, Pathen and Paved Road can be lumpy; Raise Ground can't.
	internal static bool LumpsApply(Tool tool) => tool is Tool.Level or Tool.Path or Tool.Pave;

	// Whether the next click of this tool is actually lumpy (Lumpy on, and a tool Lumpy applies to).
	internal static bool LumpsActive(Tool tool) => LumpsOn.Value && LumpsApply(tool);

	// Look ahead is for Pathen and Paved Road only.
	internal static bool LookAheadApplies(Tool tool) => tool is Tool.Path or Tool.Pave;

	// "0.50 m" up and down, or "flat" for a Lumpiness at zero (so the window, the chat message and the key
	// notice all agree).
	internal static string DescribeLumps()
	{
		// Anything below 0.001 m counts as flat. The same text is used by the key message here and
		// elsewhere, so all displays agree.
		return Lumpiness.Value < 0.001f ? "flat" : $"{Lumpiness.Value:0.00} m";
	}

	// "To Feet", "To Aim", "Area Average" or "Paint Only", for the window and messages.
	internal static string HeightName(HeightMode mode) => mode switch
	{
		HeightMode.PaintOnly => "Paint Only",
		HeightMode.Area => "Area Average",
		HeightMode.Aim => "To Aim",
		_ => "To Feet"
	};

	/// <summary>
	/// Lower-case twin of HeightName for inline messages. Its default arm likewise covers To Feet.
	/// </summary>
	internal static string Describe(HeightMode mode) => mode switch
	{
		HeightMode.PaintOnly => "paint only",
		HeightMode.Area => "area average",
		HeightMode.Aim => "to aim",
		_ => "to feet"
	};

	/// <summary>
	/// Unity may call OnGUI several times a frame, once per GUI event; each call hands drawing to
	/// HoeWindow.Draw.
	/// </summary>
	private void OnGUI() => HoeWindow.Draw();
}
