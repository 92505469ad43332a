/*
 * Builds a tool overlay each frame in two steps. Draw first checks whether it should show, then
 * turns the plugin's settings and the tool state into strings and Action entries held in static
 * fields, and hands Contents to GUILayout.Window. Contents runs as the window's callback and reads
 * those fields back. It places each action on the keypad cell that matches its key, puts the rest
 * in rows of three, and lays out the undo, height lock and camera lines beneath. Styles and their
 * textures are built once and reused, and the height measured at repaint is kept so the next frame
 * can keep the window on screen.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SecondHoe;

// The overlay that shows which key changes which setting, what an action does to the ground, and the
// size of the area it works on. It is drawn with Unity's IMGUI at a fixed width, and its height comes from
// Unity's layout pass.
static class HoeWindow
{
	/// <summary>
	/// The content width is this less both paddings, 360 − 2 × 12 = 336, the figure Contents
	/// divides into three cells.
	/// </summary>
	const float Width = 360f;
	const float Padding = 12f;
	/// <summary>
	/// GUILayout.Window tells windows apart by this id, so it has to stay the same from one call to
	/// the next.
	/// </summary>
	const int WindowId = 185358;

	/// <summary>
	/// All styles are built together by Styles; box being null means none of them exist yet.
	/// </summary>
	static GUIStyle box;
	static GUIStyle slot;
	static GUIStyle title;
	static GUIStyle value;
	static GUIStyle sizeStyle;
	static GUIStyle key;
	static GUIStyle keyDim;
	static GUIStyle dim;
	static GUIStyle on;
	static GUIStyle cell;
	static GUIStyle cellOn;
	static GUIStyle cellDim;
	static GUIStyle label;
	static GUIStyle labelDim;
	/// <summary>
	/// One keyed cell: the binding, its value drawn in Style, an optional smaller Label under it,
	/// and Active, which dims the key and label when false.
	/// </summary>
	struct Action
	{
		internal KeyboardShortcut Shortcut;
		internal string Text;
		internal string Label;
		internal GUIStyle Style;
		internal bool Active;
	}
	/// <summary>
	/// A value with the key that changes it drawn beneath; a Style of dim also dims the key.
	/// </summary>
	struct Line
	{
		internal string Text;
		internal string Key;
		internal GUIStyle Style;
	}
	/// <summary>
	/// Refilled by every Draw in the order of its Add calls; that order decides which action keeps
	/// a keypad cell when two share a key, and the order of the rows below.
	/// </summary>
	static readonly List<Action> Actions = [];
	// lines drawn at full width under the rest
	static readonly List<Line> Wide = [];
	// the three lines side by side under the keypad
	static Line undoLine;
	static Line heightLockLine;
	static Line cameraLine;
	/// <summary>
	/// Height from the last repaint, used by Draw to keep the bottom edge on screen; zero until the
	/// first repaint.
	/// </summary>
	static float lastHeight;
	static string heading;
	static string gradeLine;
	static string forecastLine;
	// the numeric keypad, row by row
	readonly static KeyCode[,] PadKeys = {
		{ KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9 },
		{ KeyCode.Keypad4, KeyCode.Keypad5, KeyCode.Keypad6 },
		{ KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3 },
		{ KeyCode.Keypad0, KeyCode.Keypad0, KeyCode.KeypadEnter },
		{ KeyCode.Keypad0, KeyCode.KeypadPeriod, KeyCode.None }
	};
	/// <summary>
	/// Keypad0 sits at [3,0], [3,1] and [4,0] to draw the wide zero key, but PadCell only ever
	/// returns the first, so the other two always show as empty. The KeyCode.None corner never gets
	/// an action, since unbound keys are never added, and shows "unbound".
	/// </summary>
	const int PadRows = 5;
	/// <summary>
	/// Rebuilt by each Contents call; null marks a keypad cell with no action.
	/// </summary>
	readonly static Action?[,] Pad = new Action?[PadRows, 3];
	/// <summary>
	/// Actions whose key is off the keypad, carries a modifier, or whose cell is already taken.
	/// </summary>
	readonly static List<Action> Other = [];
	const float SlotGap = 4f;
	/// <summary>
	/// Tall enough for a key line, a value that may wrap and a label, so every cell lines up.
	/// </summary>
	const float SlotHeight = 58f;
	/// <summary>
	/// Worked out in Draw and drawn by Contents at the top right.
	/// </summary>
	static string sizeText;
	static string sizeKeys;

	/// <summary>
	/// A one-pixel texture of one colour, which the box style stretches over the whole window;
	/// HideAndDontSave keeps Unity from unloading it with a scene or saving it.
	/// </summary>
	static Texture2D Solid(Color color)
	{
		Texture2D texture = new(1, 1) { hideFlags = HideFlags.HideAndDontSave };
		texture.SetPixel(0, 0, color);
		texture.Apply();
		return texture;
	}

	/// <summary>
	/// The styles copy GUI.skin, so they are made from Draw on first use rather than when the class
	/// loads; box doubles as the flag that they exist.
	/// </summary>
	static void Styles()
	{
		if (box != null) return;
		box = new GUIStyle(GUI.skin.box)
		{
			padding = new RectOffset((int)Padding, (int)Padding, 10, 10)
		};
		box.normal.background = Solid(new Color(0.08f, 0.07f, 0.06f, 0.82f));

		// the key and its label on one button, with the button sized by the window rather than by its text
		slot = new GUIStyle
		{
			border = new RectOffset(6, 6, 6, 6),
			padding = new RectOffset(2, 2, 5, 3),
			margin = new RectOffset(2, 2, 2, 2)
		};
		// The 6-pixel border matches the rounded corners of the 16-pixel texture, so Unity
		// stretches only the middle and the corners keep their shape.
		slot.normal.background = RoundedBox(new Color(0.55f, 0.47f, 0.33f, 0.9f), new Color(1f, 1f, 1f, 0.03f));

		title = new GUIStyle(GUI.skin.label)
		{
			fontSize = 16,
			wordWrap = false,
			fontStyle = FontStyle.Bold
		};
		title.normal.textColor = new Color(1f, 0.82f, 0.45f);

		value = new GUIStyle(GUI.skin.label)
		{
			fontSize = 14,
			alignment = TextAnchor.UpperCenter
		};
		value.normal.textColor = Color.white;

		// Key names wrap inside a narrow cell and take the heading's gold; keyDim is the same
		// style with a duller colour.
		key = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, alignment = TextAnchor.UpperCenter, padding = new RectOffset(0, 0, 0, 0) };
		key.normal.textColor = title.normal.textColor;
		keyDim = new GUIStyle(key);
		keyDim.normal.textColor = new Color(0.6f, 0.5f, 0.32f);

		dim = new GUIStyle(value);
		dim.normal.textColor = new Color(0.6f, 0.6f, 0.58f);

		on = new GUIStyle(value);
		on.normal.textColor = new Color(0.45f, 0.9f, 0.45f);

		// a cell's value may wrap over two lines
		cell = new GUIStyle(value) { fontSize = 13, wordWrap = true, padding = new RectOffset(0, 0, 0, 0) };
		cellOn = new GUIStyle(cell);
		cellOn.normal.textColor = on.normal.textColor;
		cellDim = new GUIStyle(cell);
		cellDim.normal.textColor = dim.normal.textColor;

		// the smaller line under a cell's value
		label = new GUIStyle(cell) { fontSize = 11 };
		label.normal.textColor = new Color(0.8f, 0.8f, 0.78f);
		// the size keys stay on one line
		sizeStyle = new GUIStyle(label) { wordWrap = false };
		labelDim = new GUIStyle(label);
		labelDim.normal.textColor = new Color(0.5f, 0.5f, 0.48f);
	}

	// Shorter names for the keypad, the mouse buttons and the modifier keys.
	internal static string KeyName(KeyCode code)
	{
		string name = code.ToString();
		// "Keypad" has six letters, so Substring(6) leaves the rest of the name: Keypad7 gives
		// "Num 7", KeypadPlus "Num +", KeypadEnter "Num Enter".
		if (name.StartsWith("Keypad")) return "Num " + name.Substring(6).Replace("Plus", "+").Replace("Minus", "-").Replace("Multiply", "*").Replace("Divide", "/").Replace("Period", ".");
		return code switch
		{
			KeyCode.Mouse0 => "Left click",
			KeyCode.Mouse1 => "Right click",
			KeyCode.Mouse2 => "Middle mouse",
			KeyCode.LeftControl => "L Ctrl",
			KeyCode.RightControl => "R Ctrl",
			KeyCode.LeftAlt => "L Alt",
			KeyCode.RightAlt => "R Alt",
			KeyCode.LeftShift => "L Shift",
			KeyCode.RightShift => "R Shift",
			KeyCode.None => "unbound",
			_ => name
		};
	}

	// A binding as its modifiers and its main key, joined by " + ".
	internal static string KeyName(KeyboardShortcut shortcut)
	{
		// An unbound main key hides its modifiers too, so a shortcut with modifiers but no main
		// key still reads "unbound".
		if (shortcut.MainKey == KeyCode.None) return "unbound";
		List<string> parts = [];
		// Modifiers come first, in the order the shortcut holds them; LeftControl with Keypad5
		// gives "L Ctrl + Num 5".
		foreach (KeyCode modifier in shortcut.Modifiers) parts.Add(KeyName(modifier));
		parts.Add(KeyName(shortcut.MainKey));
		return string.Join(" + ", parts);
	}

	internal static void Draw()
	{
		if (!Plugin.Active || !Plugin.ShowWindow.Value) return;
		Player player = Player.m_localPlayer;
		// The window also hides while the hoe is put away or a build picker, inventory or menu is
		// open; the stored strings then stay as they were.
		if (!player || !Shape.HoeOut(player) || Hud.IsPieceSelectionVisible() || InventoryGui.IsVisible() || Menu.IsVisible()) return;
		Styles();

		Tool tool = Shape.Tool(player);
		Shape shape = Preview.Current;
		bool circle = Plugin.Brush.Value == BrushShape.Circle;
		bool survey = Survey.On(player);
		Wide.Clear();
		// A circle with Length 4 reads "radius 4 m"; a rectangle of Width 3 and Length 6 reads "3
		// x 6 m".
		sizeText = circle ? $"radius {Plugin.Length.Value} m" : $"{Plugin.Width.Value} x {Plugin.Length.Value} m";
		if (survey)
		{
			// while surveying, only the path and pave tools show a width: that of the pins they make
			sizeText = tool == Tool.Path || tool == Tool.Pave ? $"new pins {Plugin.Width.Value} m wide" : "survey";
		}
		// Only the length modifier is named here, because a circle's size is its length alone.
		string circled = $"{KeyName(Plugin.LengthModifier.Value)} + wheel";
		// While surveying, only path and pave name a key, the width one; other survey tools leave
		// this line blank.
		sizeKeys = survey
			? tool == Tool.Path || tool == Tool.Pave ? $"{KeyName(Plugin.WidthModifier.Value)} + wheel" : ""
			: circle
				? circled
				: $"{KeyName(Plugin.WidthModifier.Value)} / {KeyName(Plugin.LengthModifier.Value)} + wheel";

		// Rebuilt every frame from current settings, so a changed binding or value shows at once;
		// Toggle and Selection both pass through Add, which drops unbound keys.
		Actions.Clear();
		// Preview reads green unless its mode is Off, and is dimmed when no tool is picked.
		Selection(Plugin.PreviewKey.Value, Plugin.PreviewMode.Value.ToString(), "Preview", tool != Tool.None, Plugin.PreviewMode.Value == PreviewMode.Off);
		Toggle(Plugin.LockKey.Value, "Lock Area", AreaLock.Locked, tool != Tool.None && !survey);
		Selection(Plugin.ClearKey.Value, Plugin.ClearName(Plugin.Clear.Value), "Clear Area", tool != Tool.Restore && tool != Tool.None, Plugin.Clear.Value == ClearMode.Off);
		// Mode is always active and turns green once a tool is picked.
		Add(Plugin.ToggleKey.Value, tool == Tool.None ? "None" : ToolName(tool), "Mode", tool == Tool.None ? cell : cellOn, true);
		if (survey)
		{
			// While surveying, the height key shows the step instead of the target; off is false,
			// so it is green whenever the step applies.
			Selection(Plugin.HeightModeKey.Value, Plugin.DescribeStep(tool), "Step (hold + wheel)", Plugin.StepApplies(tool), false);
		}
		else
		{
			// Outside a survey it shows the height mode for the tool, with the step added to the
			// label when one applies.
			Selection(Plugin.HeightModeKey.Value, Plugin.HeightName(Plugin.ModeFor(tool)),
				Plugin.StepApplies(tool) ? "Target · " + Plugin.DescribeStep(tool) : "Target",
				tool != Tool.Restore && tool != Tool.None && !survey);
		}
		// The width shows one decimal at most: 2.0 reads "2 m wide", 1.5 reads "1.5 m wide".
		Toggle(Plugin.DressKey.Value, "Dress Edges", Plugin.DressEdges.Value, tool != Tool.Restore, $"{Plugin.DressWidth.Value:0.#} m wide");
		// The reach scales with length: Length 6 and a range of 0.5 read "±3 m".
		Toggle(Plugin.LookAheadKey.Value, "Look Ahead", Plugin.LookAhead.Value, Plugin.LookAheadApplies(tool), $"±{Plugin.Length.Value * Plugin.LookAheadRange.Value:0.#} m");
		Toggle(Plugin.LumpsKey.Value, "Lumpiness", Plugin.LumpsOn.Value, Plugin.LumpsApply(tool), $"{Plugin.Lumpiness.Value:0.00} m");
		Selection(Plugin.ShapeKey.Value, Plugin.Brush.Value.ToString(), "Shape", true);

		// a survey's apply and its pin removal each want a second press, and show the time left for it
		bool applyWaiting = survey && Survey.Waiting == Survey.Pending.Apply;
		bool destroyWaiting = survey && Survey.Waiting == Survey.Pending.Destroy;
		// Outside a survey both cells stay dimmed and inactive; while one waits for its second
		// press, the cell turns green and counts down the seconds left, shown to whole seconds.
		Add(Plugin.ApplyKey.Value, applyWaiting ? "Press Again" : "Apply", applyWaiting ? $"{Survey.WaitLeft:0} s" : "Press twice", survey ? (applyWaiting ? cellOn : cell) : cellDim, survey);
		Add(Plugin.DestroyPinsKey.Value, destroyWaiting ? "Press Again" : "Destroy Pins", destroyWaiting ? $"{Survey.WaitLeft:0} s" : "Press twice", survey ? (destroyWaiting ? cellOn : cell) : cellDim, survey);
		// The anchor applies only outside a survey.
		Selection(Plugin.TargetKey.Value, Plugin.TargetAtEnd.Value ? "Near End" : "Center", "Anchor", !survey);
		// the lines under the keypad: a value with the key that changes it underneath
		undoLine = new Line { Text = Undo.Recording ? $"Undo: {Undo.Count} of {Plugin.UndoHistory.Value}" : "Undo: off", Key = $"{KeyName(Plugin.UndoModifier.Value)} + click", Style = Undo.Count > 0 ? value : dim };
		// The height lock is dimmed for tools it does not apply to and for shapes that only paint;
		// before there is a shape, only the tool decides.
		bool lockApplies = Plugin.HeightLockApplies(tool) && (shape == null || !shape.PaintOnly);
		// A set lock shows its height to one decimal in green, such as "Locked 31.4 m".
		heightLockLine = new Line { Text = Shape.LockedHeight is { } locked ? $"Locked {locked:0.0} m" : "Height Lock", Key = $"{KeyName(Plugin.HeightLockModifier.Value)} + click", Style = !lockApplies ? dim : (Shape.LockedHeight is not null ? on : value) };
		// Dimmed when Compat.FreeCamera is false; green while camera facing is on.
		cameraLine = new Line { Text = "Camera facing", Key = KeyName(Plugin.CameraFacingKey.Value), Style = !Compat.FreeCamera ? dim : (Patches.CameraFacing ? on : value) };

		// Until a tool is picked, the heading asks for one.
		heading = tool == Tool.None ? "2ndHoe: pick a hoe tool" : $"2ndHoe: {ToolName(tool)}";
		// Survey status comes first; with no tool or no shape there is no line at all, and
		// Contents then skips it.
		string description = survey ? Survey.Status(tool)
			: shape == null || tool == Tool.None ? null
			: tool == Tool.Restore ? "restores the area"
			: shape.Describe();
		// The position is a percentage of the screen, clamped to 0–100: WindowX 50 on a 1920-pixel
		// screen gives x = 960.
		float x = Screen.width * Mathf.Clamp01(Plugin.WindowX.Value / 100f);
		float y = Screen.height * Mathf.Clamp01(Plugin.WindowY.Value / 100f);
		// The position is then pulled back so the window fits, so on that screen x never passes
		// 1920 − 360 = 1560; before the first repaint lastHeight is zero, so the bottom edge is
		// not yet kept in.
		x = Mathf.Min(x, Screen.width - Width);
		y = Mathf.Min(y, Screen.height - lastHeight);

		// Contents reads only these fields, so they must be set before GUILayout.Window runs it.
		// the line under the heading says what the shape does; while surveying it also carries the survey's
		// note and, unless the preview is off, how deep the work digs and fills
		gradeLine = description;
		Terrain.Forecast forecast = Preview.Forecast;
		if (survey)
		{
			// The survey's own note is shown in place of the shape's description; the dig and fill
			// depths are added only when a forecast exists and the preview is on.
			gradeLine = description + "\n" + (Survey.PreviewNote != "" ? Survey.PreviewNote : (shape != null ? shape.Describe() : "")) + (forecast != null && Plugin.PreviewMode.Value != PreviewMode.Off ? $" · digs {forecast.MaxCut:0.00} m · fills {forecast.MaxFill:0.00} m" : "");
		}
		// Outside a survey this shows no line without a tool, "preview off", a blank line while
		// there is no forecast, or the depths, such as "digs 0.40 m · fills 1.25 m · 3 at height
		// limit" when three points were capped.
		forecastLine = survey ? Survey.Hint()
			: tool == Tool.None ? null
			: Plugin.PreviewMode.Value == PreviewMode.Off ? "preview off"
			: forecast == null ? ""
			: $"digs {forecast.MaxCut:0.00} m · fills {forecast.MaxFill:0.00} m" + (forecast.Capped > 0 ? $" · {forecast.Capped} at height limit" : "");

		// A height of 0 lets the layout size the window; GUILayout.Window runs Contents for each
		// GUI event and returns the rect it used.
		Rect rect = GUILayout.Window(WindowId, new Rect(x, y, Width, 0f), Contents, GUIContent.none, box, GUILayout.Width(Width));
		// The height is only taken on repaint, after layout has measured the content.
		if (Event.current.type == EventType.Repaint) lastHeight = rect.height;
	}

	// an unbound key gets no cell
	static void Add(KeyboardShortcut shortcut, string text, string label, GUIStyle style, bool active)
	{
		if (shortcut.MainKey == KeyCode.None) return;
		Actions.Add(new Action { Shortcut = shortcut, Text = text, Label = label, Style = style, Active = active });
	}

	/// <summary>
	/// Dimmed when inactive, green when on, plain when off; the label defaults to none.
	/// </summary>
	static void Toggle(KeyboardShortcut shortcut, string name, bool isOn, bool active, string label = null)
	{
		Add(shortcut, name, label, !active ? cellDim : isOn ? cellOn : cell, active);
	}

	/// <summary>
	/// Dimmed when inactive, plain on its off choice, green on any other.
	/// </summary>
	static void Selection(KeyboardShortcut shortcut, string choice, string name, bool active, bool off = false)
	{
		Add(shortcut, choice, name, !active ? cellDim : off ? cell : cellOn, active);
	}

	// Where a key sits on the numeric keypad, if it does. A modified key (Alt+Keypad1) is left off the keypad;
	// it would otherwise show a number that was never pressed.
	static bool PadCell(KeyboardShortcut shortcut, out int row, out int col)
	{
		// The outs need a value on every path, but only a true return makes them meaningful.
		row = col = 0;
		// Any modifier at all sends the action to the rows below the keypad.
		if (shortcut.Modifiers.GetEnumerator().MoveNext()) return false;
		// The scan stops at the first match, so Keypad0 always maps to row 3, column 0.
		for (row = 0; row < PadRows; row++)
		for (col = 0; col < 3; col++)
		{
			if (PadKeys[row, col] == shortcut.MainKey) return true;
		}
		return false;
	}

	static void Contents(int id)
	{
		// The heading sits on the left and the size with its keys on the right, pushed apart by
		// the flexible space.
		GUILayout.BeginHorizontal();
		GUILayout.Label(heading, title);
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.Label(sizeText, value);
		// the keys that change the size, under it
		GUILayout.Label(sizeKeys, sizeStyle);
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		if (gradeLine != null) GUILayout.Label(gradeLine, value);
		if (forecastLine != null) GUILayout.Label(forecastLine, label);

		// 336 is Width less both paddings, giving three cells of 112.
		float cellWidth = 336f / 3f;
		// the keypad first, in the shape it is printed in; whatever does not fit it follows as rows of three
		System.Array.Clear(Pad, 0, Pad.Length);
		Other.Clear();
		foreach (Action action in Actions)
		{
			// The first action on a keypad key takes its cell; a later one with the same key goes
			// to the rows below, so both stay visible.
			if (PadCell(action.Shortcut, out int row, out int col) && Pad[row, col] == null) Pad[row, col] = action;
			else Other.Add(action);
		}
		for (int row = 0; row < PadRows; row++)
		{
			GUILayout.BeginHorizontal();
			// Empty cells still draw, with the key name from PadKeys, so the grid keeps its shape.
			for (int col = 0; col < 3; col++) Cell(Pad[row, col], KeyName(PadKeys[row, col]), cellWidth);
			GUILayout.EndHorizontal();
		}
		// Leftovers fill rows of three and the last row may be short: seven leftovers give rows of
		// 3, 3 and 1.
		for (int i = 0; i < Other.Count; i += 3)
		{
			GUILayout.BeginHorizontal();
			for (int j = 0; j < 3 && i + j < Other.Count; j++) Cell(Other[i + j], null, cellWidth);
			GUILayout.EndHorizontal();
		}

		GUILayout.Space(SlotGap);
		GUILayout.BeginHorizontal();
		Entry(undoLine, cellWidth);
		Entry(heightLockLine, cellWidth);
		Entry(cameraLine, cellWidth);
		GUILayout.EndHorizontal();
		if (Wide.Count > 0) GUILayout.Space(SlotGap);
		foreach (Line line in Wide) Entry(line, 336f);
	}

	// One line under the keypad, with its key underneath it, at the given width.
	static void Entry(Line line, float width)
	{
		GUILayout.BeginVertical(GUILayout.Width(width));
		GUILayout.Label(line.Text, line.Style);
		// The key is dimmed only when the line's style is the dim instance itself, compared by
		// reference.
		GUILayout.Label(line.Key, ReferenceEquals(line.Style, dim) ? keyDim : key);
		GUILayout.EndVertical();
	}

	// `keyName` is what an empty cell shows: the keypad key it stands for
	static void Cell(Action? action, string keyName, float width)
	{
		// Each cell is its width less SlotGap, 112 − 4 = 108, and a fixed 58 high, so cells line
		// up whatever their text.
		GUILayout.BeginVertical(slot, GUILayout.Width(width - SlotGap), GUILayout.Height(SlotHeight));
		if (action.HasValue)
		{
			Action a = action.Value;
			GUILayout.Label(KeyName(a.Shortcut), a.Active ? key : keyDim);
			GUILayout.Label(a.Text, a.Style);
			// A null label leaves a gap under the value, since the slot height is fixed.
			if (a.Label != null) GUILayout.Label(a.Label, a.Active ? label : labelDim);
		}
		else
		{
			GUILayout.Label(keyName, keyDim);
		}
		GUILayout.EndVertical();
	}

	// A small rounded box: a faint fill inside a coloured rim, transparent past the rounded corners.
	static Texture2D RoundedBox(Color edge, Color fill)
	{
		// 16 × 16 pixels, with the square from 5 to 11 treated as flat interior; distance is
		// measured to that square, which rounds only the corners.
		const int size = 16;
		Texture2D texture = new(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
		for (int y = 0; y < size; y++)
		for (int x = 0; x < size; x++)
		{
			// Clamping finds the nearest point of the interior square: inside it d is 0, beside a
			// side d is straight across, and at a corner it runs diagonally.
			float cx = Mathf.Clamp(x + 0.5f, 5f, 11f);
			float cy = Mathf.Clamp(y + 0.5f, 5f, 11f);
			float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
			// Pixels fade out between d = 4.5 and 5.5; corner pixel (0,0) has d ≈ 6.4 and is fully
			// clear.
			float outside = Mathf.Clamp01(d - 4.5f);
			// The rim peaks at d = 3.75 and reaches zero 1.5 either side; pixel (0,8) has d = 4.5,
			// so rim 0.75, mostly edge colour and fully opaque.
			float rim = Mathf.Clamp01(1.5f - Mathf.Abs(d - 3.75f));
			Color c = Color.Lerp(fill, edge, rim);
			// Only alpha is cut, so the rounded-off corners keep their colour but vanish.
			c.a *= 1f - outside;
			texture.SetPixel(x, y, c);
		}
		texture.Apply();
		return texture;
	}

	// The name the window shows for a tool.
	internal static string ToolName(Tool tool) => tool switch
	{
		Tool.Level => "Level Ground",
		Tool.Raise => "Raise Ground",
		Tool.Path => "Pathen",
		Tool.Pave => "Paved Road",
		Tool.Restore => "Remove Mods",
		_ => tool.ToString()
	};
}
