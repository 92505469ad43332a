/*
 * Lines both long edges of a laid path or paving strip with building pieces of the selected trim
 * material, one metre cell at a time. Run first calls Clean to take away older trim and paths in
 * the way, then probes each edge for free cells and fills each free stretch with the longest piece
 * that fits, placing each through Place and Build. Every placed piece is stamped on its ZDO with
 * the material plus one, and free placements get a second flag. Clean, SnapOffset and Occupied use
 * that stamp, share the Removing set, and reuse one collider buffer, so only one of these queries
 * may run at a time. The Harmony prefix at the end withholds resource drops for pieces flagged as
 * free.
 */
using HarmonyLib;
using Splatform;
using System.Collections.Generic;
using UnityEngine;

namespace SecondHoe;

internal static class Trim
{
    /// <summary>
    /// ZDO key set to true on pieces built while NoStone is on; NoFreeRefund reads it.
    /// </summary>
    internal const string FreeTag = "2ndHoe_freetrim";
    /// <summary>
    /// ZDO key holding the trim material plus one, so an untagged piece reads zero and no material
    /// can be confused with "not ours".
    /// </summary>
    internal const string TrimTag = "2ndHoe_trim";
    /// <summary>
    /// Shared result buffer for Clean and SnapOffset; OverlapBoxNonAlloc stops at 1024 hits and
    /// ignores any beyond.
    /// </summary>
    private static readonly Collider[] Near = new Collider[1024];
    /// <summary>
    /// Pieces already sent for removal that may still be in the scene; queries skip them, and Clean
    /// prunes entries whose objects are gone.
    /// </summary>
    private static readonly HashSet<GameObject> Removing = new();

    internal static void Remove(ZDOID id)
    {
        // Does nothing for ZDOID.None, without a scene, or when the instance is not loaded here.
        if (id == ZDOID.None || !ZNetScene.instance) return;
        GameObject go = ZNetScene.instance.FindInstance(id);
        if (go) Remove(go);
    }

    private static void Remove(GameObject go)
    {
        // Marked before removal so that Occupied and Clean treat it as gone even while it still
        // exists.
        Removing.Add(go);
        if (go.GetComponent<WearNTear>() is { } wear) wear.Remove(false);
        else
        {
            // This DropResources call also goes through NoFreeRefund, so free pieces drop nothing.
            go.GetComponent<Piece>()?.DropResources(null);
            ZNetScene.instance.Destroy(go);
        }
    }

