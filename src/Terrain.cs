/*
 * Builds every hoe stroke in two passes over the heightmap grid. Run gathers the heightmaps in
 * reach and their terrain components, snapshots vertices for undo, dresses edges and collects the
 * vertices the shape covers. Shape then moves each collected vertex toward its target through
 * Write and paints the footprint with PaintVertex. Preview and Apply share this path, and the
 * static dry flag, set only while Preview runs, turns every write into a record on the vertex list
 * or in dryPaint. A real run ends by committing every component and resetting grass, while
 * BaseHeight, IsModified and IsPainted read single grid points back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SecondHoe
{
    /// <summary>
    /// All state here is static and shared by every call: dry, lastCapped, dryPaint, LastResults
    /// and LastDiag. Each Preview or Apply is expected to finish before the next one begins.
    /// </summary>
    internal static class Terrain
    {
        // Set while Preview runs: nothing is written to the terrain, results go to the
        // vertices and dryPaint instead.
        private static bool dry;

        // Points whose delta the height limit cut off during the last run; Preview reads it
        // back right after.
        private static int lastCapped;

        /// <summary>
        /// Patch detection uses three of these values: a painted run must reach PatchRun metres,
        /// probed in PatchStep steps out to PatchReach on each side of the point. PaintReach is how
        /// far past the disc's hard edge a paint-only stroke still paints.
        /// </summary>
        private const float PatchRun = 2f;
        private const float PatchStep = 0.5f;
        private const float PatchReach = 3f;
        private const float PaintReach = 0.5f;

        // The private fields of TerrainComp and Heightmap, and TerrainComp.Save, are reached
        // through cached field references and a delegate.
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> PaintMask =
            AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
        private static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized =
            AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        /// <summary>
        /// Operations, LastOpPoint and LastOpRadius are only written, in Commit, after the stroke's
        /// vertex writes are done.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, int> Operations =
            AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
        private static readonly AccessTools.FieldRef<TerrainComp, Vector3> LastOpPoint =
            AccessTools.FieldRefAccess<TerrainComp, Vector3>("m_lastOpPoint");
        private static readonly AccessTools.FieldRef<TerrainComp, float> LastOpRadius =
            AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> NView =
            AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Hmap =
            AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        /// <summary>
        /// DoLateUpdate is only read: a value above zero makes a real Run poke the heightmap before
        /// editing it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, int> DoLateUpdate =
            AccessTools.FieldRefAccess<Heightmap, int>("m_doLateUpdate");
        /// <summary>
        /// BuildData supplies m_baseHeights, the heights checked against each vertex and used to
        /// size the grid, and m_baseMask, the colours a restore forecast paints.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, HeightmapBuilder.HMBuildData> BuildData =
            AccessTools.FieldRefAccess<Heightmap, HeightmapBuilder.HMBuildData>("m_buildData");
        private static readonly Action<TerrainComp, bool> Save =
            AccessTools.MethodDelegate<Action<TerrainComp, bool>>(
                AccessTools.Method(typeof(TerrainComp), "Save"));

        // Paint recorded during a dry run, keyed by heightmap and vertex rather than touching
        // the terrain masks: the forecast must be read after Preview returns, when the restore
        // may already have been repainted. On apply the paint goes in via PaintMask directly
        // so it stays inside the same snapshot as the heights and the tool's own dirt.
        private static readonly List<(Heightmap, int, Color)> dryPaint =
            new List<(Heightmap, int, Color)>();

        // One row of the diagnostic readout, built up as a configuration is evaluated.
        internal static string LastDiag = "";

        // One vertex's share of a pending edit. Current is the terrain height including every
        // delta in it - the level and smooth delta together - so the applied height is expressed
        // straight in world metres and the expected land is the shape's own target surface.
        private sealed class Vertex
        {
            /// <summary>
            /// Comp is null for dry-run vertices on tiles without an initialised component; only
            /// the non-dry paths of Write and PaintVertex read it.
            /// </summary>
            internal TerrainComp Comp;
            internal Heightmap Hmap;
            internal int Index;
            /// <summary>
            /// Base is the height with all of the component's deltas taken back out, and Write
            /// measures its delta from it. Weight is 1 on the disc and falls with Outside through
            /// the blend.
            /// </summary>
            internal float Base, Current, Weight;
            // Distance beyond the disc's hard edge.
            internal float Outside;
            /// <summary>
            /// U and V are the shape's own coordinates of the cell, used for the target height, the
            /// kept test and the paint half-width. Result starts at Current and holds the forecast
            /// height after a dry Write.
            /// </summary>
            internal float U, V, X, Z, Result;
            /// <summary>
            /// Copied from the component's modified-height flag before this stroke writes anything,
            /// so the kept test in Shape sees only earlier strokes.
            /// </summary>
            internal bool Modified;
        }

        // Heights written by the last real edit, keyed by GridKey. Never filled during a
        // preview.
        internal static readonly Dictionary<long, float> LastResults =
            new Dictionary<long, float>();

        /// <summary>
        /// Filled only by Preview. MaxCut and MaxFill are the largest lowering and raising in
        /// metres, both floored at zero. Points and Where line up entry for entry with the forecast
        /// vertices, and Paint holds the separate paint records.
        /// </summary>
        internal sealed class Forecast
        {
            internal int Capped;
            internal float MaxCut;
            internal float MaxFill;
            internal readonly List<(Vector3 point, float change)> Points = new List<(Vector3 point, float change)>();
            internal readonly List<(Heightmap, int)> Where = new List<(Heightmap, int)>();
            internal readonly List<(Heightmap, int, Color)> Paint = new List<(Heightmap, int, Color)>();
        }

        /// <summary>
        /// Runs the whole stroke with dry set, so Run and Shape only fill the vertex list and
        /// dryPaint, then turns each vertex into a forecast point. The finally block clears dry
        /// even when Run throws. Example: Current 10.0 and Result 9.4 give change -0.6, so MaxCut
        /// becomes at least 0.6 and MaxFill is unchanged.
        /// </summary>
        internal static Forecast Preview(Tool tool, Shape shape)
        {
            // Cleared here and not in Run, because a real run adds nothing to it; only this
            // preview's records reach the forecast.
            dry = true;
            dryPaint.Clear();
            var vertices = new List<Vertex>();
            try
            {
                // The edit and the returned note are discarded: a dry Run returns null or the
                // no-terrain note, and the vertex list is the only result used.
                Run(tool, shape, out _, vertices);
            }
            finally
            {
                dry = false;
            }

            // lastCapped was last set by this run's final Write, or reset to zero by Run if
            // nothing was written.
            var forecast = new Forecast { Capped = lastCapped };
            foreach (Vertex v in vertices)
            {
                float change = v.Result - v.Current;
                forecast.Points.Add((new Vector3(v.X, v.Result, v.Z), change));
                forecast.Where.Add((v.Hmap, v.Index));
                forecast.MaxCut = Mathf.Max(forecast.MaxCut, -change);
                forecast.MaxFill = Mathf.Max(forecast.MaxFill, change);
            }
            // Copied rather than referenced, because the next Preview clears dryPaint.
            forecast.Paint.AddRange(dryPaint);
            return forecast;
        }

        /// <summary>
        /// With dry false, heights and paint go into the components, LastResults is refilled and
        /// the edit carries the undo snapshots. Returns the result note, or the no-terrain message
        /// with edit null.
        /// </summary>
        internal static string Apply(Tool tool, Shape shape, out Undo.Edit edit)
        {
            return Run(tool, shape, out edit, new List<Vertex>());
        }

        /// <summary>
        /// Collects the usable heightmaps and components, then walks every grid vertex of each. It
        /// snapshots and dresses where needed and adds the vertices under the disc, the blend or
        /// the paint reach to vertices. A dry run stops after Shape and returns null. A real run
        /// appends diagnostics, commits every component and returns the note.
        /// </summary>
        private static string Run(Tool tool, Shape shape, out Undo.Edit edit, List<Vertex> vertices)
        {
            // Reset for every run, so Preview never reports a count left over from an earlier run
            // that capped nothing.
            lastCapped = 0;
            if (!dry)
            {
                // The console command reads the records straight after the run, so
                // only a real edit may fill or clear them.
                LastResults.Clear();
            }

            // Restore gets no blend, so it works on the hard disc only; weight there is 1 or 0.
            float blend = tool == Tool.Restore ? 0f : Plugin.EdgeBlend.Value;
            // A dressed area runs out past the shape to carry the dirt outline.
            bool dressed = SecondHoe.Shape.Dressed(tool);
            // Example: radius 4, blend 1 and a dress radius of 6 give reach 6; without dressing
            // the reach is 5. The reach is also stored in the undo edit and passed to Commit.
            float reach = Mathf.Max(shape.Radius + blend,
                dressed ? shape.DressRadius : 0f);
            // How far a single write may raise or lower the ground.
            Compat.Limits(out float raiseLimit, out float lowerLimit);
            // FindHeightmap is the same entry TerrainOp.Initialize uses. It also gathers
            // the heightmaps of the neighbouring streams when the edge is near; each of
            // them gets its own compiler, or the edge would go missing at a stream
            // boundary even with a zero-width blend.
            var found = new List<Heightmap>();
            Heightmap.FindHeightmap(shape.Center, reach + 1f, found);

            var compilers = new List<(TerrainComp, Heightmap)>();
            // These three counters feed only the diagnostic row of a real run.
            int lodSkipped = 0;
            int noData = 0;
            int notReady = 0;
            foreach (Heightmap h in found)
            {
                // Skips entries Unity reports as destroyed.
                if (!h)
                {
                    continue;
                }
                if (h.IsDistantLod)
                {
                    // The multiplayer LOD tiles: no terrain compiler, no build data, and
                    // the claim below stalls on them. Only the full-detail tile is
                    // editable, like the reference hoe.
                    lodSkipped++;
                    continue;
                }
                // The private resolution Heightmap.GetHeight uses, so the offsets read
                // for the caps match what TerrainOp samples and writes.
                if (BuildData(h)?.m_baseHeights == null)
                {
                    noData++;
                    continue;
                }
                // A dry run only looks up a component with FindTerrainCompiler, while a real run
                // goes through GetAndCreateTerrainCompiler. In a dry run the result may be null
                // and the tile is still forecast.
                TerrainComp compiler = dry
                    ? TerrainComp.FindTerrainCompiler(h.transform.position)
                    : h.GetAndCreateTerrainCompiler();
                if (dry)
                {
                    // A compiler that never initialised holds no data.
                    if (compiler && !Initialized(compiler))
                    {
                        compiler = null;
                    }
                }
                // A dry run only reads the readiness through the diagnostic row: simulating
                // the claim here would hand out ownership and rewrite the hoe's forecasts.
                else if (!Ready(compiler))
                {
                    notReady++;
                    continue;
                }
                // A dry run can add a null compiler here. The arrays below then fall back to
                // zeroed copies, so the tile is forecast as if it carried no deltas.
                compilers.Add((compiler, h));
            }
            if (!dry)
            {
                LastDiag = $"heightmaps {found.Count} " +
                    $"(lod {lodSkipped}, no build data {noData}, comp not ready {notReady}), " +
                    $"comps used {compilers.Count}";
            }
            edit = null;
            if (compilers.Count == 0)
            {
                // edit is null on this path, so callers get no undo record.
                return "no terrain here";
            }

            // deepest and mismatched measure how far the shown heights stray from base plus
            // deltas. They are used only in the diagnostic row.
            float deepest = 0f;
            int mismatched = 0;
            // Created in a dry run too, where it gains no snapshots and is dropped by Preview.
            edit = new Undo.Edit { Center = shape.Center, Reach = reach, Tool = tool.ToString() };

            foreach ((TerrainComp compiler, Heightmap hmap) in compilers)
            {
                if (!dry && DoLateUpdate(hmap) > 0)
                {
                    // A smoothing delta queued by an unrelated op would be applied over
                    // our change when this compiler is later rebuilt. Skipped in a dry
                    // run: it would poke the live heightmap for a mesh change nobody made.
                    hmap.Poke(0, false);
                }

                // Only recorded while undo is on, and never in a dry run.
                Undo.CompSnapshot snap = Undo.Recording && !dry
                    ? new Undo.CompSnapshot { Id = NView(compiler).GetZDO().m_uid }
                    : null;

                // The grid has count = m_width + 1 vertices per side, packed row by row. Example:
                // m_width 64 gives 65 x 65 = 4225 entries.
                List<float> baseHeights = BuildData(hmap).m_baseHeights;
                int res = hmap.m_width;
                int count = res + 1;
                float scale = hmap.m_scale;
                Vector3 origin = hmap.transform.position;
                // Without a component, deltas read as zero and flags as false. The two paint
                // arrays stay null, which happens only in a dry run, where no branch below writes
                // paint through them.
                float[] levelDelta = compiler ? LevelDelta(compiler) : new float[count * count];
                float[] smoothDelta = compiler ? SmoothDelta(compiler) : new float[count * count];
                bool[] modifiedHeight = compiler ? ModifiedHeight(compiler) : new bool[count * count];
                bool[] modifiedPaint = compiler ? ModifiedPaint(compiler) : null;
                Color[] paintMask = compiler ? PaintMask(compiler) : null;

                if (baseHeights.Count != count * count ||
                    levelDelta.Length != count * count)
                {
                    // Heights and masks are packed by different resolutions, so the
                    // indices below could not be trusted.
                    continue;
                }

                for (int row = 0; row < count; row++)
                {
                    for (int col = 0; col < count; col++)
                    {
                        // Example with m_width 64 and scale 1: col 0 lies 32 m on the negative
                        // side of the tile origin, col 32 on it, and col 64 32 m on the positive
                        // side.
                        int i = row * count + col;
                        Vector3 cell = new Vector3(
                            origin.x + (col - res / 2) * scale,
                            0f,
                            origin.z + (row - res / 2) * scale);
                        // Dressing is written here only in a real run and only outside existing
                        // painted patches, so a patch bordering the strip keeps its colour.
                        bool dressHere = !dry && dressed &&
                            shape.InDressStrip(cell) && !InPatch(shape, cell);
                        // Example: with blend 2, a cell 0.5 m outside gets weight 1 - 0.5 / 2 =
                        // 0.75 and one 1.5 m outside gets 0.25. With no blend, any cell past the 1
                        // mm tolerance gets weight 0.
                        float off = shape.Outside(cell);
                        // Within 1 mm of the disc counts as on it. The boundary is exact
                        // arithmetic, so a cell sitting on it measured 0.0000x and missed
                        // both the flat outline and the ring ceiling.
                        float weight = off <= 0.001f ? 1f
                            : blend > 0f ? Mathf.Clamp01(1f - off / blend) : 0f;
                        // A paint-only stroke of any tool except Raise also reaches cells up to
                        // PaintReach outside the disc at zero weight, so those cells are
                        // snapshotted and collected for painting.
                        bool paintOutside = shape.PaintOnly &&
                            tool != Tool.Raise && off <= PaintReach;
                        // The snapshot is taken before any write to this vertex, both the dressing
                        // just below and the shaping later in Shape, so undo returns the state
                        // from before the stroke.
                        if (snap != null && (dressHere || weight > 0f || paintOutside))
                        {
                            Record(compiler, snap, i);
                        }
                        // The dry counterpart of dressHere, recorded so the forecast shows the
                        // dirt outline.
                        if (dry && dressed && shape.InDressStrip(cell) && !InPatch(shape, cell))
                        {
                            dryPaint.Add((hmap, i, Heightmap.m_paintMaskDirt));
                        }
                        if (dressHere)
                        {
                            // World-grid vertices too: the forecast's flat area outside the
                            // clip has to read as dirt.
                            Color dirt = Heightmap.m_paintMaskDirt;
                            modifiedPaint[i] = true;
                            paintMask[i] = new Color(dirt.r, dirt.g, dirt.b, paintMask[i].a);
                        }
                        // Cells outside both the weighted area and the paint reach stop here,
                        // after any dressing.
                        if (weight <= 0f && !paintOutside)
                        {
                            continue;
                        }

                        if (tool == Tool.Restore && dry)
                        {
                            // Forecast only: the base height carries no noise of its
                            // own, the noise was applied at dig time.
                            float current = hmap.GetHeight(col, row) + origin.y;
                            // Result is the height with both deltas removed, so the forecast
                            // change for this vertex is minus their sum.
                            vertices.Add(new Vertex
                            {
                                Current = current,
                                Result = current - (levelDelta[i] + smoothDelta[i]),
                                X = cell.x,
                                Z = cell.z,
                                Hmap = hmap,
                                Index = i
                            });
                            // The paint restores to what the engine would draw there,
                            // not clear to white: a hoed point under the dressing ring
                            // must forecast as the thick dirt overlay it actually is.
                            Color[] baseMask = BuildData(hmap).m_baseMask;
                            if (baseMask != null && i < baseMask.Length)
                            {
                                dryPaint.Add((hmap, i, baseMask[i]));
                            }
                        }
                        else if (tool == Tool.Restore)
                        {
                            // Clears the deltas and paint this component holds for the vertex.
                            levelDelta[i] = 0f;
                            smoothDelta[i] = 0f;
                            ModifiedHeight(compiler)[i] = false;
                            modifiedPaint[i] = false;
                            // Only the colour is cleared; the alpha channel is carried over
                            // unchanged.
                            paintMask[i] = new Color(0f, 0f, 0f, paintMask[i].a);
                        }
                        else
                        {
                            // current is the drawn height. Subtracting both deltas gives the
                            // height before this component's edits, which becomes Base and the
                            // zero point for Write's delta.
                            float current = hmap.GetHeight(col, row) + origin.y;
                            float result = current - (levelDelta[i] + smoothDelta[i]);
                            // Example: result 12.30 against a base of 12.20 drifts 0.10 m, over
                            // the 5 cm limit, so the vertex counts as mismatched.
                            float drift = Mathf.Abs(result - (baseHeights[i] + origin.y));
                            if (drift > 0.05f)
                            {
                                mismatched++;
                            }
                            deepest = Mathf.Max(deepest, drift);
                            vertices.Add(new Vertex
                            {
                                Comp = compiler,
                                Hmap = hmap,
                                Index = i,
                                Base = result,
                                Current = current,
                                Result = current,
                                Weight = weight,
                                Outside = off,
                                U = shape.U(cell),
                                V = shape.V(cell),
                                X = cell.x,
                                Z = cell.z,
                                Modified = modifiedHeight[i]
                            });
                        }
                    }
                }

                // Empty snapshots are dropped, so an edit lists only components that had a vertex
                // recorded.
                if (snap != null && snap.Index.Count > 0)
                {
                    edit.Comps.Add(snap);
                }
            }

            // A dry run returns before the diagnostics, the commits and the grass reset. A dry
            // Restore skips Shape because its vertices already hold their results.
            if (dry)
            {
                if (tool != Tool.Restore)
                {
                    Shape(tool, shape, vertices, raiseLimit, lowerLimit);
                }
                return null;
            }

            LastDiag += $", vertices {vertices.Count}";
            if (Plugin.DevLoaded)
            {
                // Each GetHeight folds in every legacy TerrainModifier touching its own stream
                // tile, so those in reach are counted and named for the readout.
                int modifiersInReach = 0;
                int modifiersPlayer = 0;
                var modifierNames = new HashSet<string>();
                foreach (TerrainModifier mod in TerrainModifier.GetAllInstances())
                {
                    if (!mod || !mod.enabled)
                    {
                        continue;
                    }
                    Vector3 mp = mod.transform.position - shape.Center;
                    // A modifier counts when its horizontal distance is within reach plus its
                    // radius. Example: reach 5 and radius 3 admit one up to 8 m away.
                    if (new Vector2(mp.x, mp.z).magnitude > reach + mod.GetRadius())
                    {
                        continue;
                    }
                    modifiersInReach++;
                    if (mod.m_playerModifiction)
                    {
                        modifiersPlayer++;
                    }
                    // The set keeps each prefab name once, however many instances are in reach.
                    modifierNames.Add(Utils.GetPrefabName(mod.gameObject.name));
                }
                LastDiag += $", modifier offset (shown - deltas vs world base): worst {deepest:0.00} m, " +
                    $"{mismatched} vertices off > 5 cm, legacy TerrainModifiers in reach " +
                    $"{modifiersInReach} (player {modifiersPlayer})" +
                    (modifierNames.Count > 0
                        ? " [" + string.Join(", ", modifierNames) + "]"
                        : "");
            }
            // Restore has already written its changes in the vertex loop, so only the other tools
            // go through Shape here.
            string note = tool == Tool.Restore
                ? "restored"
                : Shape(tool, shape, vertices, raiseLimit, lowerLimit);
            if (dressed)
            {
                note += ", edges dressed";
            }
            // A component's poke covers only its own stream tile, adjacent tiles share
            // vertices along their borders, and a component just claimed must be saved
            // too: a client would rebuild its tile from deltas that were never written.
            foreach ((TerrainComp compiler, Heightmap hmap) in compilers)
            {
                Commit(compiler, hmap, shape.Center, reach);
            }
            if (ClutterSystem.instance)
            {
                // Grass is reset one metre beyond the reach, the same margin used to gather
                // heightmaps.
                ClutterSystem.instance.ResetGrass(shape.Center, reach + 1f);
            }
            return note;
        }

        // The terrain under a point, with this component's deltas taken back out.
        internal static bool BaseHeight(Vector3 p, out float height)
        {
            // Returns false with height 0 when no full-detail heightmap lies under p.
            height = 0f;
            Heightmap h = SecondHoe.Shape.BestHeightmap(p);
            if (!h || h.IsDistantLod)
            {
                return false; // an LOD tile has no terrain compiler to carry the mark
            }
            // The private base-height resolution, the one Heightmap.GetHeight samples, so
            // the cell matches what the terrain compiler will write.
            int res = h.m_width;
            int count = res + 1;
            Vector3 orig = h.transform.position;
            // The point snaps to the nearest vertex and is clamped into the tile, so a point just
            // past the edge reads the border vertex. Example: m_width 64, scale 1 and p.x 3.6 m
            // past the origin give gx = 4 + 32 = 36.
            int gx = Mathf.Clamp(Mathf.RoundToInt((p.x - orig.x) / h.m_scale) + res / 2, 0, res);
            int gz = Mathf.Clamp(Mathf.RoundToInt((p.z - orig.z) / h.m_scale) + res / 2, 0, res);
            height = h.GetHeight(gx, gz) + orig.y;
            TerrainComp comp = TerrainComp.FindTerrainCompiler(p);
            // Deltas are taken out only when the component found for p is initialised and belongs
            // to the same heightmap h; otherwise the shown height is returned as it is.
            if (comp && Initialized(comp) && Hmap(comp) == h)
            {
                int i = gz * count + gx;
                float[] level = LevelDelta(comp);
                float[] smooth = SmoothDelta(comp);
                if (level != null && i < level.Length)
                {
                    // A missing or short smooth array counts as zero.
                    height -= level[i] + (smooth != null && i < smooth.Length ? smooth[i] : 0f);
                }
            }
            return true;
        }

        // Whether a stroke already moved the grid point under p.
        internal static bool IsModified(Vector3 p)
        {
            // Unlike BaseHeight, this uses the component's own heightmap and returns false for a
            // point off its grid instead of clamping.
            TerrainComp comp = TerrainComp.FindTerrainCompiler(p);
            Heightmap h = comp ? Hmap(comp) : null;
            if (!h || !Initialized(comp))
            {
                return false; // no initialised component there
            }
            int res = h.m_width;
            int count = res + 1; // the paint mask is (m_width + 1) per side
            Vector3 orig = h.transform.position;
            int gx = Mathf.RoundToInt((p.x - orig.x) / h.m_scale) + res / 2;
            int gz = Mathf.RoundToInt((p.z - orig.z) / h.m_scale) + res / 2;
            if (gx < 0 || gz < 0 || gx >= count || gz >= count)
            {
                return false;
            }
            bool[] mod = ModifiedHeight(comp);
            int i = gz * count + gx;
            return i < mod.Length && mod[i];
        }

        // Whether the grid point under p carries a painted colour.
        internal static bool IsPainted(Vector3 p)
        {
            TerrainComp comp = TerrainComp.FindTerrainCompiler(p);
            Heightmap h = comp ? Hmap(comp) : null;
            if (!h || !Initialized(comp))
            {
                return false;
            }
            int res = h.m_width;
            int count = res + 1; // the paint mask is (m_width + 1) per side
            Vector3 orig = h.transform.position;
            int gx = Mathf.RoundToInt((p.x - orig.x) / h.m_scale) + res / 2;
            int gz = Mathf.RoundToInt((p.z - orig.z) / h.m_scale) + res / 2;
            if (gx < 0 || gz < 0 || gx >= count || gz >= count)
            {
                return false;
            }
            int i = gz * count + gx;
            bool[] mod = ModifiedPaint(comp);
            if (i >= mod.Length || !mod[i])
            {
                return false;
            }
            Color mask = PaintMask(comp)[i];
            // Alpha is ignored. A flagged vertex whose colour channels are all 0.3 or below reads
            // as unpainted.
            return Mathf.Max(mask.r, Mathf.Max(mask.g, mask.b)) > 0.3f;
        }

        // Painted ground counts as a patch when a run of painted points at least PatchRun
        // metres long, counted both ways from the point, crosses it along one of three axes.
        private static bool InPatch(Shape shape, Vector3 p)
        {
            if (!IsPainted(p))
            {
                return false;
            }
            foreach (float deg in new[] { 0f, 45f, -45f })
            {
                float a = deg * Mathf.Deg2Rad;
                // The three axes are the shape's right direction and the two diagonals 45 degrees
                // to either side of it.
                Vector3 dir = shape.Right * Mathf.Cos(a) + shape.Forward * Mathf.Sin(a);
                // The point itself counts as one step, and every step is 0.5 m. Example: 2 painted
                // steps ahead and 1 behind give 0.5 * (1 + 2 + 1) = 2 m, which meets PatchRun.
                // With 1 and 1 the run is 1.5 m and the next axis is tried.
                float run = 0.5f * (1 + Run(shape, p, dir) + Run(shape, p, -dir));
                if (run >= PatchRun)
                {
                    return true;
                }
            }
            return false;
        }

        // Consecutive 0.5 m steps along dir, nearest point first: each step has to lie
        // outside the shape and on already-painted ground.
        private static int Run(Shape shape, Vector3 p, Vector3 dir)
        {
            int depth = 0;
            // Probes at 0.5, 1.0 and so on up to 3.0 m, at most six steps. The small tolerance
            // keeps the 3.0 m step inside the loop.
            for (float d = PatchStep; d <= PatchReach + 0.001f; d += PatchStep)
            {
                Vector3 q = p + dir * d;
                // The walk stops at the first step that lands on the shape or within 1 mm of it,
                // or on unpainted ground.
                if (shape.Outside(q) <= 0.001f || !IsPainted(q))
                {
                    break;
                }
                depth++;
            }
            return depth;
        }

        /// <summary>
        /// Requires a valid network view and an initialised component. When the caller is not the
        /// owner it asks for ownership and still returns true, so the edit goes ahead in the same
        /// call.
        /// </summary>
        internal static bool Ready(TerrainComp comp)
        {
            ZNetView nv = comp ? NView(comp) : null;
            if (!comp || !nv || !nv.IsValid() || !Initialized(comp))
            {
                return false;
            }
            if (!nv.IsOwner())
            {
                nv.ClaimOwnership();
            }
            return true;
        }

        // Counts the operation on this component, saves it and rebuilds its heightmap.
        internal static void Commit(TerrainComp comp, Heightmap hmap, Vector3 center, float reach)
        {
            // Called once per component, after every vertex write of the stroke.
            Operations(comp)++;
            LastOpPoint(comp) = center;
            LastOpRadius(comp) = reach;
            Save(comp, false);
            if (hmap)
            {
                hmap.Poke(1, false);
            }
        }

        // Records one vertex's level, smooth, modified flags and paint before it changes.
        private static void Record(TerrainComp comp, Undo.CompSnapshot snap, int i)
        {
            // All six lists grow together, so entry k in each belongs to Index[k], and Restore
            // depends on that pairing. Run visits each index of a component once, so a vertex
            // appears at most once per snapshot.
            snap.Index.Add(i);
            snap.Level.Add(LevelDelta(comp)[i]);
            snap.Smooth.Add(SmoothDelta(comp)[i]);
            snap.ModifiedHeight.Add(ModifiedHeight(comp)[i]);
            snap.ModifiedPaint.Add(ModifiedPaint(comp)[i]);
            snap.Paint.Add(PaintMask(comp)[i]);
        }

        // Rewrites one vertex from its recorded values. Routed through the component's own
        // mask arrays rather than the TerrainComp methods: undo is a rare whole-vertex
        // write and the protected surface buys nothing for it.
        internal static void Restore(TerrainComp comp, Undo.CompSnapshot snap)
        {
            float[] levelDelta = LevelDelta(comp);
            float[] smoothDelta = SmoothDelta(comp);
            bool[] modifiedHeight = ModifiedHeight(comp);
            bool[] modifiedPaint = ModifiedPaint(comp);
            Color[] paintMask = PaintMask(comp);
            for (int k = 0; k < snap.Index.Count; k++)
            {
                int i = snap.Index[k];
                // Indices outside the current arrays are skipped instead of throwing.
                if (i < 0 || i >= levelDelta.Length)
                {
                    continue;
                }
                levelDelta[i] = snap.Level[k];
                smoothDelta[i] = snap.Smooth[k];
                modifiedHeight[i] = snap.ModifiedHeight[k];
                modifiedPaint[i] = snap.ModifiedPaint[k];
                paintMask[i] = snap.Paint[k];
            }
        }

        // Paints one vertex: the tool's material within the paint half-width, plain dirt
        // beyond it.
        private static void PaintVertex(Tool tool, Shape shape, Vertex v, Color colour)
        {
            if (tool == Tool.Restore)
            {
                return;
            }
            // Inside the flat holds the tool's material; the next metres out run on
            // Dirt alone so the clipmaps give the ring a tapering belt of dirt.
            Color paint = Mathf.Abs(v.V) <= shape.PaintHalfWidth + 0.001f
                ? colour
                : Heightmap.m_paintMaskDirt;
            if (dry)
            {
                // Never through PaintMask: the forecast reads this after the restore may
                // already have repainted, so the component is the wrong place for it.
                dryPaint.Add((v.Hmap, v.Index, paint));
                return;
            }
            Color[] mask = PaintMask(v.Comp);
            // Only the colour channels change; alpha is kept from the mask.
            mask[v.Index] = new Color(paint.r, paint.g, paint.b, mask[v.Index].a);
            ModifiedPaint(v.Comp)[v.Index] = true;
        }

        // Rounded world position keys a point on the one-metre grid.
        internal static long GridKey(float x, float z)
        {
            // x goes into the high 32 bits and z, as its unsigned bit pattern, into the low 32, so
            // a negative z cannot spill into x. Example: x 3.4 and z -2.6 round to 3 and -3,
            // giving 0x00000003FFFFFFFD.
            return ((long)Mathf.RoundToInt(x) << 32) ^ (uint)Mathf.RoundToInt(z);
        }

        // Writes one vertex's height through the level delta the engine applies when it
        // draws, and flags it modified so the stroke stays across a rebuild.
        private static void Write(Vertex v, float height, float raiseLimit, float lowerLimit, ref int capped)
        {
            // Example: Base 10, height 19, limits +8/-4: the delta of 9 is clamped to 8, capped
            // rises and the point lands at 18. Height 5 gives -5, clamped to -4, landing at 6.
            float delta = height - v.Base;
            if (delta > raiseLimit || delta < -lowerLimit)
            {
                capped++;
                // The delta is held to the height limits.
                delta = Mathf.Clamp(delta, -lowerLimit, raiseLimit);
            }
            // Mirrors the running count after every write, so once Shape finishes it holds the
            // stroke's total for Preview.
            lastCapped = capped;
            if (!dry)
            {
                // Stores the final clamped height. A later vertex with the same rounded position,
                // such as a border vertex shared with the next tile, overwrites the earlier entry.
                LastResults[GridKey(v.X, v.Z)] = v.Base + delta;
            }
            if (dry)
            {
                // Forecast only: no mask, no modified flag. The real apply keeps its own
                // list, so reading Result afterwards still yields the forecast.
                v.Result = v.Base + delta;
                return;
            }
            // Smoothing is zeroed so the level delta alone sets the vertex to Base plus delta.
            LevelDelta(v.Comp)[v.Index] = delta;
            SmoothDelta(v.Comp)[v.Index] = 0f;
            ModifiedHeight(v.Comp)[v.Index] = true;
        }

        // Uneven ground, sampled in world space so it lines up across strokes: a broad swell
        // with smaller hollows and ridges laid over it, two octaves of Perlin noise.
        private static float Lump(Vertex v)
        {
            // Each term maps PerlinNoise's 0 to 1 output onto -1 to 1. The weighted sum can reach
            // 1.2 in size, hence the clamp; Shape scales the result by lumpiness.
            float swell = Mathf.PerlinNoise(v.X / 6f + 1000f, v.Z / 6f + 1000f) * 2f - 1f;
            float hollow = Mathf.PerlinNoise(v.X / 2.5f + 3000f, v.Z / 2.5f + 3000f) * 2f - 1f;
            return Mathf.Clamp(swell * 0.75f + hollow * 0.45f, -1f, 1f);
        }

        // Moves the pending vertices towards the shape's target surface and paints the
        // footprint; returns the note for the result line, or null in a dry run.
        private static string Shape(Tool tool, Shape shape, List<Vertex> vertices, float raiseLimit, float lowerLimit)
        {
            // A negative Step makes Raise work downward. For Raise, Step also caps how far one
            // write moves a vertex.
            float step = Plugin.Step.Value;
            bool down = step < 0f;
            bool raise = tool == Tool.Raise;
            // levelStep is zero, meaning no cap, unless the tool is Level and the step exceeds 1
            // mm; it then caps each move in both directions.
            float levelStep = tool == Tool.Level && Mathf.Abs(step) > 0.001f ? Mathf.Abs(step) : 0f;
            int capped = 0;
            float maxCut = 0f;
            float maxFill = 0f;
            Vector2 cutAt = Vector2.zero;
            Vector2 fillAt = Vector2.zero;
            Color colour = tool == Tool.Pave ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskDirt;
            // Raise always shapes, even when the shape asks for paint only.
            bool paintOnly = shape.PaintOnly && tool != Tool.Raise;
            float lumpiness = Plugin.LumpsActive(tool) ? Plugin.Lumpiness.Value : 0f;
            int painted = 0;
            foreach (Vertex v in vertices)
            {
                // A vertex an earlier stroke already moved, whose U the shape's Kept accepts, is
                // only repainted and not reshaped.
                bool kept = v.Modified && shape.Kept(v.U);
                if (paintOnly || kept)
                {
                    // Paint covers the full-weight disc and, on a paint-only stroke, the band up
                    // to PaintReach outside it.
                    if (v.Weight >= 1f || paintOnly && v.Outside <= PaintReach)
                    {
                        PaintVertex(tool, shape, v, colour);
                        painted++;
                    }
                    // With lumpiness on, a paint-only stroke still roughens vertices that are not
                    // kept, around their current height and scaled by weight, without moving them
                    // to a target.
                    if (paintOnly && !kept && lumpiness > 0f)
                    {
                        Write(v, v.Current + Lump(v) * lumpiness * v.Weight, raiseLimit, lowerLimit, ref capped);
                    }
                    continue;
                }

                float target = shape.TargetAt(v.U, v.X, v.Z) + Lump(v) * lumpiness;
                // For Raise, down sets the direction: an upward stroke skips vertices already at
                // or above the target, a downward one those at or below it.
                if (tool == Tool.Raise && (down ? v.Current <= target : v.Current >= target))
                {
                    // Already at or past the target: only the footprint is painted.
                    if (v.Weight >= 1f)
                    {
                        PaintVertex(tool, shape, v, colour);
                    }
                    continue;
                }
                // Example: Current 10, target 12 and Step 0.5 limit the target to 10.5. With Step
                // -0.5 and target 8, the target becomes 9.5.
                if (raise && Mathf.Abs(step) > 0.001f)
                {
                    target = down
                        ? Mathf.Max(target, v.Current + step)
                        : Mathf.Min(target, v.Current + step);
                }
                if (levelStep > 0f)
                {
                    // Example: levelStep 0.3, Current 10 and target 9 give a target of 9.7.
                    target = v.Current + Mathf.Clamp(target - v.Current, -levelStep, levelStep);
                }
                // The blend weight shortens the move at the edge: weight 0.75 takes Current 10
                // toward 10.5 only as far as 10.375.
                float height = Mathf.Lerp(v.Current, target, v.Weight);
                // Cut and fill are measured before Write's clamp, so they report the height asked
                // for rather than the height written.
                if (v.Current - height > maxCut)
                {
                    maxCut = v.Current - height;
                    cutAt = new Vector2(v.U, v.V);
                }
                if (height - v.Current > maxFill)
                {
                    maxFill = height - v.Current;
                    fillAt = new Vector2(v.U, v.V);
                }
                Write(v, height, raiseLimit, lowerLimit, ref capped);
                if (v.Weight >= 1f)
                {
                    PaintVertex(tool, shape, v, colour);
                }
            }

            if (dry)
            {
                return null;
            }
            if (paintOnly)
            {
                LastDiag += $", painted {painted}";
            }
            LastDiag += $", deepest cut {maxCut:0.00} m at u/v {cutAt.x:0.0}/{cutAt.y:0.0}, " +
                $"highest fill {maxFill:0.00} m at u/v {fillAt.x:0.0}/{fillAt.y:0.0}";
            // Raise and Level put the step description ahead of the shape's own.
            string note = tool == Tool.Raise || tool == Tool.Level
                ? Plugin.DescribeStep(tool) + ", " + shape.Describe()
                : shape.Describe();
            if (lumpiness > 0f)
            {
                note += $", lumpiness {lumpiness:0.00} m";
            }
            if (capped > 0)
            {
                // Example: 3 capped points with limits 8 and 4 read as "3 points at the height
                // limit (+8/-4 m)".
                note += $", {capped} points at the height limit (+{raiseLimit:0.#}/-{lowerLimit:0.#} m)";
            }
            return note;
        }
    }
}
