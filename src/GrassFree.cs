/*
 * Keeps grass off the previewed plot. Set records the shape and asks ClutterSystem to regrow grass
 * over both the old and the new areas, so the change shows at once. Two Harmony patches then act
 * on that record: Generate raises a flag only while GenerateVegPatch runs, and the Ground postfix
 * rejects ground points that Hidden places inside the plot, its blend margin or the dress strip.
 */
using HarmonyLib;
using UnityEngine;

namespace SecondHoe;

// While the preview knows what the tool will change, keep grass out of that
// same plot (and, for dressing tools, out of the dressed strip beside it).
internal static class GrassFree
{
  private static Shape shape;
  /// <summary>
  /// Radius regrown around the centre; blend is how far outside the plot grass is still kept away.
  /// </summary>
  private static float reach;
  private static float blend;
  // Dressing tools also keep grass off their dressed edge strip.
  private static bool dressed;
  // The tool that blend and dressed were set for.
  private static Tool shownTool;

  // Set only while ClutterSystem is generating grass, so the filter below touches
  // nothing else.
  private static bool generating;

  // `tool` is Tool.None when the preview stops; a Restore keeps grass off only
  // inside the plot itself.
  internal static void Set(Shape next, Tool tool)
  {
    // Nothing was shown before and nothing is shown now, so no regrow is needed.
    if (next == null && shape == null) return;
    // Skip the grass reset when neither the shape nor the tool has noticeably changed.
    if (next != null && shape != null &&
        (next.Center - shape.Center).sqrMagnitude < 0.04f &&
        Vector3.Angle(next.Forward, shape.Forward) < 2f &&
        Mathf.Abs(next.HalfLength - shape.HalfLength) < 0.01f &&
        Mathf.Abs(next.HalfWidth - shape.HalfWidth) < 0.01f &&
        next.Circle == shape.Circle && tool == shownTool &&
        (next.Field?.Key ?? "") == (shape.Field?.Key ?? "")) return;

    // The old area is regrown first so that grass returns where the previous plot was.
    if (shape != null) Reset(shape.Center, reach);
    shape = next;
    if (shape == null) return;

    // Restore keeps grass off only inside the plot; other tools extend that by EdgeBlend plus one
    // unit.
    blend = tool == Tool.Restore ? 0f : Plugin.EdgeBlend.Value + 1f;
    dressed = Shape.Dressed(tool);
    shownTool = tool;
    // Reach covers the plot plus its blend margin, or the dress radius if that is larger.
    reach = Mathf.Max(shape.Radius + blend, dressed ? shape.DressRadius : 0f);

    // Regrow the grass around the new shape so it is filtered right away.
    Reset(shape.Center, reach);
  }

  private static void Reset(Vector3 center, float radius)
  {
    if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(center, radius + 1f);
  }

  private static bool Hidden(Vector3 p)
    => shape != null && (shape.Outside(p) <= blend || (dressed && shape.InDressStrip(p)));

  [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
  private static class Generate
  {
    private static void Prefix() => generating = shape != null;
    /// <summary>
    /// A finalizer runs even if GenerateVegPatch throws, so the flag cannot stay set afterwards.
    /// </summary>
    private static void Finalizer() => generating = false;
  }

  [HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
  private static class Ground
  {
    // Postfix so every vanilla check runs first. This only withdraws a point it
    // would have accepted.
    private static void Postfix(ref bool __result, ref Vector3 point)
    {
      if (generating && __result && Hidden(point)) __result = false;
    }
  }
}