    // Pieces a placement makes way for: paths under it and our lines beside it. Ownership is the
    // tag below, not which prefab something is named: pieces from other mods can take our names.
    internal static int Clean(Shape shape, bool trimming, float thickness)
    {
        // Unity's null check is true for destroyed objects, so this drops entries that have
        // finished removing.
        Removing.RemoveWhere(go => !go);
        if (!ZNetScene.instance) return 0;
        int material = (int)Plugin.TrimMaterial.Value;

        // Distance from the centre line to the middle of a trim line; with HalfWidth 2 and
        // thickness 0.5 it is 2.25.
        float stripFar = shape.HalfWidth + thickness * 0.5f;
        // Half extents: sideways past the strip by thickness plus a metre, 30 m up and down, and
        // one metre beyond each end.
        Vector3 ext = new(shape.HalfWidth + thickness + 1f, 30f, shape.HalfLength + 1f);
        int count = Physics.OverlapBoxNonAlloc(new Vector3(shape.Center.x, shape.AnchorY, shape.Center.z), ext, Near,
            Quaternion.LookRotation(shape.Forward), ~0, QueryTriggerInteraction.Collide);
        HashSet<GameObject> checkedPieces = new();
        List<GameObject> drop = new();
        for (int i = 0; i < count; i++)
        {
            if (!Near[i] || Near[i].GetComponentInParent<Piece>() is not { } near) continue;
            GameObject go = near.gameObject;
            // A piece with several colliders is seen once; pieces already being removed are
            // skipped.
            if (!checkedPieces.Add(go) || Removing.Contains(go)) continue;
            if (go.GetComponent<ZNetView>() is not { } nview || !nview.IsValid()) continue;

            // Only pieces we stamped ourselves; anything else is left alone.
            int stamp = nview.GetZDO().GetInt(TrimTag);
            // Zero means no trim stamp, so the piece was not made here and is never removed.
            if (stamp == 0) continue;

            if (ZNetScene.instance.GetPrefab(Utils.GetPrefabName(go.name)) is not { } prefab) continue;
            Measure measure = MeasureOf(prefab);
            Vector3 center = go.transform.TransformPoint(measure.Center);
            Vector3 along = go.transform.rotation * (measure.AlongX ? Vector3.right : Vector3.forward);
            along.y = 0f;
            along.Normalize();
            float skew = Vector3.Angle(along, shape.Forward);
            // Folded into 0 to 90 degrees so a piece laid end for end counts as aligned; 178
            // degrees becomes 2.
            skew = Mathf.Min(skew, 180f - skew);
            // Trim that matches this run is same material, within 5 degrees of the strip, and
            // centred within 0.15 m of stripFar; such a piece is spared from the strip band below.
            bool trim = stamp - 1 == material && skew <= 5f && Mathf.Abs(Mathf.Abs(shape.V(center)) - stripFar) <= 0.15f;
            // When this run would lay a piece at that spot itself, the old one is only spared if
            // its top already sits where the new one would go.
            if (trim && trimming && !shape.PaintOnly && !shape.Kept(shape.U(center)) && Mathf.Abs(shape.U(center)) <= shape.HalfLength
                && Specs.TryGetValue((TrimMaterial)material, out Spec spec))
            {
                float topHere = go.transform.TransformPoint(new Vector3(measure.Center.x,
                    measure.Center.y + measure.Size.y * 0.5f, measure.Center.z)).y;
                if (Mathf.Abs(topHere - ExpectedTop(shape, spec, measure, shape.U(center),
                        Mathf.Sign(shape.V(center)))) > 0.05f)
                {
                    trim = false; // its top is not where this run would put it
                }
            }
            // Samples along the piece at most every 0.5 m, both ends included; a 2 m piece gives s
            // = 4 and points at -1, -0.5, 0, 0.5 and 1.
            for (int s = Mathf.Max(1, Mathf.CeilToInt(measure.Length / 0.5f)), k = 0; k <= s; k++)
            {
                Vector3 p = center + along * Mathf.Lerp(-measure.Length * 0.5f, measure.Length * 0.5f, k / (float)s);
                float u = Mathf.Abs(shape.U(p));
                float v = Mathf.Abs(shape.V(p));
                // Any sample more than 0.15 m inside the footprint drops the piece, whether it is
                // trim or not.
                bool inside = u < shape.HalfLength - 0.15f && v < shape.HalfWidth - 0.15f;
                // The band runs from 0.15 m inside the edge to 0.15 m past the trim's outer face.
                bool strip = trimming && !trim && u <= shape.HalfLength && v >= shape.HalfWidth - 0.15f && v <= shape.HalfWidth + thickness + 0.15f;
                if (inside || strip)
                {
                    drop.Add(go);
                    break;
                }
            }
        }

        // Removal waits until the scan ends; the return value is how many pieces were sent for
        // removal.
        foreach (GameObject go in drop) Remove(go);
        return drop.Count;
    }

    /// <summary>A trimming piece's box in its own space and whether it lies along its local x.</summary>
    internal sealed class Measure
    {
        /// <summary>
        /// Box in the prefab root's own space: horizontal extent from colliders, height from meshes
        /// where there are any.
        /// </summary>
        internal Vector3 Center, Size;
        internal bool AlongX;
        /// <summary>
        /// Because MeasureOf sets AlongX when x is at least z, Length is never less than Thickness.
        /// </summary>
        internal float Length => AlongX ? Size.x : Size.z;
        internal float Thickness => AlongX ? Size.z : Size.x;
    }
    /// <summary>
    /// Keyed by prefab name and never cleared, so each prefab is measured once.
    /// </summary>
    private static readonly Dictionary<string, Measure> Measures = new();

