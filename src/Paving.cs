/*
 * Lays floor pieces of a chosen material on a metre grid over the shape. Run turns the material's
 * prefabs into tiles with distinct footprints and marks the cells that lie outside a circle or
 * already hold a piece. It then walks the grid, placing at each free cell the largest tile that
 * fits. Place sets each tile at the shape's surface, lifted by the configured lift, the material's
 * extra and its stack layer; Layer finds the lowest layer not yet tagged on the pieces under the
 * footprint. Each laid piece is tagged with its layer and its id added to the caller's list, and a
 * failed material check stops the walk.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SecondHoe
{
    // Paving lays floor pieces of the chosen material over the levelled area, the
    // biggest that fit first. Each piece is tagged with its layer, so a new pass
    // over old paving goes a little above it.
    internal static class Paving
    {
        /// <summary>
        /// ZDO int key holding layer + 1, so tags run from 1 to Layers and an untagged piece reads
        /// as 0.
        /// </summary>
        internal const string PaveTag = "2ndHoe_pave";
        /// <summary>
        /// Per layer of height: layer 2 sits 2 × 0.006 = 0.012 m above layer 0.
        /// </summary>
        private const float LayerStep = 0.006f;   // a few slices above the last
        private const int Layers = 4;             // a full stack reuses the top layer

        private sealed class Spec
        {
            internal string Name;
            internal string[] Prefabs;
            internal float Extra;                  // this set's lift above the ground
        }

        /// <summary>
        /// Prefab names per material. Their order only decides which one is kept when two share a
        /// footprint, because Resolve re-sorts them by area.
        /// </summary>
        private static readonly Dictionary<PavingMaterial, Spec> Specs
            = new Dictionary<PavingMaterial, Spec>
        {
            { PavingMaterial.Stone, new Spec
                { Name = "Stone Floor", Prefabs = new[] { "stone_floor_2x2" }, Extra = 0.1f } },
            { PavingMaterial.BlackMarble, new Spec
                { Name = "Black Marble", Prefabs = new[] { "blackmarble_2x2x1", "blackmarble_floor",
                    "blackmarble_2x1x1", "blackmarble_1x1" }, Extra = 0.05f } },
            { PavingMaterial.Grausten, new Spec
                { Name = "Grausten", Prefabs = new[] { "Piece_grausten_floor_4x4",
                    "Piece_grausten_floor_2x2", "Piece_grausten_floor_1x1" }, Extra = 0.1f } },
        };

        private sealed class Tile
        {
            internal GameObject Prefab;
            internal Piece Piece;
            internal Trim.Measure Measure;
            internal int X, Z;                    // footprint in whole metres
        }

        /// <summary>
        /// Materials with no Spec, such as Default, are named "Default".
        /// </summary>
        internal static string Name(PavingMaterial m)
            => Specs.TryGetValue(m, out var spec) ? spec.Name : "Default";

        internal static bool Applies(Tool tool)
            => tool == Tool.Pave && Plugin.PavingMaterial.Value != PavingMaterial.Default;

        // one tile per distinct footprint, a turned footprint counting as the same,
        // the largest area first
        private static List<Tile> Resolve(Spec spec)
        {
            var tiles = new List<Tile>();
            // Keys are (smaller side, larger side), so a 2×1 and a 1×2 footprint collide and only
            // the first listed prefab is kept.
            var seen = new HashSet<(int, int)>();
            foreach (string name in spec.Prefabs)
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                var piece = prefab ? prefab.GetComponent<Piece>() : null;
                // Names with no prefab in this game, or with a prefab that has no Piece, are
                // skipped.
                if (!piece)
                    continue;
                var m = Trim.MeasureOf(prefab);
                // Measured sizes are rounded to whole metres, at least 1 each. For example, 1.96 ×
                // 0.98 becomes 2 × 1.
                int fx = Mathf.Max(1, Mathf.RoundToInt(m.Size.x));
                int fz = Mathf.Max(1, Mathf.RoundToInt(m.Size.z));
                if (!seen.Add((Mathf.Min(fx, fz), Mathf.Max(fx, fz))))
                    continue;
                tiles.Add(new Tile { Prefab = prefab, Piece = piece, Measure = m, X = fx, Z = fz });
            }
            // Largest area first: footprints 4×4, 2×2 and 1×1 sort by areas 16, 4 and 1, so the
            // last tile is always the smallest.
            tiles.Sort((a, b) => (b.X * b.Z).CompareTo(a.X * a.Z));
            return tiles;
        }

        // fill the selection on a metre grid with the biggest tiles that still fit,
        // and the smallest where none does. Cells outside a circle or already holding
        // a piece are skipped. The pieces laid are added to 'placed'.
        internal static string Run(Player player, Shape shape, List<ZDOID> placed)
        {
            // Returns null, adding nothing to the message, for a material without a Spec or when
            // no ZNetScene exists.
            if (!Specs.TryGetValue(Plugin.PavingMaterial.Value, out var spec)
                || !ZNetScene.instance)
                return null;
            var tiles = Resolve(spec);
            if (tiles.Count == 0)
                return $"paving: no {spec.Name} pieces in this game";

            // Rows run across the shape and columns along it, one per metre. A half width of 2.5
            // gives 5 rows, whose centres are at v = -2, -1, 0, 1 and 2.
            int rows = Mathf.RoundToInt(2f * shape.HalfWidth);
            int cols = Mathf.RoundToInt(2f * shape.HalfLength);
            var taken = new bool[rows, cols];
            var flat = Quaternion.LookRotation(shape.Forward);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    float v = r - shape.HalfWidth + 0.5f;     // metres from the baseline, across
                    float u = c - shape.HalfLength + 0.5f;    // and along
                    taken[r, c] = (shape.Circle && shape.Outside(shape.At(u, v)) > 0f)
                        || Occupied(shape, flat, v, u);
                }

            int added = 0;
            string stopped = null;
            // Walks column by column along the shape and down each column across it. A non-null
            // stop reason ends both loops.
            for (int c = 0; c < cols && stopped == null; c++)
                for (int r = 0; r < rows && stopped == null; r++)
                {
                    if (taken[r, c])
                        continue;
                    Tile tile = null;
                    bool turned = false;
                    int fu = 0, fv = 0;
                    foreach (var t in tiles)
                    {
                        // Each tile is tried as listed, then turned a quarter. A square is tried
                        // once, because turning it changes nothing.
                        foreach (bool turn in t.X == t.Z ? new[] { false } : new[] { false, true })
                        {
                            // a is the extent along (fu) and b the extent across (fv). Unturned,
                            // the tile's Z runs along; turned, its X runs along.
                            int a = turn ? t.X : t.Z, b = turn ? t.Z : t.X;
                            if (Fits(taken, r, c, b, a))
                            {
                                tile = t; turned = turn; fu = a; fv = b;
                                break;
                            }
                        }
                        if (tile != null)
                            break;
                    }
                    float c0 = c, r0 = r;
                    if (tile == null)
                    {
                        // nothing fits here, take the smallest anyway, clamped onto the
                        // field, or centred across it where the field is smaller
                        tile = tiles[tiles.Count - 1];
                        fu = tile.Z;
                        fv = tile.X;
                        c0 = cols >= fu ? Mathf.Clamp(c, 0, cols - fu) : (cols - fu) * 0.5f;
                        r0 = rows >= fv ? Mathf.Clamp(r, 0, rows - fv) : (rows - fv) * 0.5f;
                    }
                    for (int a = 0; a < fv; a++)
                        for (int b = 0; b < fu; b++)
                        {
                            // FloorToInt turns a centred −0.5 into −1, and cells off the grid are
                            // skipped by the bounds test.
                            int cc = Mathf.FloorToInt(c0) + b;
                            int rr = Mathf.FloorToInt(r0) + a;
                            if (cc >= 0 && cc < cols && rr >= 0 && rr < rows)
                                taken[rr, cc] = true;
                        }
                    // Centre of the footprint in shape coordinates. With a half length of 2.5, c0
                    // = 0 and fu = 2, u0 = −1.5, halfway between the centres of cells 0 and 1.
                    float u0 = -shape.HalfLength + c0 + fu * 0.5f;
                    float v0 = -shape.HalfWidth + r0 + fv * 0.5f;
                    int before = placed.Count;
                    stopped = Place(player, shape, spec, tile, turned, u0, v0, fu, fv, placed);
                    // The count comes from the growth of the list, so a piece that Place did not
                    // add is not counted.
                    added += placed.Count - before;
                }

            string note = $"{added} {spec.Name} paving";
            return stopped == null ? note : note + ", stopped: " + stopped;
        }

        /// <summary>
        /// The first index is the row across and the second the column along: the block is fv rows
        /// by fu columns from the given corner. It fails if it runs off the grid or meets a taken
        /// cell.
        /// </summary>
        private static bool Fits(bool[,] taken, int r, int c, int fv, int fu)
        {
            if (r + fv > taken.GetLength(0) || c + fu > taken.GetLength(1))
                return false;
            for (int a = 0; a < fv; a++)
                for (int b = 0; b < fu; b++)
                    if (taken[r + a, c + b])
                        return false;
            return true;
        }

        // whether a piece already stands in this cell, probed in its middle at
        // ground height
        private static bool Occupied(Shape shape, Quaternion flat, float v, float u)
        {
            Vector3 center = shape.At(u, v);
            center.y = shape.Surface(u, v);
            // A small box at the cell's ground height, turned to the shape's forward, on all
            // layers with triggers ignored. Any collider belonging to a Piece marks the cell.
            int count = Physics.OverlapBoxNonAlloc(center, new Vector3(0.2f, 0.4f, 0.2f), Hits, flat,
                -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (Hits[i] && Hits[i].GetComponentInParent<Piece>())
                    return true;
            return false;
        }

        /// <summary>
        /// One buffer shared by Occupied and Layer. Overlaps beyond 256 are not returned, and
        /// entries past the returned count are never read.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[256];

        // the lowest paving layer not yet taken under this footprint
        private static int Layer(Vector3 center, Quaternion rot, int fu, int fv)
        {
            var taken = new bool[Layers];
            // Shrunk by 0.05 m on each side so pieces only touching the footprint's edge are not
            // counted. X spans across and Z spans along.
            var half = new Vector3(fv * 0.5f - 0.05f, 0.5f, fu * 0.5f - 0.05f);
            int count = Physics.OverlapBoxNonAlloc(center, half, Hits, rot,
                -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var piece = Hits[i] ? Hits[i].GetComponentInParent<Piece>() : null;
                var view = piece ? piece.GetComponent<ZNetView>() : null;
                if (!view || !view.IsValid())
                    continue;
                int l = view.GetZDO().GetInt(PaveTag);
                // Tags outside 1..Layers, including 0 for untagged pieces, are ignored.
                if (l > 0 && l <= Layers)
                    taken[l - 1] = true;
            }
            // For example, tags 1 and 2 present under the footprint return layer 2, which is later
            // stored as tag 3.
            for (int l = 0; l < Layers; l++)
                if (!taken[l])
                    return l;
            return Layers - 1;                    // a full stack takes the top layer again
        }

        private static string Place(Player player, Shape shape, Spec spec, Tile tile,
            bool turned, float u, float v, int fu, int fv, List<ZDOID> placed)
        {
            // CanAfford returns a reason when the player cannot pay. That reason becomes Run's
            // stop note, and nothing is placed.
            string reason = Trim.CanAfford(player, tile.Piece);
            if (reason != null)
                return reason;
            var m = tile.Measure;
            // Faces the shape's along direction at this point over the tile's length. A turned
            // tile gets a further −90° yaw.
            var rot = Quaternion.LookRotation(shape.AlongAt(u, v, fu))
                * (turned ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity);
            var want = shape.At(u, v);
            float ground = shape.Surface(u, v);
            want.y = ground;
            // Probed at ground height with the shape's forward rotation, the same frame Occupied
            // uses, whatever the tile's own turn.
            int layer = Layer(want, Quaternion.LookRotation(shape.Forward), fu, fv);
            // For Stone with a lift of 0 on layer 1, the target height is ground + 0.1 + 0.006 =
            // ground + 0.106.
            want.y = ground + Plugin.PavingLift.Value + spec.Extra + layer * LayerStep;
            // Subtracts the measured centre offset, turned with the piece and raised by half its
            // height. This puts the top of the piece's measured bounds at the target point.
            var pos = want - rot * new Vector3(m.Center.x, m.Center.y + m.Size.y * 0.5f, m.Center.z);
            var zdo = Trim.Build(player, tile.Prefab, tile.Piece, pos, rot, placed);
            // The layer tag is set only when Build returns a ZDO.
            zdo?.Set(PaveTag, layer + 1);
            return null;
        }
    }
}
