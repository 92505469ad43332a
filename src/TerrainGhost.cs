/*
 * Previews a terrain forecast on this client by writing forecast vertex heights into each
 * heightmap's render mesh and forecast colours into its paint mask, while the collision mesh keeps
 * the real terrain. Show groups the forecast's heights and paints per heightmap, restores
 * heightmaps drawn earlier but no longer touched, and then calls Draw for every touched one. Draw
 * saves the real paint pixels in Shown the first time it draws a heightmap, so Shown also records
 * what must be undone. Restore copies the collision vertices and saved pixels back, and Clear does
 * this for every heightmap.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SecondHoe
{
    // Shows a forecast's terrain changes on this client only: the forecast heights go
    // into the heightmap's render mesh and its paint into the paint mask. The real
    // values are put back when the preview is cleared.
    internal static class TerrainGhost
    {
        /// <summary>
        /// These read private fields of Heightmap by name, so each works only while Heightmap has a
        /// field of that name and type.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, Mesh> RenderMesh =
            AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");
        private static readonly AccessTools.FieldRef<Heightmap, Mesh> CollisionMesh =
            AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh");
        private static readonly AccessTools.FieldRef<Heightmap, Texture2D> PaintMask =
            AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");

        // heightmap -> its real paint mask, as captured before the first overwrite
        private static readonly Dictionary<Heightmap, Color[]> Shown =
            new Dictionary<Heightmap, Color[]>();
        /// <summary>
        /// A scratch buffer shared by Draw and Restore, so its contents are only meaningful within
        /// one call.
        /// </summary>
        private static readonly List<Vector3> Vertices = new List<Vector3>();
        /// <summary>
        /// Lists are kept between calls and only cleared, so an empty list means the heightmap is
        /// untouched by the current forecast.
        /// </summary>
        private static readonly Dictionary<Heightmap, List<(int, float)>> Heights =
            new Dictionary<Heightmap, List<(int, float)>>();
        private static readonly Dictionary<Heightmap, List<(int, Color)>> Paints =
            new Dictionary<Heightmap, List<(int, Color)>>();
        private static readonly List<Heightmap> Gone = new List<Heightmap>();

        /// <summary>
        /// True while any heightmap has been drawn and not yet restored.
        /// </summary>
        internal static bool Active => Shown.Count > 0;

        internal static void Show(Terrain.Forecast forecast)
        {
            foreach (var list in Heights.Values) list.Clear();
            foreach (var list in Paints.Values) list.Clear();
            for (int i = 0; i < forecast.Points.Count; i++)
            {
                // Where[i] gives the heightmap and vertex index for Points[i], so the two lists
                // are read by the same index.
                var (hmap, index) = forecast.Where[i];
                // A destroyed Unity object tests false here, so its points are skipped.
                if (!hmap) continue;
                if (!Heights.TryGetValue(hmap, out var list)) Heights[hmap] = list = new List<(int, float)>();
                // Stored relative to the heightmap: a point at y 35 over a heightmap placed at y
                // 30 becomes 5.
                list.Add((index, forecast.Points[i].point.y - hmap.transform.position.y));
            }
            foreach (var (hmap, vertex, paint) in forecast.Paint)
            {
                if (!hmap) continue;
                if (!Paints.TryGetValue(hmap, out var list)) Paints[hmap] = list = new List<(int, Color)>();
                list.Add((vertex, paint));
            }

            // Heightmaps the forecast no longer touches go back to their real terrain.
            Gone.Clear();
            // Collected into Gone first because Restore removes entries from Shown, and changing a
            // dictionary while enumerating it would throw.
            foreach (var hmap in Shown.Keys)
                if (!hmap
                    || ((!Heights.TryGetValue(hmap, out var h) || h.Count <= 0)
                        && (!Paints.TryGetValue(hmap, out var p) || p.Count <= 0)))
                    Gone.Add(hmap);
            foreach (var hmap in Gone) Restore(hmap);

            // A heightmap touched only by paint is drawn too.
            var touched = new HashSet<Heightmap>();
            foreach (var kv in Heights) if (kv.Value.Count > 0) touched.Add(kv.Key);
            foreach (var kv in Paints) if (kv.Value.Count > 0) touched.Add(kv.Key);
            foreach (var hmap in touched) Draw(hmap);
        }

        private static void Draw(Heightmap hmap)
        {
            var render = RenderMesh(hmap);
            var collision = CollisionMesh(hmap);
            var paint = PaintMask(hmap);
            // If any of the three is missing, nothing is drawn and no copy is saved in Shown.
            if (!render || !collision || !paint) return;
            int width = hmap.m_width;
            // A heightmap of width 64 has 65 vertices per side, 4225 in all.
            int resolution = width + 1;

            // Saved only once, so later redraws start from the real pixels and not from an earlier
            // preview.
            if (!Shown.TryGetValue(hmap, out var original))
                Shown[hmap] = original = paint.GetPixels();

            // The collision mesh keeps the real terrain; its vertices, patched with the
            // forecast heights, go into the render mesh only.
            collision.GetVertices(Vertices);
            if (Heights.TryGetValue(hmap, out var points))
                foreach (var (index, height) in points)
                    if (index < Vertices.Count)
                    {
                        var v = Vertices[index];
                        v.y = height;
                        Vertices[index] = v;
                    }
            render.SetVertices(Vertices);
            // The vertices moved; the renderer shades from the mesh normals, so without
            // this the "after" carries the "before" shading and looks flat.
            render.RecalculateNormals();
            render.RecalculateBounds();

            // Only the colour channels take the forecast; the mask's alpha is kept.
            var painted = (Color[])original.Clone();
            if (Paints.TryGetValue(hmap, out var marks))
                foreach (var (index, mark) in marks)
                {
                    if (index < painted.Length)
                        painted[index] = new Color(mark.r, mark.g, mark.b, painted[index].a);
                }
            // A differently-sized mask would make SetPixels throw.
            if (painted.Length != resolution * resolution
                && painted.Length != paint.width * paint.height) return;
            paint.SetPixels(painted);
            // Apply uploads the changed pixels so the renderer sees them.
            paint.Apply();
        }

        private static void Restore(Heightmap hmap)
        {
            // A destroyed heightmap is not touched but is still removed from Shown.
            if (Shown.TryGetValue(hmap, out var original) && hmap)
            {
                var render = RenderMesh(hmap);
                var collision = CollisionMesh(hmap);
                var paint = PaintMask(hmap);
                if (render && collision)
                {
                    collision.GetVertices(Vertices);
                    render.SetVertices(Vertices);
                    render.RecalculateNormals();
                    render.RecalculateBounds();
                }
                // Only over a mask of the size we copied — one resized meanwhile
                // would not take the pixels.
                if (paint && original.Length == paint.width * paint.height)
                {
                    paint.SetPixels(original);
                    paint.Apply();
                }
            }
            Shown.Remove(hmap);
        }

        internal static void Clear()
        {
            if (Shown.Count == 0) return;
            // The keys are copied because Restore removes entries from Shown during the loop.
            foreach (var hmap in new List<Heightmap>(Shown.Keys)) Restore(hmap);
            Shown.Clear();
        }

        // A regenerated heightmap shows the real terrain again; its saved copy is dropped
        // so it is not restored over newer terrain, and the preview is redrawn.
        [HarmonyPatch(typeof(Heightmap), "Regenerate")]
        private static class Rebuilt
        {
            private static void Postfix(Heightmap __instance)
            {
                // Remove is true only for a heightmap being previewed; only then is the preview
                // redrawn, while the version is bumped on every regeneration.
                if (Shown.Remove(__instance)) Preview.Redraw();
                Preview.TerrainVersion++;
            }
        }
    }
}