    /// <summary>
    /// The first number in each pair is how many one-metre cells a piece covers; zero lets Resolve
    /// round the measured length.
    /// </summary>
    private static readonly Dictionary<TrimMaterial, Spec> Specs = new()
    {
        [TrimMaterial.WoodBeam] = new Spec
        {
            Name = "Wood Beam", Beam = true, Pieces = new[] { (2, "wood_beam"), (1, "wood_beam_1") },
        },
        [TrimMaterial.LogBeam] = new Spec
        {
            Name = "Log Beam", Beam = true, Pieces = new[] { (4, "wood_wall_log_4x0.5"), (2, "wood_wall_log") },
        },
        [TrimMaterial.StoneFence] = new Spec
        {
            Name = "Stone Fence", Extra = 0.1f, Pieces = new[] { (0, "stone_fence") },
        },
        [TrimMaterial.StoneWall] = new Spec
        {
            Name = "Stone Wall", Extra = 0.1f, Pieces = new[] { (1, "stone_wall_1x1") },
        },
        [TrimMaterial.BlackMarble] = new Spec
        {
            Name = "Black Marble", Extra = 0.05f, Pieces = new[] { (2, "blackmarble_2x1x1"), (1, "blackmarble_1x1") },
        },
        [TrimMaterial.AshwoodBeam] = new Spec
        {
            Name = "Ashwood Beam", Beam = true, Pieces = new[] { (2, "ashwood_beam_2m"), (1, "ashwood_beam_1m") },
        },
        [TrimMaterial.Grausten] = new Spec
        {
            Name = "Grausten Floor", Flush = true, Extra = 0.1f, Pieces = new[] { (1, "Piece_grausten_floor_1x1") },
        },
        [TrimMaterial.TimberBeam] = new Spec
        {
            Name = "Timber Beam", Beam = true, Pieces = new[] { (4, "stave_beam_4m"), (2, "stave_beam_2m") },
        },
    };

    /// <summary>
    /// Returns "off" for any material without an entry here.
    /// </summary>
    internal static string Name(TrimMaterial m) => Specs.TryGetValue(m, out Spec s) ? s.Name : "off";

    /// <summary>
    /// Trim is laid only with a nonzero material, the Rectangle brush, and the Path or Pave tool.
    /// </summary>
    internal static bool Applies(Tool tool) =>
        Plugin.TrimMaterial.Value != TrimMaterial.Off && Plugin.Brush.Value == BrushShape.Rectangle
        && tool is Tool.Path or Tool.Pave;

    /// <summary>
    /// ExpectedTop checks Flush before Beam, so Flush wins if both are set; Extra is added in every
    /// case.
    /// </summary>
    private sealed class Spec
    {
        internal string Name;

        /// <summary>Pieces to use and the length each covers; zero means the length is read from the piece.</summary>
        internal (int cells, string prefab)[] Pieces;

        /// <summary>Sits just above the surface, whatever the setting.</summary>
        internal bool Flush;

        /// <summary>Shows at least half its height above the surface, or the setting if that is more.</summary>
        internal bool Beam;

        /// <summary>Sits above the surface by this much beyond the setting.</summary>
        internal float Extra;
    }

