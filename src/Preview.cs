/*
 * Each frame LateUpdate asks Shape for the ghost's plot and tool, draws the plot's outline, centre
 * axis and dress guides as ground-hugging lines, then calls UpdateGrid. UpdateGrid throttles
 * itself with a timer and the Signature hash, then asks Terrain.Preview for a forecast and
 * publishes it through the static Forecast. It also refreshes the clear boxes and grass
 * suppression, then either hands the forecast to TerrainGhost or builds its own line or triangle
 * mesh from the forecast points. The statics current and currentTool carry the plot between these
 * steps, so OnGround, DressEdge and Signature only work after LateUpdate has set them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SecondHoe;

// The in-world preview: an outline of what the tool will change and a grid of
// points colored by how much earth it will move before committing.
internal sealed class Preview : MonoBehaviour
{
  /// <summary>
  /// Height added above the sampled ground so the outline, axis, rings and guide lines sit just
  /// over the terrain.
  /// </summary>
  private const float Lift = 0.08f;
  /// <summary>
  /// Sample spacing in world units along drawn lines; a plot 3 units long gets CeilToInt(3 / 0.5) =
  /// 6 segments per long edge.
  /// </summary>
  private const float Step = 0.5f;
  /// <summary>
  /// Minimum seconds between forecast rebuilds in UpdateGrid.
  /// </summary>
  private const float RefreshTime = 0.2f;
  private const float GridLift = 0.05f;
  /// <summary>
  /// Changes smaller than this in absolute size count as unchanged ground and are drawn in
  /// SameColor.
  /// </summary>
  private const float Unchanged = 0.05f;
  /// <summary>
  /// Change size at which the cut or fill colour reaches full strength.
  /// </summary>
  private const float FullColourAt = 1f;
  /// <summary>
  /// Surface-mode alpha for ground that changes; the next constant is the alpha for ground that
  /// stays the same.
  /// </summary>
  private const float SurfaceAlpha = 0.5f;
  private const float SurfaceSameAlpha = 0.3f;

  /// <summary>
  /// outline loops around the plot, axis runs down its centre, and the two dress lines are the
  /// guides beside it.
  /// </summary>
  private LineRenderer outline, axis, dressLeft, dressRight;

  private MeshFilter gridFilter;
  private MeshRenderer gridRenderer;
  private Mesh gridMesh;
  /// <summary>
  /// Time.time before which UpdateGrid skips rebuilding while a forecast exists or after a failed
  /// prediction; zero lets the next call through.
  /// </summary>
  private static float nextRefresh;
  private static bool failed;

  /// <summary>
  /// Part of the Signature hash, so changing it makes the next rebuild go ahead even when the plot
  /// has not moved.
  /// </summary>
  internal static int TerrainVersion;
  /// <summary>
  /// Hash of the inputs behind the current Forecast; zero never matches, because Signature maps a
  /// zero hash to 1.
  /// </summary>
  private static int lastSig;
  /// <summary>
  /// Mode used for the last build, so switching preview mode rebuilds even with an unchanged
  /// signature.
  /// </summary>
  private static PreviewMode lastMode;

  private static readonly Color FlatColor = new Color(1f, 1f, 1f, 0.9f);
  private static readonly Color HillColor = new Color(0.45f, 1f, 0.45f, 0.9f);
  private static readonly Color AcrossColor = new Color(1f, 0.85f, 0.3f, 0.9f);
  private static readonly Color RestoreColor = new Color(0.4f, 0.75f, 1f, 0.9f);

  /// <summary>
  /// Plot previewed this frame, or null when nothing is shown; LateUpdate resets it every frame
  /// before anything reads it.
  /// </summary>
  private static Shape current;
  private static Tool currentTool;

  internal static Shape Current => current;
  /// <summary>
  /// Latest forecast, null whenever the preview is off, not engaged, or the last prediction threw.
  /// </summary>
  internal static Terrain.Forecast Forecast { get; private set; }

  // Forces the next frame to rebuild the forecast.
  internal static void Redraw()
  {
    nextRefresh = 0f;
    // Zeroing the signature as well as the timer makes the next UpdateGrid pass both of its
    // early-return checks.
    lastSig = 0;
  }

  // A hash of everything the forecast depends on, so it is only rebuilt on change.
  private static int Signature()
  {
    // Multiply-by-31-and-add hash; int arithmetic wraps on overflow in C#'s default unchecked
    // context, which is harmless here.
    var h = 17;
    void Add(int v) => h = h * 31 + v;
    // Floats are quantised to hundredths, so 1.231 and 1.234 both become 123 and such tiny moves
    // do not trigger a rebuild.
    void F(float v) => Add(Mathf.RoundToInt(v * 100f));

    var shape = current;
    Add((int)currentTool);
    Add(TerrainVersion);
    F(shape.Center.x);
    F(shape.Center.z);
    F(shape.Forward.x);
    F(shape.Forward.z);
    F(shape.HalfWidth);
    F(shape.HalfLength);
    F(shape.AnchorY);
    F(shape.Slope);
    // Sampling the target height at both ends and the middle catches changes in the plot's height
    // profile.
    F(shape.Target(-shape.HalfLength));
    F(shape.Target(0f));
    F(shape.Target(shape.HalfLength));
    Add(shape.Circle ? 1 : 0);
    Add(shape.PaintOnly ? 1 : 0);
    Add((int)shape.Mode);
    Add(shape.Field != null ? shape.Field.Sig : 0);
    F(Plugin.Step.Value);
    Add(Plugin.LumpsOn.Value ? 1 : 0);
    F(Plugin.Lumpiness.Value);
    Add(Plugin.DressEdges.Value ? 1 : 0);
    F(Plugin.DressWidth.Value);
    F(Plugin.EdgeBlend.Value);
    Add((int)Plugin.Clear.Value);
    Add(Plugin.Width.Value);
    Add(Plugin.LookAhead.Value ? 1 : 0);
    F(Plugin.LookAheadRange.Value);
    Add((int)Plugin.TrimMaterial.Value);
    // Zero is kept as the 'no signature yet' value used by Redraw, so a hash that lands on zero is
    // reported as 1.
    return h != 0 ? h : 1;
  }

  /// <summary>
  /// Creates a child line with its own overlay material; it starts disabled until LateUpdate fills
  /// and enables it.
  /// </summary>
  private LineRenderer Line(string name, float width)
  {
    var line = new GameObject("2ndHoe_" + name).AddComponent<LineRenderer>();
    line.useWorldSpace = true;
    line.widthMultiplier = width;
    line.material = Overlay();
    line.shadowCastingMode = ShadowCastingMode.Off;
    line.receiveShadows = false;
    line.enabled = false;
    line.transform.SetParent(transform, false);
    return line;
  }

  /// <summary>
  /// Builds a new material on every call that draws over everything: depth test Always, no depth
  /// write, no culling, alpha blending, and queue 4000 after the usual transparent queue. Each
  /// property is set only if the shader has it, since the fallback shader may lack some.
  /// </summary>
  private static Material Overlay()
  {
    var material = new Material(Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default"))
    {
      hideFlags = HideFlags.HideAndDontSave,
      renderQueue = 4000
    };
    if (material.HasProperty("_ZTest")) material.SetInt("_ZTest", (int)CompareFunction.Always);
    if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
    if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)CullMode.Off);
    if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
    if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
    return material;
  }

  /// <summary>
  /// Every overlay object is a child of this component and starts disabled; the grid and survey
  /// meshes are marked dynamic because they are rewritten often.
  /// </summary>
  private void Awake()
  {
    outline = Line("Outline", 0.07f);
    outline.loop = true;
    axis = Line("Axis", 0.04f);
    dressLeft = Line("DressLeft", 0.04f);
    dressRight = Line("DressRight", 0.04f);

    var grid = new GameObject("2ndHoe_PreviewGrid");
    grid.transform.SetParent(transform, false);
    gridFilter = grid.AddComponent<MeshFilter>();
    gridRenderer = grid.AddComponent<MeshRenderer>();
    gridRenderer.sharedMaterial = Overlay();
    gridRenderer.shadowCastingMode = ShadowCastingMode.Off;
    gridRenderer.receiveShadows = false;
    gridMesh = new Mesh { name = "2ndHoe_PreviewGrid" };
    gridMesh.MarkDynamic();
    gridFilter.sharedMesh = gridMesh;
    gridRenderer.enabled = false;

    var clear = new GameObject("2ndHoe_PreviewClear");
    clear.transform.SetParent(transform, false);
    clear.AddComponent<MeshFilter>().sharedMesh = clearMesh = new Mesh { name = "2ndHoe_PreviewClear" };
    clearRenderer = clear.AddComponent<MeshRenderer>();
    clearRenderer.sharedMaterial = Overlay();
    clearRenderer.shadowCastingMode = ShadowCastingMode.Off;
    clearRenderer.receiveShadows = false;
    clearRenderer.enabled = false;

    var host = new GameObject("2ndHoe_SurveyPins");
    host.transform.SetParent(transform, false);
    host.AddComponent<MeshFilter>().sharedMesh = surveyMesh = new Mesh { name = "2ndHoe_SurveyPins" };
    surveyMesh.MarkDynamic();
    surveyRenderer = host.AddComponent<MeshRenderer>();
    surveyRenderer.sharedMaterial = Overlay();
    surveyRenderer.shadowCastingMode = ShadowCastingMode.Off;
    surveyRenderer.receiveShadows = false;
    surveyRenderer.enabled = false;

    var discs = new GameObject("2ndHoe_SurveyDiscs");
    discs.transform.SetParent(transform, false);
    discs.AddComponent<MeshFilter>().sharedMesh = surveyFillMesh = new Mesh { name = "2ndHoe_SurveyDiscs" };
    surveyFillMesh.MarkDynamic();
    surveyFillRenderer = discs.AddComponent<MeshRenderer>();
    var material = Overlay();
    material.renderQueue = 3999; // one below the outline: translucent over terrain, under the dots
    surveyFillRenderer.sharedMaterial = material;
    surveyFillRenderer.shadowCastingMode = ShadowCastingMode.Off;
    surveyFillRenderer.receiveShadows = false;
    surveyFillRenderer.enabled = false;
  }

  // Drop the preview's ground repaint and grass suppression the moment it goes.
  private void OnDestroy()
  {
    TerrainGhost.Clear();
    GrassFree.Set(null, Tool.None);
  }

  private void LateUpdate()
  {
    // Cleared first so that every early return below leaves current null.
    current = null;
    var player = Player.m_localPlayer;
    var ghost = player ? Shape.Ghost(player) : null;

    // Survey draws its pins and discs whenever it is on.
    var survey = ghost && Survey.On(player);
    surveyRenderer.enabled = surveyFillRenderer.enabled = survey;
    if (survey) Survey.Draw(surveyMesh, surveyFillMesh, player);
    // With survey on, a null shape means there is no next plot, and the check below then hides the
    // plot preview.
    var surveyShape = survey ? Survey.PreviewShape(player, Shape.Tool(player)) : null;

    // Any missing piece hides every overlay and drops the ghost terrain, grass suppression and
    // forecast, so nothing lingers from a previous frame.
    if (!ghost || !Shape.Engaged(player) || (survey && surveyShape == null))
    {
      outline.enabled = axis.enabled = dressLeft.enabled = dressRight.enabled = false;
      gridRenderer.enabled = false;
      clearRenderer.enabled = false;
      TerrainGhost.Clear();
      GrassFree.Set(null, Tool.None);
      Forecast = null;
      return;
    }

    currentTool = Shape.Tool(player);

    if (survey)
    {
      // In survey mode only the forecast of the next plot is shown, without the
      // outline and the dress edges.
      current = surveyShape;
      outline.enabled = axis.enabled = dressLeft.enabled = dressRight.enabled = false;
      UpdateGrid();
      return;
    }

    current = Shape.ForClick(player, ghost.transform.position, currentTool);
    // Too-steep red wins except for paint-only plots and Restore; Restore is always blue;
    // otherwise the grade picks green, amber or white.
    var color = current.TooSteep && !current.PaintOnly && currentTool != Tool.Restore ? SteepColor
                : currentTool == Tool.Restore ? RestoreColor
                : current.Grade == Grade.Hill ? HillColor
                : current.Grade == Grade.Across ? AcrossColor : FlatColor;

    var h = current.HalfLength;
    var w = current.HalfWidth;
    // At least one segment even for a zero-size plot; a half length of 1.2 gives CeilToInt(4.8) =
    // 5 steps.
    var steps = Mathf.Max(1, Mathf.CeilToInt(2f * h / Step));
    var widthSteps = Mathf.Max(1, Mathf.CeilToInt(2f * w / Step));
    if (current.Circle) Ring(outline, h);
    else
    {
      // The rectangle's edges, sampled every step so the line follows the ground.
      var pointCount = 2 * (steps + widthSteps);
      outline.positionCount = pointCount;
      var n = 0;
      for (var i = 0; i < steps; i++) outline.SetPosition(n++, OnGround(Mathf.Lerp(-h, h, i / (float)steps), -w));
      for (var i = 0; i < widthSteps; i++) outline.SetPosition(n++, OnGround(h, Mathf.Lerp(-w, w, i / (float)widthSteps)));
      for (var i = 0; i < steps; i++) outline.SetPosition(n++, OnGround(Mathf.Lerp(h, -h, i / (float)steps), w));
      for (var i = 0; i < widthSteps; i++) outline.SetPosition(n++, OnGround(-h, Mathf.Lerp(w, -w, i / (float)widthSteps)));
    }

    // The centre line along the length, sampled at the same steps as the long edges.
    axis.positionCount = steps + 1;
    for (var i = 0; i <= steps; i++)
      axis.SetPosition(i, OnGround(Mathf.Lerp(-h, h, i / (float)steps), 0f));

    outline.startColor = outline.endColor = axis.startColor = axis.endColor = color;
    outline.enabled = axis.enabled = true;
    // Runs after current and currentTool are set, because the forecast and Signature read them.
    UpdateGrid();

    // The dress guides mark the area the tool dresses rather than the excavation
    // line. For a circular worksite one ring around the same centre is enough.
    var dressing = Shape.Dressed(currentTool);
    dressRight.enabled = dressLeft.enabled = dressing;
    if (dressing && current.Circle)
    {
      // A single ring covers the circle, so the right-hand guide is hidden.
      dressRight.enabled = false;
      Ring(dressLeft, h + Shape.DressWidth);
      dressLeft.startColor = dressLeft.endColor =
        new Color(color.r, color.g, color.b, 0.4f);
    }
    else if (dressing)
    {
      var guideColor = new Color(color.r, color.g, color.b, 0.4f);
      // Trimming widens the edited strip, so the guides sit outside it.
      var dressedHalfWidth = w + Shape.DressWidth +
        (Trim.Applies(currentTool) ? Trim.StripWidth() : 0f);
      // The two guides mirror each other at negative and positive offsets across the width.
      DressEdge(dressLeft, -dressedHalfWidth, steps, guideColor);
      DressEdge(dressRight, dressedHalfWidth, steps, guideColor);
    }
  }

  // ---- What the ground will look like afterwards ----------------------

  private static readonly Color CutColor = new Color(1f, 0.25f, 0.2f, 0.85f);
  private static readonly Color FillColor = new Color(0.3f, 0.6f, 1f, 0.85f);
  private static readonly Color SameColor = new Color(1f, 1f, 1f, 0.55f);
  private static readonly Color ClearColor = new Color(1f, 0.2f, 0.15f, 0.9f);

  private static readonly Color SteepColor = new Color(1f, 0.25f, 0.2f, 0.95f);

  /// <summary>
  /// Maps a packed tile key to the index of its vertex in gridPoints and gridColors; the first
  /// sample to reach a tile keeps it.
  /// </summary>
  private readonly Dictionary<long, int> gridIndex = new Dictionary<long, int>();
  private readonly List<Vector3> gridPoints = new List<Vector3>();
  private readonly List<Color> gridColors = new List<Color>();
  /// <summary>
  /// Index buffer holding pairs of vertices for wireframe lines, or triples for surface triangles.
  /// </summary>
  private readonly List<int> gridLines = new List<int>();

  // Surface mode fills the area with triangles instead of laying a wireframe, so
  // the shading below is what gives the drawing its relief: each triangle is darker
  // where its facet leans away from a fixed light direction rather than the
  // player's view, so the surface does not change as the player turns.
  private static readonly Vector3 LightDir = new Vector3(0.45f, 0.8f, 0.4f).normalized;

  // Darkens each point's colour by how its facet faces the light; cuts stay red and
  // fills stay blue.
  private void Shade()
  {
    foreach (var entry in gridIndex)
    {
      // Unpacks a key made by Key: the high 32 bits hold x and the low 32 bits hold z.
      int x = (int)(entry.Key >> 32), z = (int)entry.Key;
      var around = gridPoints[entry.Value].y;
      // Slope of the (would-be) surface across X and Z; where neighbours are off the
      // grid the point's own level stands in, which keeps the edge from looking like
      // a slope.
      var dy = (Height(x + 1, z, around) - Height(x - 1, z, around)) * 0.5f;
      var dz = (Height(x, z + 1, around) - Height(x, z - 1, around)) * 0.5f;
      var normal = new Vector3(-dy, 1f, -dz).normalized;
      // Brightness runs from 0.45 for facets facing away to 1.0 for facets facing the light; flat
      // ground gets about 0.45 + 0.55 * 0.8 ≈ 0.89.
      var lit = 0.45f + 0.55f * Mathf.Max(0f, Vector3.Dot(normal, LightDir));
      var colour = gridColors[entry.Value];
      // Alpha is kept so that surface mode's changed and unchanged transparency survives the
      // shading.
      gridColors[entry.Value] = new Color(colour.r * lit, colour.g * lit, colour.b * lit, colour.a);
    }
  }

  // The level the surface will have at (x, z), or `fallback` off the far edge of the
  // grid.
  private float Height(int x, int z, float fallback)
    => gridIndex.TryGetValue(Key(x, z), out var index) ? gridPoints[index].y : fallback;

  private void UpdateGrid()
  {
    var mode = Plugin.PreviewMode.Value;
    if (mode == PreviewMode.Off)
    {
      gridRenderer.enabled = false;
      clearRenderer.enabled = false;
      TerrainGhost.Clear();
      GrassFree.Set(null, Tool.None);
      Forecast = null;
      return;
    }

    // Terrain mode replaces the forecast dots with the real mesh; the forecast
    // itself is still computed.
    gridRenderer.enabled = mode != PreviewMode.Terrain;
    // Only terrain mode keeps the ghost mesh; the other modes drop it and show the grid instead.
    if (mode != PreviewMode.Terrain) TerrainGhost.Clear();

    // Inside the refresh window only a missing forecast that did not just fail forces work, so
    // edits show up at most every 0.2 seconds.
    if (Time.time < nextRefresh && (Forecast != null || failed)) return;
    nextRefresh = Time.time + RefreshTime;

    var signature = Signature();
    // Nothing the forecast depends on has changed, so the existing meshes stay as they are.
    if (signature == lastSig && Forecast != null && mode == lastMode) return;
    lastSig = signature;
    lastMode = mode;

    // Trimming widens the region that changes, so the preview has to predict that
    // wider ground too.
    var edited = Trim.Applies(currentTool) ? current.Widened(Trim.StripWidth()) : current;
    Terrain.Forecast result;
    try
    {
      result = Terrain.Preview(currentTool, edited);
    }
    catch (Exception e)
    {
      Plugin.Log.LogWarning("Preview failed: " + e.GetBaseException().Message);
      gridRenderer.enabled = false;
      Forecast = null;
      failed = true;
      // The longer back-off stops a failure that repeats from being retried and logged on every
      // refresh.
      nextRefresh = Time.time + 5f;
      return;
    }
    Forecast = result;
    failed = false;
    // The clear boxes, like the grass below, use the widened region so they match what the tool
    // will actually edit.
    UpdateClearBoxes(edited);

    // Grass suppression uses the same forecast region.
    GrassFree.Set(edited, currentTool);

    if (mode == PreviewMode.Terrain)
    {
      // Terrain mode stops here, so the grid lists and mesh keep their last contents while the
      // grid renderer stays disabled.
      try { TerrainGhost.Show(result); }
      catch (Exception e)
      {
        Plugin.Log.LogWarning("Terrain preview failed: " + e.GetBaseException().Message);
        TerrainGhost.Clear();
      }
      return;
    }

    gridIndex.Clear();
    gridPoints.Clear();
    gridColors.Clear();
    gridLines.Clear();

    foreach (var sample in result.Points)
    {
      var p = sample.point;
      var change = sample.change;
      // Samples snap to whole-unit tiles by rounding x and z.
      var key = Key(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z));
      if (gridIndex.ContainsKey(key)) continue; // several samples can map to one tile
      gridIndex[key] = gridPoints.Count;
      gridPoints.Add(p + Vector3.up * GridLift);

      // Unchanged points show white; cuts shade toward red and fills toward blue
      // with the size of the change.
      var magnitude = Mathf.Clamp01((Mathf.Abs(change) - Unchanged) / (FullColourAt - Unchanged));
      // Just past the threshold the colour starts at the halfway mix of white and red or blue
      // rather than at plain white, so small changes still stand out.
      var colour = Mathf.Abs(change) < Unchanged ? SameColor
                  : Color.Lerp(Color.Lerp(SameColor, change < 0 ? CutColor : FillColor, 0.5f),
                               change < 0 ? CutColor : FillColor, magnitude);
      // In surface mode the alpha tells changed from unchanged ground.
      if (mode == PreviewMode.Surface)
        colour.a = Mathf.Abs(change) < Unchanged ? SurfaceSameAlpha : SurfaceAlpha;
      gridColors.Add(colour);
    }

    var surface = mode == PreviewMode.Surface;
    // Only the +x and +z neighbours are linked, so each grid edge is added once.
    foreach (var node in gridIndex)
    {
      int gx = (int)(node.Key >> 32), gz = (int)node.Key;
      var hasX = gridIndex.TryGetValue(Key(gx + 1, gz), out var xIndex);
      var hasZ = gridIndex.TryGetValue(Key(gx, gz + 1), out var zIndex);
      if (!surface)
      {
        if (hasX) { gridLines.Add(node.Value); gridLines.Add(xIndex); }
        if (hasZ) { gridLines.Add(node.Value); gridLines.Add(zIndex); }
      }
      else
      {
        // Two triangles per tile turn the same grid into a surface that can be lit
        // according to how each facet faces.
        if (hasX && hasZ && gridIndex.TryGetValue(Key(gx + 1, gz + 1), out var diagonal))
        {
          gridLines.Add(node.Value); gridLines.Add(zIndex); gridLines.Add(diagonal);
          gridLines.Add(node.Value); gridLines.Add(diagonal); gridLines.Add(xIndex);
        }
      }
    }
    // Shading runs after every vertex exists, because each normal reads its neighbours' heights.
    if (surface) Shade();

    gridMesh.Clear();
    // 16-bit indices cannot address more than 65535 vertices, so larger grids need 32-bit indices.
    if (gridPoints.Count > 65000) gridMesh.indexFormat = IndexFormat.UInt32;
    gridMesh.SetVertices(gridPoints);
    gridMesh.SetColors(gridColors);
    gridMesh.SetIndices(gridLines.ToArray(), surface ? MeshTopology.Triangles : MeshTopology.Lines, 0);
    gridMesh.RecalculateBounds();
  }

  /// <summary>
  /// Packs x into the high 32 bits and z's bit pattern into the low 32; casting z to uint stops a
  /// negative z from sign-extending over x. For example, (-1, 2) becomes 0xFFFFFFFF00000002, which
  /// reads back as x = -1, z = 2.
  /// </summary>
  private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

  // Boxes around every piece a clear would take, from the same target list the
  // clear uses.
  private void UpdateClearBoxes(Shape edited)
  {
    boxPoints.Clear();
    boxLines.Clear();
    // No boxes are drawn when clearing is off or the tool is Restore.
    if (Plugin.Clear.Value != ClearMode.Off && currentTool != Tool.Restore)
    {
      foreach (var item in Clearing.Targets(edited))
      {
        var b = item.collider.bounds;
        var start = boxPoints.Count;
        // Bit 0 picks the x side, bit 1 the z side and bit 2 the y side, so corners 0 to 3 form
        // the bottom face and 4 to 7 the top face.
        for (var i = 0; i < 8; i++)
          boxPoints.Add(new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                    (i & 4) == 0 ? b.min.y : b.max.y,
                                    (i & 2) == 0 ? b.min.z : b.max.z));
        // The eight corners as twelve edges.
        foreach (var j in BoxEdges) boxLines.Add(start + j);
      }
    }
    clearMesh.Clear();
    // The renderer is on only when at least one box was found.
    clearRenderer.enabled = boxPoints.Count > 0;
    if (boxPoints.Count == 0) return;
    if (boxPoints.Count > 65000) clearMesh.indexFormat = IndexFormat.UInt32;
    clearMesh.SetVertices(boxPoints);
    var colors = new Color[boxPoints.Count];
    for (var i = 0; i < colors.Length; i++) colors[i] = ClearColor;
    clearMesh.colors = colors;
    clearMesh.SetIndices(boxLines.ToArray(), MeshTopology.Lines, 0);
    clearMesh.RecalculateBounds();
  }

  private MeshRenderer clearRenderer;
  private Mesh clearMesh;
  /// <summary>
  /// Shared working lists, cleared and refilled on every UpdateClearBoxes call.
  /// </summary>
  private static readonly List<Vector3> boxPoints = new List<Vector3>();
  private static readonly List<int> boxLines = new List<int>();
  /// <summary>
  /// Index pairs built on the corner bits from UpdateClearBoxes: the first four pairs ring the
  /// bottom face, the next four ring the top, and the last four join bottom to top.
  /// </summary>
  private static readonly int[] BoxEdges = { 0, 1, 1, 3, 3, 2, 2, 0, 4, 5, 5, 7, 7, 6, 6, 4, 0, 4, 1, 5, 2, 6, 3, 7 };

  // Survey mode's display meshes. `surveyFillRenderer` draws its translucent discs
  // one queue below the other overlays, so they sit over the terrain but under the
  // dots.
  private MeshRenderer surveyRenderer, surveyFillRenderer;
  private Mesh surveyMesh, surveyFillMesh;

  /// <summary>
  /// Draws a circle around the plot centre with at least 24 segments, otherwise one per Step of
  /// circumference; r = 3 gives CeilToInt(37.7) = 38. The last point repeats the first to close the
  /// ring.
  /// </summary>
  private static void Ring(LineRenderer line, float r)
  {
    var steps = Mathf.Max(24, Mathf.CeilToInt(2f * Mathf.PI * r / Step));
    line.positionCount = steps + 1;
    for (var i = 0; i <= steps; i++)
    {
      var angle = 2f * Mathf.PI * i / steps;
      line.SetPosition(i, OnGround(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r));
    }
  }

  // A line along the dressed edge of the plot, at the given offset across it, with
  // the same height handling as the boundary lines.
  private static void DressEdge(LineRenderer line, float v, int steps, Color color)
  {
    // Reads the static current, so this only works while LateUpdate has a plot set.
    var h = current.HalfLength;
    line.positionCount = steps + 1;
    for (var i = 0; i <= steps; i++)
      line.SetPosition(i, OnGround(Mathf.Lerp(-h, h, i / (float)steps), v));
    line.startColor = line.endColor = color;
  }

  // A point of the plot lifted onto the ground. If there is no ground there,
  // borrow the centre height instead.
  private static Vector3 OnGround(float u, float v)
  {
    // current.At gives the plot point for an offset u along the length and v across the width, as
    // used by the line builders above.
    var flat = current.At(u, v);
    flat.y = (Shape.GroundHeight(flat, out var height) ? height : current.Center.y) + Lift;
    return flat;
  }
}