    /// <summary>The footprint a trimming piece occupies, read from its colliders and cached by prefab name.</summary>
    internal static Measure MeasureOf(GameObject prefab)
    {
        if (Measures.TryGetValue(prefab.name, out Measure cached)) return cached;
        // Bounds are taken relative to the prefab root, so where the prefab sits in the world does
        // not matter.
        Matrix4x4 worldToLocal = prefab.transform.worldToLocalMatrix;
        bool any = false;
        Bounds bounds = default;
        // Transforms all eight corners of a box into root space; the first point seeds the bounds,
        // so the default bounds at the origin are never included.
        void Add(Matrix4x4 local, Bounds b)
        {
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z.
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = local.MultiplyPoint3x4(corner);
                if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                else bounds.Encapsulate(p);
            }
        }

        foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (col.isTrigger) continue;
            Matrix4x4 local = worldToLocal * col.transform.localToWorldMatrix;
            switch (col)
            {
                // Only box colliders and mesh colliders that have a mesh count; other collider
                // kinds are ignored.
                case BoxCollider box: Add(local, new Bounds(box.center, box.size)); break;
                case MeshCollider mesh when mesh.sharedMesh: Add(local, mesh.sharedMesh.bounds); break;
            }
        }
        // Falls back to mesh bounds when no usable collider exists, and then to a unit cube at the
        // origin.
        if (!any) foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh) Add(worldToLocal * mf.transform.localToWorldMatrix, mf.sharedMesh.bounds);
        }
        if (!any) bounds = new Bounds(Vector3.zero, Vector3.one);

        cached = new Measure { Center = bounds.center, Size = bounds.size, AlongX = bounds.size.x >= bounds.size.z };

        // Height comes from the mesh rather than the collider if there is a mesh.
        any = false;
        Bounds colliders = bounds;
        foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf && mf.sharedMesh) Add(worldToLocal * mf.transform.localToWorldMatrix, mf.sharedMesh.bounds);
        }
        // Only height is taken from the meshes; the footprint and AlongX stay as the colliders
        // gave them.
        if (any)
        {
            cached.Center.y = bounds.center.y;
            cached.Size.y = bounds.size.y;
        }

        Measures[prefab.name] = cached;
        Plugin.Log.LogInfo($"Trim piece {prefab.name}: colliders {colliders.size} at {colliders.center}, model height {cached.Size.y:0.00} at {cached.Center.y:0.00}, length along {(cached.AlongX ? "x" : "z")}");
        return cached;
    }

    private static List<(int cells, GameObject prefab, Piece piece, Measure m)> Resolve(Spec spec)
    {
        List<(int cells, GameObject prefab, Piece piece, Measure m)> list = new();
        foreach ((int cells, string name) in spec.Pieces)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // Prefabs missing from this game, or without a Piece, are skipped; the list can end up
            // empty.
            if (!prefab || !prefab.GetComponent<Piece>()) continue;
            Measure m = MeasureOf(prefab);
            // A zero count becomes the length rounded to whole metres, at least 1: a length of 1.6
            // gives 2, and 0.3 gives 1.
            list.Add((cells > 0 ? cells : Mathf.Max(1, Mathf.RoundToInt(m.Length)), prefab, prefab.GetComponent<Piece>(), m));
        }
        // Longest first, so Run's FindIndex returns the longest piece that fits.
        list.Sort((a, b) => b.cells.CompareTo(a.cells));
        return list;
    }

    /// <summary>
    /// Thickest piece in the set, or 0 for an empty list.
    /// </summary>
    private static float Thickness(List<(int cells, GameObject prefab, Piece piece, Measure m)> pieces)
    {
        float t = 0f;
        foreach ((int _, GameObject _, Piece _, Measure m) in pieces) t = Mathf.Max(t, m.Thickness);
        return t;
    }

    /// <summary>How far the selection extends beyond its footprint either way; zero when nothing is being trimmed.</summary>
    internal static float StripWidth()
    {
        if (!Specs.TryGetValue(Plugin.TrimMaterial.Value, out Spec spec) || !ZNetScene.instance) return 0f;
        List<(int cells, GameObject prefab, Piece piece, Measure m)> pieces = Resolve(spec);
        // Thickest piece plus 0.3 m: pieces 0.5 m thick give 0.8.
        return pieces.Count == 0 ? 0f : Thickness(pieces) + 0.3f;
    }

    internal static string Run(Player player, Shape shape, List<ZDOID> placed, int cleared)
    {
        // Null means there is nothing to report; otherwise the return value is the status text.
        if (!Specs.TryGetValue(Plugin.TrimMaterial.Value, out Spec spec) || !ZNetScene.instance) return null;
        List<(int cells, GameObject prefab, Piece piece, Measure m)> pieces = Resolve(spec);
        if (pieces.Count == 0) return $"trim: no {spec.Name} pieces in this game";

        float t = Thickness(pieces);
        // Cleaning first puts the old pieces into Removing, so Occupied below sees their cells as
        // free.
        cleared += Clean(shape, true, t);
        // One cell per metre, rounded; HalfLength 3.7 gives 7 cells.
        int steps = Mathf.RoundToInt(2f * shape.HalfLength);
        Quaternion flat = Quaternion.LookRotation(shape.Forward);

        int done = 0;
        string stop = null;
        // Each side is walked a metre at a time; every free stretch is covered with the longest
        // piece that fits what is left of it.
        foreach (int side in new[] { -1, 1 })
        {
            // The centre of this side's trim line: negative on one side, positive on the other.
            float v = side * (shape.HalfWidth + t * 0.5f);
            bool[] free = new bool[steps];
            for (int i = 0; i < steps; i++)
            {
                float u = -shape.HalfLength + i + 0.5f;
                Vector3 probe = shape.At(u, v);
                // Each probe sits at the middle of its cell, at the surface height of the strip's
                // edge.
                probe.y = shape.Surface(u, side * shape.HalfWidth);
                free[i] = !Occupied(probe, flat, t);
            }

            for (int i = 0; i < steps && stop == null;)
            {
                if (!free[i]) { i++; continue; }
                int run = 0;
                while (i + run < steps && free[i + run]) run++;
                for (; run > 0 && stop == null; )
                {
                    // Longest piece whose length fits in what is left of this free stretch.
                    int index = pieces.FindIndex(p => p.cells <= run);
                    float start = i;
                    if (index < 0) // every piece is longer than what is left of the run, so the
                    {              // shortest is laid to end where the run ends, kept inside the edge
                        index = pieces.Count - 1;
                        int w = pieces[index].cells;
                        // Example: 10 cells, a one-cell stretch at i = 9, and a shortest piece of
                        // 2 give start 8, so the piece covers cells 8 and 9. With fewer cells than
                        // the piece, it is centred: 1 cell and w = 2 give -0.5.
                        start = steps >= w ? Mathf.Clamp(i + run - w, 0, steps - w) : (steps - w) * 0.5f;
                    }
                    (int cells, GameObject prefab, Piece piece, Measure m) = pieces[index];
                    // Centre of the piece along the strip: HalfLength 5, start 2 and cells 2 give
                    // -2.
                    float along = -shape.HalfLength + start + cells * 0.5f;
                    int before = placed.Count;
                    stop = Place(player, shape, spec, prefab, piece, m, along, v, placed);
                    if (stop != null) break;
                    // Build adds nothing in no-build or protected spots, so those placements are
                    // not counted.
                    done += placed.Count - before;
                    // Moves on by at least one cell each time, so the loop always ends.
                    int used = Mathf.Min(cells, run);
                    i += used;
                    run -= used;
                }
            }
            // One refusal, such as missing materials, stops both sides.
            if (stop != null) break;
        }

        string ok = $"{done} {spec.Name} trim";
        if (cleared > 0) ok += $" ({cleared} old trim replaced)";
        return stop == null ? ok : ok + ", stopped: " + stop;
    }

    private static bool Occupied(Vector3 at, Quaternion flat, float thickness)
    {
        // Half extents: 40% of the thickness across (at least 0.05 m), 0.6 m up and down, and 0.3
        // m along the strip.
        Vector3 half = new(Mathf.Max(0.05f, thickness * 0.4f), 0.6f, 0.3f);
        int count = Physics.OverlapBoxNonAlloc(at, half, Hits, flat, ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            // Any piece counts as occupying the cell unless it is being removed.
            if (Hits[i] && Hits[i].GetComponentInParent<Piece>() is { } piece
                && !Removing.Contains(piece.gameObject)) return true;
        }
        return false;
    }

    /// <summary>
    /// Separate from Near so that Occupied and Clean never overwrite each other's results.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[64];

    private static string Place(Player player, Shape shape, Spec spec, GameObject prefab, Piece piece, Measure m,
        float u, float v, List<ZDOID> placed)
    {
        string reason = CanAfford(player, piece);
        if (reason != null) return reason;
        float side = Mathf.Sign(v);
        // Faces along the edge at this point; pieces whose length lies on local x get a quarter
        // turn so that axis lies along the edge.
        Quaternion rot = Quaternion.LookRotation(shape.AlongAt(u, side * shape.HalfWidth, m.Length))
            * (m.AlongX ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity);
        Vector3 top = shape.At(u, v);
        top.y = ExpectedTop(shape, spec, m, u, side);
        // Offsets by the rotated top-centre of the piece so that point lands on the edge at the
        // expected top height.
        Vector3 pos = top - rot * new Vector3(m.Center.x, m.Center.y + m.Size.y * 0.5f, m.Center.z);
        ZDO made = Build(player, prefab, piece, pos, rot, placed);
        // Only stamped when a valid ZDO exists; stamped pieces become visible to Clean and
        // SnapOffset.
        made?.Set(TrimTag, (int)Plugin.TrimMaterial.Value + 1);
        return null;
    }

    /// <summary>Where a trimming piece's top should sit at a point on the edge: the surface there,
    /// plus the showing height for its kind (for a beam at least half its height), plus its extra.</summary>
    private static float ExpectedTop(Shape shape, Spec spec, Measure m, float u, float side)
    {
        // Example: a beam 0.6 m tall with 0.2 m showing gets a lift of 0.3; on a surface at 10 and
        // with no Extra, its top goes to 10.3.
        float lift = spec.Flush ? 0.1f
            : spec.Beam ? Mathf.Max(Plugin.TrimShowing.Value, m.Size.y * 0.5f)
            : Plugin.TrimShowing.Value;
        return shape.Surface(u, side * shape.HalfWidth) + lift + spec.Extra;
    }

    /// <summary>How far our own trim already nearby sits from where this run would lay its line,
    /// averaged over the pieces that run alongside within a metre of it. Zero when there are none.</summary>
    internal static float SnapOffset(Shape shape)
    {
        if (!Plugin.JoinRoad.Value || !Specs.TryGetValue(Plugin.TrimMaterial.Value, out Spec spec) || !ZNetScene.instance) return 0f;
        List<(int cells, GameObject prefab, Piece piece, Measure m)> pieces = Resolve(spec);
        if (pieces.Count == 0) return 0f;
        // How far the new trim line's centre would sit from the centre line.
        float stripFar = shape.HalfWidth + Thickness(pieces) * 0.5f;
        int material = (int)Plugin.TrimMaterial.Value;

        Vector3 area = new(stripFar + 1.5f, 30f, shape.HalfLength + 2f);
        int n = Physics.OverlapBoxNonAlloc(new Vector3(shape.Center.x, shape.AnchorY, shape.Center.z), area, Near,
            Quaternion.LookRotation(shape.Forward), ~0, QueryTriggerInteraction.Collide);
        HashSet<GameObject> seen = new();
        float sum = 0f;
        int found = 0;
        for (int i = 0; i < n; i++)
        {
            if (!Near[i] || Near[i].GetComponentInParent<Piece>() is not { } near) continue;
            GameObject go = near.gameObject;
            if (!seen.Add(go) || Removing.Contains(go)) continue;
            if (go.GetComponent<ZNetView>() is not { } nv || !nv.IsValid()) continue;
            // Untagged pieces read -1 here, so they never match.
            if (nv.GetZDO().GetInt(TrimTag) - 1 != material) continue; // only our own line to meet ours
            if (ZNetScene.instance.GetPrefab(Utils.GetPrefabName(go.name)) is not { } prefab) continue;
            Measure m = MeasureOf(prefab);
            Vector3 dir = go.transform.rotation * (m.AlongX ? Vector3.right : Vector3.forward);
            dir.y = 0f;
            float skew = Vector3.Angle(dir.normalized, shape.Forward);
            // A looser 8-degree limit than Clean's 5 degrees.
            if (Mathf.Min(skew, 180f - skew) > 8f) continue; // not running along our line
            float v = shape.V(go.transform.TransformPoint(m.Center));
            // Our line sits out at stripFar from the centre line; measure the gap between that and
            // where the other one is, and skip anything more than a metre off either way.
            float gap = v - Mathf.Sign(v) * stripFar;
            if (Mathf.Abs(gap) > 1f) continue;
            sum += gap;
            found++;
        }
        // The mean shift of the matching pieces, or zero when none are found.
        return found > 0 ? sum / found : 0f;
    }

    /// <summary>Why the player cannot build this, or null.</summary>
    internal static string CanAfford(Player player, Piece piece)
    {
        // Checked even when NoStone is on, so unknown recipes are always refused.
        if (!player.IsRecipeKnown(piece.m_name)) return "you haven't learned " + Localization.instance.Localize(piece.m_name);
        if (Plugin.NoStone.Value) return null;
        if (player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return null;
        // Station messages only appear when requirements fail; the station is checked before
        // materials.
        if (piece.m_craftingStation &&
            !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position))
        {
            return "needs a " + Localization.instance.Localize(piece.m_craftingStation.m_name) + " nearby";
        }
        return "not enough materials for " + Localization.instance.Localize(piece.m_name);
    }

    internal static ZDO Build(Player player, GameObject prefab, Piece piece, Vector3 pos, Quaternion rot,
        List<ZDOID> placed)
    {
        // Returns null and adds nothing to placed in no-build locations or where access is denied.
        if (Location.IsInsideNoBuildLocation(pos) || !PrivateArea.CheckAccess(pos, 0f, false, false)) return null;
        bool free = Plugin.NoStone.Value;

        GameObject go = Object.Instantiate(prefab, pos, rot);
        Piece newPiece = go.GetComponent<Piece>();
        if (newPiece) newPiece.SetCreator(player.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        go.GetComponent<WearNTear>()?.OnPlaced();

        // Resources come from the template piece's list; nothing is consumed when free.
        if (!free) player.ConsumeResources(piece.m_resources, 0);
        // The place effect plays only for the first piece of a batch, while placed is still empty.
        if (placed.Count == 0) piece.m_placeEffect.Create(pos, rot, go.transform);
        ZNetView nview = go.GetComponent<ZNetView>();
        ZDO zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
        if (zdo != null && free) zdo.Set(FreeTag, true);
        // ZDOID.None is recorded when there is no valid ZDO, so every built object still adds one
        // entry.
        placed.Add(zdo?.m_uid ?? ZDOID.None);
        Game.instance?.IncrementPlayerStat(PlayerStatType.Builds);
        return zdo;
    }

    /// <summary>No refund for pieces we made at no cost.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    private static class NoFreeRefund
    {
        /// <summary>
        /// Returning false skips the original DropResources; only pieces whose ZDO carries FreeTag
        /// are blocked.
        /// </summary>
        private static bool Prefix(Piece __instance)
        {
            return __instance.GetComponent<ZNetView>() is not { } nview || !nview.IsValid()
                || !nview.GetZDO().GetBool(FreeTag);
        }
    }
}
