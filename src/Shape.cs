/*
 * Models one terrain-tool stroke as a rectangle or circle in its own frame, with U along Forward
 * and V along Right, and decides the height each point should be brought to. Build sets the frame
 * from the player's facing or the area lock and picks an anchor height by mode. Classify then
 * measures the ground to set slope, grade and steepness, Area mode re-anchors to the detrended
 * average, and an active height lock replaces the anchor before Join tries to meet road already
 * laid at either end. Once Joined, Target, SlopeAt and Surface read Joint's curves instead of the
 * straight line, and Describe turns the result into player text. Every ground probe goes through
 * GroundHeight, which prefers full-detail heightmaps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace SecondHoe
{
    // The shape a drag makes, laid out along the way the player is facing: U runs out ahead of
    // them, V to either side.

    internal sealed class Shape
    {
        /// <summary>
        /// Middle of the shape; its y is carried into At, and EdgeAverage and AreaAverage fall back
        /// to it when no ground answers.
        /// </summary>
        internal Vector3 Center;
        /// <summary>
        /// Unit horizontal vector that U is measured along; Right is it turned a quarter turn
        /// clockwise seen from above, so the two stay perpendicular and V grows to the player's
        /// right.
        /// </summary>
        internal Vector3 Forward;
        internal Vector3 Right;
        /// <summary>
        /// HalfWidth spans V and HalfLength spans U; for a circle HalfLength is the radius and
        /// HalfWidth is set equal to it.
        /// </summary>
        internal float HalfWidth;
        internal float HalfLength;
        internal bool Circle;

        /// <summary>
        /// Unless Joined, the target line passes through height AnchorY at U = AnchorU with
        /// gradient Slope, as rise per metre of U; Grade names the kind of ground Classify saw.
        /// </summary>
        internal float AnchorY;
        internal float AnchorU;
        internal float Slope;
        internal Grade Grade;

        /// <summary>
        /// PaintOnly keeps ground heights, so Surface and AlongAt read the real ground; TooSteep
        /// marks that the ground's gradient exceeded the MaxGrade cap and Slope was clamped.
        /// </summary>
        internal bool PaintOnly;
        internal bool TooSteep;
        internal HeightMode Mode;

        /// <summary>
        /// Shared by every shape: when set, Build puts it in place of the measured anchor for tools
        /// the height lock applies to, except paint-only ones.
        /// </summary>
        internal static float? LockedHeight;

        /// <summary>
        /// NaturalY keeps the anchor as measured, before any height lock replaced AnchorY.
        /// </summary>
        internal float NaturalY;
        internal bool HeightLocked;

        /// <summary>
        /// When set, the shape comes from a survey, and TargetAt, Outside, InDressStrip and
        /// Describe defer to it.
        /// </summary>
        internal SurveyField Field;

        /// <summary>
        /// Set for the raise tool; Build then forces a flat grade, skips KeepNearEnd and never
        /// joins.
        /// </summary>
        internal bool Raise;

        /// <summary>
        /// Joined switches Target and SlopeAt from the straight line to Joint's curve; joinNear and
        /// joinFar record which ends meet existing road.
        /// </summary>
        internal bool Joined;
        private bool joinNear;
        private bool joinFar;

        private float uN, hN, sN;   // near joint: coordinate, measured height, slope of the path
        private float uF, hF, sF;   // far joint
        /// <summary>
        /// newNear and newFar are the gradients the path eases into away from a single joint;
        /// easeNear and easeFar are the lengths over which that easing happens.
        /// </summary>
        private float newNear, newFar, easeNear, easeFar;
        /// <summary>
        /// MaxJoinDepth caps how far into the shape a joint may sit; RoadBend is the largest second
        /// difference between 0.5 m rows that Smooth still accepts as smooth road.
        /// </summary>
        private const float MaxJoinDepth = 4;
        private const float RoadBend = 0.15f;

        private const float LandingCross = 0.15f;  // across-path slope that marks a switchback landing
        private const float LandingMin = 2f;       // shortest landing

        private bool landNear, landFar;   // a switchback landing at that end
        private float landN, landF;       // where the landing ends

        /// <summary>
        /// Greatest gap, in metres, that KeepNearEnd allows between the Area-mode target and the
        /// ground at the near end.
        /// </summary>
        private const float NearEnd = 0.5f;

        /// <summary>
        /// Set by Classify when the look-ahead line fit succeeds; fitA is that line's height at U =
        /// 0 and fitB its gradient, and EndHeight and Join then use the line instead of end
        /// samples.
        /// </summary>
        private bool fitted;
        private float fitA, fitB;
        private bool lookAhead;
        internal static int LodSamples;   // probes that were answered by lower-detail terrain

        /// <summary>
        /// Gradient the ground asks for before clamping, kept so Describe can report the true
        /// steepness when TooSteep is set.
        /// </summary>
        internal float GroundSlope;

        /// <summary>
        /// Builds an axis-aligned shape over the survey field's bounds: Forward is world +z and
        /// Right +x, so HalfLength is half the z extent and HalfWidth half the x extent. Nothing is
        /// classified or joined; heights come from the field through TargetAt.
        /// </summary>
        internal static Shape FromField(SurveyField field, Tool tool, float anchorY)
        {
            return new Shape
            {
                Field = field,
                Forward = Vector3.forward,
                Right = Vector3.right,
                Center = new Vector3((field.Min.x + field.Max.x) * 0.5f, anchorY, (field.Min.z + field.Max.z) * 0.5f),
                HalfWidth = (field.Max.x - field.Min.x) * 0.5f,
                HalfLength = (field.Max.z - field.Min.z) * 0.5f,
                AnchorY = anchorY,
                Grade = SecondHoe.Grade.Flat,
                Mode = Plugin.ModeFor(tool),
                Raise = tool == SecondHoe.Tool.Raise
            };
        }

        /// <summary>
        /// With a field the target is the field's height at (x, z) and u is ignored; otherwise only
        /// u matters and Target answers.
        /// </summary>
        internal float TargetAt(float u, float x, float z)
        {
            if (Field == null) return Target(u);

            return Field.Height(new Vector3(x, 0f, z));
        }

        /// <summary>
        /// True only while the player is placing pieces from a table that IsHoeTable recognises.
        /// </summary>
        internal static bool HoeOut(Player player)
        {
            if (!player.InPlaceMode()) return false;

            return IsHoeTable(BuildPieces(player));
        }

        /// <summary>
        /// A table counts as the hoe's when one of its pieces is named mud_road_v2. The answer is
        /// cached per table in HoeTables, so the scan runs once per table; entries are only ever
        /// added here. The test on table uses Unity's object truth check, so a destroyed table also
        /// gives false.
        /// </summary>
        internal static bool IsHoeTable(PieceTable table)
        {
            if (!table) return false;

            bool hoe;
            if (!HoeTables.TryGetValue(table, out hoe))
            {
                hoe = table.m_pieces.Exists(p => p && p.name == "mud_road_v2");
                HoeTables[table] = hoe;
            }
            return hoe;
        }

        /// <summary>
        /// Finds the next tool after the current one in Cycle that the table really offers, with no
        /// wrap-around: past Restore, or when nothing later is available, it returns None.
        /// FindIndex gives -1 for None, so the search then starts at the first entry, and fromStart
        /// forces that. Example: current Path is index 2, so the loop tries Pave, then Restore.
        /// With select set, a piece the player cannot select is skipped and the search goes on.
        /// </summary>
        internal static Tool NextTool(Player player, bool select, bool fromStart = false)
        {
            PieceTable table = BuildPieces(player);
            if (!table) return SecondHoe.Tool.None;

            Tool current = fromStart ? SecondHoe.Tool.None : Tool(player);
            int start = Array.FindIndex(Cycle, c => c.tool == current) + 1;

            for (int i = start; i < Cycle.Length; i++)
            {
                string name = Cycle[i].prefab;
                Piece piece = table.m_pieces.Find(p => p && p.name == name)?.GetComponent<Piece>();
                // A piece also needs a slot in the table, as GetPieceIndex reports; finding it by
                // name alone is not enough.
                if (piece && table.GetPieceIndex(piece, out _, out _))
                {
                    if (!select || player.SetSelectedPiece(piece)) return Cycle[i].tool;
                }
            }
            return SecondHoe.Tool.None;
        }

        /// <summary>
        /// Maps the selected piece's prefab name to a tool; any other piece, or none, gives None.
        /// </summary>
        internal static Tool Tool(Player player)
        {
            Piece piece = player.GetSelectedPiece();
            if (!piece) return SecondHoe.Tool.None;

            switch (Utils.GetPrefabName(piece.gameObject.name))
            {
                case "mud_road_v2":
                    return SecondHoe.Tool.Level;
                case "raise_v2":
                    return SecondHoe.Tool.Raise;
                case "path_v2":
                    return SecondHoe.Tool.Path;
                case "paved_road_v2":
                    return SecondHoe.Tool.Pave;
                case "remove_terrain_modifications":
                    return SecondHoe.Tool.Restore;
                default:
                    return SecondHoe.Tool.None;
            }
        }

        /// <summary>
        /// All must hold: the plugin is active, this is the local player, the hoe table is out and
        /// one of the known tools is selected.
        /// </summary>
        internal static bool Engaged(Player player)
        {
            return Plugin.Active && player && player == Player.m_localPlayer && HoeOut(player) && Tool(player) != SecondHoe.Tool.None;
        }

        /// <summary>
        /// Returns a unit horizontal facing whose yaw is snapped to multiples of RotationStep
        /// degrees when that step exceeds 0.01. Example: step 45 and a look yaw of 100° gives
        /// round(2.22) × 45 = 90°, so the shape faces world +x.
        /// </summary>
        internal static Vector3 Facing(Player player)
        {
            Vector3 look = Patches.CameraFacing && GameCamera.instance ? GameCamera.instance.transform.forward : player.GetLookDir();
            look.y = 0f;
            // Looking straight up or down leaves almost no horizontal part, so the body's forward
            // is used instead of a near-zero vector.
            if (look.sqrMagnitude < 0.0001f) look = player.transform.forward;

            float yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
            float step = Plugin.RotationStep.Value;
            if (step > 0.01f) yaw = Mathf.Round(yaw / step) * step;

            return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        }

        /// <summary>
        /// Builds the shape for a drag, and the order matters. The frame and anchor are set first,
        /// then Classify measures slope and grade, and Feet mode and Raise override that to flat.
        /// Area mode then re-anchors using the Slope Classify chose, and the height lock replaces
        /// the anchor. Only after that may Join curve the target to meet roads. While AreaLock is
        /// locked, its stored centre, facing and feet stand in for the live ones.
        /// </summary>
        internal static Shape Build(Player player, Vector3 center, Tool tool)
        {
            bool locked = AreaLock.Locked;
            Vector3 origin = locked ? AreaLock.Center : center;

            Shape shape = new Shape { Forward = locked ? AreaLock.Forward : Facing(player), Circle = Plugin.Brush.Value == BrushShape.Circle };
            // A circle's Length is its radius, while a rectangle's Length and Width are full sizes
            // and are halved here. TargetAtEnd moves the centre forward by HalfLength, so the
            // clicked point sits on the near end.
            shape.HalfLength = shape.Circle ? Plugin.Length.Value : Plugin.Length.Value * 0.5f;
            shape.HalfWidth = shape.Circle ? shape.HalfLength : Plugin.Width.Value * 0.5f;
            shape.Center = Plugin.TargetAtEnd.Value ? origin + shape.Forward * shape.HalfLength : origin;
            shape.Right = new Vector3(shape.Forward.z, 0f, -shape.Forward.x);

            HeightMode mode = Plugin.ModeFor(tool);
            shape.Mode = mode;
            shape.Raise = tool == SecondHoe.Tool.Raise;

            Vector3 feet = locked ? AreaLock.Feet : player.transform.position;
            if (mode == HeightMode.Feet)
            {
                // Feet mode anchors at the feet when the player is on the ground, or else at the
                // ground below the feet. AnchorU is the feet's own U, so the flat target passes
                // through them.
                shape.AnchorY = locked ? AreaLock.FeetY : ((player.IsOnGround() || !ZoneSystem.instance) ? feet.y : ZoneSystem.instance.GetGroundHeight(feet));
                shape.AnchorU = shape.U(feet);
            }
            else
            {
                float ground;
                // Other modes anchor at the ground under the origin, falling back to the origin's
                // own y when no heightmap answers.
                shape.AnchorY = GroundHeight(origin, out ground) ? ground : origin.y;
                shape.AnchorU = shape.U(origin);
            }

            shape.PaintOnly = mode == HeightMode.PaintOnly;
            shape.lookAhead = Plugin.LookAhead.Value && Plugin.LookAheadApplies(tool);
            shape.Classify();

            // Feet mode and the raise tool work level here, whatever Classify measured.
            if (mode == HeightMode.Feet || shape.Raise)
            {
                shape.Slope = 0f;
                shape.Grade = SecondHoe.Grade.Flat;
                shape.TooSteep = false;
            }

            // AreaAverage removes Slope × u from every sample, so its result is the target's
            // height at the centre, which is why AnchorU becomes 0.
            if (mode == HeightMode.Area)
            {
                shape.AnchorY = shape.AreaAverage();
                shape.AnchorU = 0f;
                if (!shape.Raise) shape.KeepNearEnd();
            }

            shape.NaturalY = shape.AnchorY;
            // NaturalY is taken first, so the measured height is still known when the lock wins.
            if (LockedHeight.HasValue && Plugin.HeightLockApplies(tool) && !shape.PaintOnly)
            {
                shape.AnchorY = LockedHeight.Value;
                shape.HeightLocked = true;
            }

            // Joining is tried only for the level, path and pave tools, and never while
            // height-locked, paint-only or in Feet mode.
            if (Plugin.JoinRoad.Value && !shape.PaintOnly && !shape.HeightLocked && mode != HeightMode.Feet
                && (tool == SecondHoe.Tool.Level || tool == SecondHoe.Tool.Path || tool == SecondHoe.Tool.Pave))
            {
                shape.Join();
            }

            return shape;
        }

        /// <summary>
        /// Builds once and asks Trim for a sideways snap. When the offset exceeds 0.02 m, it
        /// rebuilds with the centre moved along Right by that offset, so every measurement is
        /// redone at the new place. Written as !(x &gt; 0.02), the test also returns the first
        /// shape for a NaN offset.
        /// </summary>
        internal static Shape ForClick(Player player, Vector3 center, Tool tool)
        {
            Shape shape = Build(player, center, tool);
            if (!Trim.Applies(tool)) return shape;

            float offset = Trim.SnapOffset(shape);
            if (!(Mathf.Abs(offset) > 0.02f)) return shape;

            return Build(player, center + shape.Right * offset, tool);
        }

        /// <summary>
        /// Decides whether the edited stretch from u0 to u1 is smooth enough to join onto.
        /// Stretches under 1 m, reversed ones included, count as joined without sampling. Otherwise
        /// row heights are taken every 0.5 m, and the largest second difference is compared with
        /// RoadBend. Example: rows 1.0, 1.1 and 1.4 give |1.0 − 2.2 + 1.4| = 0.2, above 0.15, so
        /// the caller leaves that end out of the join.
        /// </summary>
        private bool Smooth(float u0, float u1, string end)
        {
            if (u1 - u0 < 1f)
            {
                JoinNote = JoinNote + end + ": short overlap, joined; ";
                return true;
            }

            List<float> heights = new List<float>();
            // The 0.001 slack keeps the last row at u1 despite float drift in the 0.5 m steps.
            for (float u = u0; u <= u1 + 0.001f; u += 0.5f) heights.Add(RowHeight(u));

            float worst = 0f;
            for (int i = 1; i < heights.Count - 1; i++)
                worst = Mathf.Max(worst, Mathf.Abs(heights[i - 1] - 2f * heights[i] + heights[i + 1]));

            bool smooth = worst <= RoadBend;
            JoinNote += string.Format("{0}: {1:0.0} m edited, worst bend {2:0.00} m, {3}; ", end, u1 - u0, worst, smooth ? "joined" : "too rough, re-graded");
            return smooth;
        }

        /// <summary>
        /// A row counts as edited only when all three probes, on the centre line and halfway to
        /// each side, are modified terrain; one untouched probe makes it unedited.
        /// </summary>
        private bool RowModified(float u)
        {
            foreach (float v in new float[] { -0.5f, 0f, 0.5f })
            {
                if (!Terrain.IsModified(At(u, v * HalfWidth))) return false;
            }
            return true;
        }

        /// <summary>
        /// Probe heights of a row for JoinNote, as three values joined by slashes, with "none"
        /// where no heightmap answered.
        /// </summary>
        private string Rows(float u)
        {
            List<string> rows = new List<string>();
            foreach (float v in new float[] { -0.5f, 0f, 0.5f })
            {
                float height;
                rows.Add(GroundHeight(At(u, v * HalfWidth), out height) ? height.ToString("0.00") : "none");
            }
            return string.Join("/", rows);
        }

        /// <summary>
        /// Averages the ground at the three row probes, skipping misses; with no hits at all it
        /// returns AnchorY, so an unloaded row reads as the current anchor.
        /// </summary>
        private float RowHeight(float u)
        {
            float sum = 0f;
            int hits = 0;
            foreach (float v in new float[] { -0.5f, 0f, 0.5f })
            {
                float height;
                if (GroundHeight(At(u, v * HalfWidth), out height))
                {
                    sum += height;
                    hits++;
                }
            }
            if (hits <= 0) return AnchorY;

            return sum / hits;
        }

        /// <summary>
        /// Looks for runs of edited rows at each end, checks that each run is smooth, and sets
        /// joints where the path meets them. With one joint the path leaves at the road's height
        /// and slope, then eases into a new grade toward the far ground. With two joints, a cubic
        /// links them. Results go into the join fields that Joint reads, and JoinNote records each
        /// step.
        /// </summary>
        private void Join()
        {
            // One row every 0.5 m: HalfLength 5 gives 20 intervals, so there are 21 rows at u =
            // −5, −4.5 … 5.
            int rows = Mathf.Max(1, Mathf.RoundToInt(2 * HalfLength / 0.5f));

            float UAt(int i) { return Mathf.Lerp(-HalfLength, HalfLength, i / (float)rows); }

            bool[] edited = new bool[rows + 1];
            bool all = true;
            for (int i = 0; i <= rows; i++) { edited[i] = RowModified(UAt(i)); all &= edited[i]; }
            // An area that is all road already is regraded afresh rather than joined.
            if (all) { JoinNote = "all edited already: re-do, no join"; return; }

            // lo ends as the last row of the edited run that starts at the near end, and hi as the
            // first row of the run that ends at the far end; -1 and rows + 1 mean there is no run.
            // At least one row is unedited, so lo < hi.
            int lo = -1;
            int hi = rows + 1;
            while (lo + 1 <= rows && edited[lo + 1]) lo++;
            while (hi - 1 >= 0 && edited[hi - 1]) hi--;

            if (lo < 0 && hi > rows) { JoinNote = "no edited ground at either end"; return; }

            // blend pulls each joint one edge-blend width plus a metre back inside the edited run.
            // limit is MaxGrade as rise per metre, and reach keeps a joint within 4 m, and within
            // a third of the length, of its end.
            float blend = Plugin.EdgeBlend.Value + 1f;
            float limit = Mathf.Tan(Plugin.MaxGrade.Value * Mathf.Deg2Rad);
            float reach = Mathf.Min(MaxJoinDepth, 2f * HalfLength / 3f);

            // An end is joined only when its edited run exists and Smooth accepts it; if neither
            // end qualifies, the straight target from Classify stays.
            bool cutNear = lo >= 0 && Smooth(-HalfLength, UAt(lo) - blend, "near");
            bool cutFar = hi <= rows && Smooth(UAt(hi) + blend, HalfLength, "far");
            if (!cutNear && !cutFar) return;

            // Example: HalfLength 5 gives reach 4, and a near run ending at u = −2 with blend 1.5
            // puts the joint at −3.5, inside the allowed [−5, −1].
            float nearAt = cutNear ? Mathf.Clamp(UAt(lo) - blend, -HalfLength, -HalfLength + reach) : -HalfLength;
            float farAt = cutFar ? Mathf.Clamp(UAt(hi) + blend, HalfLength - reach, HalfLength) : HalfLength;
            // Each joint lies within a third of the length from its end, so this can only fire on
            // shapes shorter than 3 m.
            if (cutNear && cutFar && farAt - nearAt < 1f)
            {
                JoinNote += "; gap between the ends is all skirt, no join";
                return;
            }

            if (cutNear)
            {
                uN = nearAt;
                hN = RowHeight(uN);
                // The road's slope is read over the metre behind the joint, toward the near end,
                // and capped at ±limit, so the curve never starts steeper than allowed.
                sN = Mathf.Clamp(hN - RowHeight(uN - 1f), -limit, limit);
                JoinNote += string.Format("near joint u {0:0.0} at {1}: rows {2} -> h {3:0.00}, slope {4:0.000}; ", uN, At(uN, 0f), Rows(uN), hN, sN);
                // A landing is only considered when this is the sole joint. It runs flat from the
                // joint for the larger of 2 m and HalfWidth, stopping 1 m short of the far end.
                // The joint slope becomes 0 so the flat meets the eased part smoothly.
                if (!cutFar && Landing(uN))
                {
                    landNear = true;
                    landN = Mathf.Min(uN + Mathf.Max(LandingMin, HalfWidth), HalfLength - 1f);
                    sN = 0f;
                    JoinNote += string.Format("switchback landing to u {0:0.0}; ", landN);
                }
            }

            if (cutFar)
            {
                uF = farAt;
                hF = RowHeight(uF);
                // Mirror of the near joint: the slope is read over the metre beyond the far joint,
                // still as rise per metre of increasing U.
                sF = Mathf.Clamp(RowHeight(uF + 1f) - hF, -limit, limit);
                JoinNote += string.Format("far joint u {0:0.0} at {1}: rows {2} -> h {3:0.00}, slope {4:0.000}; ", uF, At(uF, 0f), Rows(uF), hF, sF);
                if (!cutNear && Landing(uF))
                {
                    landFar = true;
                    // Mirror of the near landing: it reaches back toward the near end and stops 1
                    // m short of it.
                    landF = Mathf.Max(uF - Mathf.Max(LandingMin, HalfWidth), -HalfLength + 1f);
                    sF = 0f;
                    JoinNote += string.Format("switchback landing from u {0:0.0}; ", landF);
                }
            }

            // Single near joint. rise is a height change: the fitted
            // gradient times the distance left, or else the far end's ground minus the joint
            // height. Changes under SlopeThreshold give a flat grade, and larger ones become rise
            // per metre capped at limit. Example: a joint 10 m high, far ground at 12 m and 8 m
            // left give 2/8 = 0.25; with limit 0.18 that is capped to 0.18 and TooSteep is set.
            if (cutNear && !cutFar)
            {
                float nearEnd = landNear ? landN : uN;

                float toNear = HalfLength - nearEnd;

                float rise = fitted ? fitB * toNear : EndHeight(HalfLength) - hN;
                newNear = Mathf.Abs(rise) < Plugin.SlopeThreshold.Value ? 0 : Mathf.Clamp(rise / Mathf.Max(0.5f, toNear), -limit, limit);
                TooSteep = Mathf.Abs(rise) >= Plugin.SlopeThreshold.Value && Mathf.Abs(rise / Mathf.Max(0.5f, toNear)) > limit + 0.0001f;
                GroundSlope = rise / Mathf.Max(0.5f, toNear);
                // The switch from the road's slope to the new grade takes half the remaining
                // distance, kept between 0.01 and 3 m. Target and SlopeAt stop reading Slope and
                // AnchorY once Joined, so the values set here describe the result.
                easeNear = Mathf.Clamp(toNear * 0.5f, 0.01f, 3f);
                Slope = newNear;
                AnchorY = hN;
                JoinNote += string.Format("new grade {0:0.000}{1}; ", newNear, fitted ? " (fitted slope)" : string.Format(" toward {0:0.00} at the far end", EndHeight(HalfLength)));
            }
            else if (cutFar && !cutNear)
            {
                // Single far joint, worked from the far end backward. toFar is the distance from
                // the near end to where the eased part starts, and rise is the ground change
                // over it going backward. newFar is therefore a backward gradient, and Slope is
                // its negation.
                float toFar = (landFar ? landF : uF) + HalfLength;
                float rise = fitted ? -fitB * toFar : EndHeight(-HalfLength) - hF;
                newFar = Mathf.Abs(rise) < Plugin.SlopeThreshold.Value ? 0 : Mathf.Clamp(rise / Mathf.Max(0.5f, toFar), -limit, limit);
                TooSteep = Mathf.Abs(rise) >= Plugin.SlopeThreshold.Value && Mathf.Abs(rise / Mathf.Max(0.5f, toFar)) > limit + 0.0001f;
                GroundSlope = rise / Mathf.Max(0.5f, toFar);
                easeFar = Mathf.Clamp(toFar * 0.5f, 0.01f, 3f);
                Slope = -newFar;
                AnchorY = hF;
            }
            else
            {
                // With two joints, the summary Slope is the straight gradient between them and
                // AnchorY is their mid height, while Joint itself uses a cubic through both.
                Slope = (hF - hN) / (uF - uN);
                AnchorY = (hN + hF) * 0.5f;
            }

            // A joined path keeps the Across grade Classify found unless it is near flat;
            // otherwise any slope of 0.01 or more counts as a Hill.
            Grade = Mathf.Abs(Slope) < 0.01f ? Grade.Flat : Grade == Grade.Across ? Grade.Across : Grade.Hill;
            joinNear = cutNear;
            joinFar = cutFar;
            // Joined must be set before the check below, because SlopeAt returns the plain Slope
            // until then.
            Joined = true;

            // With two joints, the steepness test samples the curve's slope at eleven points from
            // joint to joint, because a cubic can be steeper between its ends than at either of
            // them.
            if (cutNear && cutFar)
            {
                TooSteep = false;
                for (int i = 0; i <= 10 && !TooSteep; i++)
                    TooSteep = Mathf.Abs(SlopeAt(Mathf.Lerp(uN, uF, i / 10f))) > limit + 0.0001f;
            }
        }

        /// <summary>
        /// Height and slope at distance d past a joint at height h0, where slope s0 ramps linearly
        /// to s1 over ease metres. Before the joint it is a straight s0 line, during the ramp a
        /// parabola, and after it a straight s1 line that meets the parabola in both height and
        /// slope. Example: h0 10, s0 0, s1 0.2 and ease 2 give 10.05 with slope 0.1 at d 1, 10.2 at
        /// d 2, and 10.4 at d 3.
        /// </summary>
        private static float Ease(float d, float h0, float s0, float s1, float ease, out float slope)
        {
            if (d <= 0f)
            {
                slope = s0;
                return h0 + s0 * d;
            }
            if (d <= ease)
            {
                slope = s0 + (s1 - s0) * d / ease;
                return h0 + s0 * d + (s1 - s0) * d * d / (2f * ease);
            }
            slope = s1;
            return h0 + s0 * ease + (s1 - s0) * ease * 0.5f + s1 * (d - ease);
        }

        /// <summary>
        /// Target height and slope at u once Joined. With a near joint alone, the height stays flat
        /// at hN up to the landing, then Ease runs from the landing or joint. A far joint alone
        /// runs the same way backward: distance is measured toward the near end, with its slope
        /// negated going in and coming out. With two joints, straight lines extend beyond each end
        /// at the road's slope, and between them a cubic Hermite matches hN, sN at uN and hF, sF at
        /// uF.
        /// </summary>
        private float Joint(float u, out float slope)
        {
            if (joinNear && !joinFar)
            {
                if (landNear && u <= landN)
                {
                    slope = 0f;
                    return hN;
                }
                return Ease(u - (landNear ? landN : uN), hN, sN, newNear, easeNear, out slope);
            }

            if (joinFar && !joinNear)
            {
                if (landFar && u >= landF)
                {
                    slope = 0f;
                    return hF;
                }
                float easedSlope;
                float height = Ease((landFar ? landF : uF) - u, hF, -sF, newFar, easeFar, out easedSlope);
                slope = -easedSlope;
                return height;
            }

            float span = uF - uN;
            if (u <= uN)
            {
                slope = sN;
                return hN + sN * (u - uN);
            }
            if (u >= uF)
            {
                slope = sF;
                return hF + sF * (u - uF);
            }

            // t runs from 0 to 1 between the joints; the tangents are scaled by span and the slope
            // divided back by it, so both stay per metre of U.
            float t = (u - uN) / span;
            float t2 = t * t;
            float t3 = t2 * t;
            slope = ((6f * t2 - 6f * t) * hN + (-6f * t2 + 6f * t) * hF) / span + (3f * t2 - 4f * t + 1f) * sN + (3f * t2 - 2f * t) * sF;
            return (2f * t3 - 3f * t2 + 1f) * hN + (t3 - 2f * t2 + t) * span * sN + (-2f * t3 + 3f * t2) * hF + (t3 - t2) * span * sF;
        }

        /// <summary>
        /// True more than 0.01 m into the existing road beyond a landing-free joint, where Surface
        /// and AlongAt follow the real ground instead of the target.
        /// </summary>
        internal bool Kept(float u)
        {
            return Joined && (joinNear && !landNear && u < uN - 0.01f || joinFar && !landFar && u > uF + 0.01f);
        }

        internal bool Landed { get { return landNear || landFar; } }

        /// <summary>
        /// Measures the ground tilt across the path at u from probes halfway to each side,
        /// HalfWidth apart. A tilt above 0.15 per metre calls for a landing; for example, 0.6 m
        /// over 3 m gives 0.2. There is no landing when the setting is off or either probe misses.
        /// </summary>
        private bool Landing(float u)
        {
            if (!Plugin.SwitchbackLandings.Value) return false;

            float left, right;
            if (!GroundHeight(At(u, -0.5f * HalfWidth), out left) || !GroundHeight(At(u, 0.5f * HalfWidth), out right))
                return false;

            float tilt = (right - left) / Mathf.Max(0.5f, HalfWidth);
            JoinNote += string.Format("cross tilt {0:0.00}; ", tilt);
            return Mathf.Abs(tilt) > LandingCross;
        }

        /// <summary>
        /// Copy beside the shape, on side +1 (right) or −1 (left), with its inner edge on the
        /// shape's edge: the centre moves HalfWidth plus half the strip width along Right. As a
        /// member-wise copy it keeps Forward, the anchor and every join field, so its target at a
        /// given U matches the shape's, and reference fields such as Field are shared.
        /// </summary>
        internal Shape Strip(int side, float width)
        {
            Shape strip = (Shape)this.MemberwiseClone();

            strip.Center = Center + Right * (side * (HalfWidth + width * 0.5f));
            strip.HalfWidth = width * 0.5f;

            return strip;
        }

        /// <summary>
        /// Same target but wider by extra on each side; PaintHalfWidth keeps the half-width from
        /// before widening.
        /// </summary>
        internal Shape Widened(float extra)
        {
            Shape wide = (Shape)this.MemberwiseClone();

            wide.PaintHalfWidth = HalfWidth;
            wide.HalfWidth += extra;

            return wide;
        }

        /// <summary>
        /// Frame coordinates ignore height: U is the distance along Forward from the centre and V
        /// the distance along Right. At maps back, taking y from Center.
        /// </summary>
        internal float U(Vector3 p) { return (p.x - Center.x) * Forward.x + (p.z - Center.z) * Forward.z; }
        internal float V(Vector3 p) { return (p.x - Center.x) * Right.x + (p.z - Center.z) * Right.z; }

        internal Vector3 At(float u, float v) { return Center + Forward * u + Right * v; }

        /// <summary>
        /// u is clamped to the ends first, so beyond them the target holds the end height. Unjoined
        /// example: AnchorY 10, AnchorU −5 and Slope 0.1 give 11 at u = 5.
        /// </summary>
        internal float Target(float u)
        {
            u = Mathf.Clamp(u, -HalfLength, HalfLength);
            if (!Joined) return AnchorY + Slope * (u - AnchorU);

            return Joint(u, out _);
        }

        // The slope at a point along the path.
        internal float SlopeAt(float u)
        {
            if (!Joined) return Slope;

            float slope;

            Joint(Mathf.Clamp(u, -HalfLength, HalfLength), out slope);

            return slope;
        }

        /// <summary>
        /// Height the surface should end at: the target, except where heights are kept (paint-only,
        /// or Kept beyond a joint). There the ground itself is used, with the target as fallback
        /// when no heightmap answers.
        /// </summary>
        internal float Surface(float u, float v)
        {
            float y;

            if (!PaintOnly && !Kept(u) || !GroundHeight(At(u, v), out y)) return Target(u);

            return y;
        }

        /// <summary>
        /// Unit direction up the surface along Forward. Where the target shapes the ground it comes
        /// from the target's slope; otherwise from ground probes reach metres ahead and behind, at
        /// least 0.5 m or half the given length. It falls back to level Forward when either probe
        /// misses.
        /// </summary>
        internal Vector3 AlongAt(float u, float v, float length)
        {
            if (!PaintOnly && !Kept(u)) return (Forward + Vector3.up * SlopeAt(u)).normalized;

            float reach = Mathf.Max(0.5f, length * 0.5f);
            float below, above;
            if (!GroundHeight(At(u - reach, v), out below) || !GroundHeight(At(u + reach, v), out above))
                return Forward;
            return (Forward * (2 * reach) + Vector3.up * (above - below)).normalized;
        }

        /// <summary>
        /// Horizontal distance from p to the shape's edge, 0 inside. For a rectangle it is the
        /// distance to the nearest point of the box: 3 m past an end and 4 m past a side gives 5.
        /// </summary>
        internal float Outside(Vector3 p)
        {
            if (Field != null) return Field.Outside(p);

            if (Circle)
                return Mathf.Max(0, Mathf.Sqrt(U(p) * U(p) + V(p) * V(p)) - HalfLength);

            float du = Mathf.Max(0, Mathf.Abs(U(p)) - HalfLength);
            float dv = Mathf.Max(0, Mathf.Abs(V(p)) - HalfWidth);

            return Mathf.Sqrt(du * du + dv * dv);
        }

        // The broadest distance from the centre: the circle's radius, corner to corner for a square.
        internal float Radius => Circle ? HalfLength : Mathf.Sqrt(HalfWidth * HalfWidth + HalfLength * HalfLength);

        /// <summary>
        /// Edge dressing is on when the setting allows it, for every tool except Restore.
        /// </summary>
        internal static bool Dressed(Tool tool) => Plugin.DressEdges.Value && tool != SecondHoe.Tool.Restore;

        internal static float DressWidth => Plugin.DressWidth.Value;
        internal float DressOuter => HalfWidth + DressWidth;

        // The broadest distance the tool's work can reach once geared out to the strip around the
        // drag.
        internal float DressRadius => Field == null ? Circle ? HalfLength + DressWidth : Mathf.Sqrt(DressOuter * DressOuter + HalfLength * HalfLength) : this.Radius + DressWidth;

        // Whether a point falls in the geared-out strip beyond the shape's own boundary.
        internal bool InDressStrip(Vector3 p)
        {
            if (Field != null)
            {
                float o = Field.Outside(p);
                return o > 0.001f && o <= DressWidth + 0.001f;
            }
            if (Circle)
            {
                float d = Mathf.Sqrt(U(p) * U(p) + V(p) * V(p));
                return d > HalfLength + 0.001f && d <= HalfLength + DressWidth + 0.001f;
            }
            // For a rectangle the strip runs along both sides only, so points past the ends are
            // never in it. The 0.001 slack puts points on the inner edge on the shape's side and
            // keeps points on the outer edge in the strip.
            float along = Mathf.Abs(U(p)), across = Mathf.Abs(V(p));
            return along <= HalfLength + 0.001f && across > HalfWidth + 0.001f && across <= DressOuter + 0.001f;
        }

        /// <summary>
        /// Sets Slope, TooSteep, GroundSlope and Grade from the ground. End heights a and b come
        /// from the look-ahead line when it fits, or else from five-probe averages across each end;
        /// left and right average five probes down each side. SlopeThreshold is compared with
        /// height changes over the whole shape, not with gradients. Example: a 1.2 m rise along and
        /// 0.4 m across, with threshold 0.5, make a Hill with Slope 1.2/10 on a 10 m shape.
        /// </summary>
        private void Classify()
        {
            float a, b, ca, cb;
            if (lookAhead && FitGround(out ca, out cb))
            {
                fitA = ca; fitB = cb; fitted = true;
                a = ca - cb * HalfLength;
                b = ca + cb * HalfLength;
            }
            else
            {
                a = EdgeAverage(-HalfLength, true);
                b = EdgeAverage(HalfLength, true);
            }
            float left = EdgeAverage(-HalfWidth, false);
            float right = EdgeAverage(HalfWidth, false);
            float along = b - a;
            float across = right - left;

            float threshold = Plugin.SlopeThreshold.Value;
            float limit = Mathf.Tan(Plugin.MaxGrade.Value * Mathf.Deg2Rad);

            float requested = along / (2f * HalfLength);
            Slope = Mathf.Clamp(requested, -limit, limit);
            TooSteep = Mathf.Abs(along) >= threshold && Mathf.Abs(requested) > limit + 0.0001f;
            GroundSlope = requested;
            // A fit over the longer look-ahead range can be gentler than the ground under the
            // shape itself, so the end averages are checked as well; they can still mark the shape
            // too steep and raise GroundSlope.
            if (fitted)
            {
                float seen = (EdgeAverage(HalfLength, true) - EdgeAverage(-HalfLength, true)) / (2 * HalfLength);

                if (Mathf.Abs(seen * 2 * HalfLength) >= threshold && Mathf.Abs(seen) > limit + 0.0001f)
                {
                    TooSteep = true;
                    if (Mathf.Abs(seen) > Mathf.Abs(GroundSlope)) GroundSlope = seen;
                }
            }

            if (Mathf.Abs(along) >= threshold && Mathf.Abs(along) >= Mathf.Abs(across))
            {
                Grade = Grade.Hill;
            }
            else if (Mathf.Abs(across) >= threshold)
            {
                Grade = Grade.Across;
            }
            else
            {
                Grade = Grade.Flat;
                Slope = 0;
            }
        }

        /// <summary>
        /// Moves the anchor so the Area-mode target at the near end sits at most NearEnd from the
        /// ground there. Example: an excess of 1.3 m lowers AnchorY by 0.8, leaving the near end
        /// 0.5 m above the ground; an excess of −0.9 raises it by 0.4.
        /// </summary>
        private void KeepNearEnd()
        {
            float ground = EdgeAverage(-HalfLength, true);

            float excess = Target(-HalfLength) - ground;
            if (Mathf.Abs(excess) <= NearEnd) return;

            float moved = excess - Mathf.Sign(excess) * NearEnd;
            AnchorY -= moved;
            NearNote = string.Format("area average {0} {1:0.0} m to keep the near end within {2} m of the ground", excess > 0f ? "lowered" : "raised", Mathf.Abs(moved), NearEnd);
        }

        /// <summary>
        /// Ground height at u: the fitted line when look-ahead fitted, otherwise the average across
        /// that row.
        /// </summary>
        private float EndHeight(float u)
        {
            if (!fitted) return EdgeAverage(u, true);

            return fitA + fitB * u;
        }

        /// <summary>
        /// Least-squares line h = a + b·u through ground probes from −span to span, where span
        /// extends LookAheadRange shape lengths beyond each end. Steps are at most 1 m apart, with
        /// three probes each. a is the line's height at the centre and b its rise per metre. The
        /// fit fails with fewer than four hits, or when all hits share one u, leaving a and b at 0.
        /// </summary>
        private bool FitGround(out float a, out float b)
        {
            float span = HalfLength + 2 * HalfLength * Plugin.LookAheadRange.Value;
            int steps = Mathf.Max(2, Mathf.CeilToInt(2 * span));
            double su = 0, suu = 0, sh = 0, suh = 0;
            int hits = 0;
            for (int s = 0; s <= steps; s++)
            {
                float u = Mathf.Lerp(-span, span, (float)s / steps);
                foreach (float v in new float[] { -0.5f, 0, 0.5f })
                {
                    float height;
                    if (!GroundHeight(At(u, v * HalfWidth), out height)) continue;
                    su += u; sh += height; suu += u * u; suh += u * height; hits++;
                }
            }
            a = b = 0;
            double d = hits * suu - su * su;
            if (hits < 4 || Math.Abs(d) < 1e-6) return false;
            b = (float)((hits * suh - su * sh) / d);
            a = (float)((sh - b * su) / hits);
            return true;
        }

        /// <summary>
        /// Mean ground over a grid at most 1 m apart that covers the shape, skipping corners
        /// outside a circle. Each sample has Slope × u removed, so a sloped plane averages to its
        /// height at the centre. With nothing found it falls back to Center.y.
        /// </summary>
        private float AreaAverage()
        {
            int rows = Mathf.Max(2, Mathf.CeilToInt(2 * HalfLength) + 1);
            int cols = Mathf.Max(2, Mathf.CeilToInt(2 * HalfWidth) + 1);
            float sum = 0;
            int hits = 0;
            for (int r = 0; r < rows; r++)
            {
                float u = Mathf.Lerp(-HalfLength, HalfLength, r / (float)(rows - 1));
                for (int c = 0; c < cols; c++)
                {
                    float v = Mathf.Lerp(-HalfWidth, HalfWidth, c / (float)(cols - 1));
                    if (Circle && u * u + v * v > HalfLength * HalfLength + 0.01f) continue;
                    float height;
                    if (!GroundHeight(At(u, v), out height)) continue;
                    sum += height - Slope * u;
                    hits++;
                }
            }
            return hits > 0 ? sum / hits : Center.y;
        }

        // The average height along a cross-section.
        private float EdgeAverage(float at, bool end)
        {
            float sum = 0;
            int hits = 0;
            // With end true, the five probes run across the width at u = at; with end false, along
            // the length at v = at. With no hits it falls back to Center.y.
            float half = end ? HalfWidth : HalfLength;
            for (int i = 0; i < 5; i++)
            {
                float s = Mathf.Lerp(-half, half, i / 4f);
                float height;
                if (GroundHeight(end ? At(at, s) : At(s, at), out height)) { sum += height; hits++; }
            }
            return hits > 0 ? sum / hits : Center.y;
        }

        /// <summary>
        /// Picks the first full-detail heightmap covering p, else the first distant-LOD one, else
        /// null. Covering is a shared scratch list cleared on each call, so its contents only hold
        /// until the next probe.
        /// </summary>
        internal static Heightmap BestHeightmap(Vector3 p)
        {
            Covering.Clear();
            Heightmap.FindHeightmap(p, 0f, Covering);
            Heightmap fallback = null;
            foreach (Heightmap map in Covering)
            {
                if (!map) continue;
                if (!map.IsDistantLod) return map;
                if (!fallback) fallback = map;
            }
            return fallback;
        }

        /// <summary>
        /// Makes the same choice as BestHeightmap, then asks that map for the height. It returns
        /// false when no map covers p or the map gives no height, and each answer from a
        /// distant-LOD map adds one to LodSamples.
        /// </summary>
        internal static bool GroundHeight(Vector3 p, out float height)
        {
            height = 0f;
            Covering.Clear();
            Heightmap.FindHeightmap(p, 0f, Covering);
            Heightmap best = null;
            foreach (Heightmap map in Covering)
            {
                if (!map) continue;
                if (!map.IsDistantLod)
                {
                    best = map;
                    break;
                }
                if (!best) best = map;
            }
            if (best && best.IsDistantLod) LodSamples++;

            return best && best.GetWorldHeight(p, out height);
        }

        /// <summary>
        /// Angle in degrees of a gradient, ignoring its sign: 0.176 gives about 10°.
        /// </summary>
        private static float Degrees(float slope)
        {
            return Mathf.Atan(Mathf.Abs(slope)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The first matching case wins: survey note, paint-only, raise (the Step setting's sign
        /// chooses lowers or raises), height lock, too steep, and finally the plain grade text.
        /// </summary>
        internal string Describe()
        {
            if (Field != null) return "survey: " + Field.Note;
            if (PaintOnly) return "paint only, heights kept";
            if (Raise)
                return string.Format("{0} toward {1:0.0} m{2}", Plugin.Step.Value < 0f ? "lowers" : "raises", AnchorY, HeightLocked ? " (height locked)" : "");
            if (HeightLocked)
                return string.Format("{0}, height locked at {1:0.0} m", TooSteep ? string.Format("{0}, too steep, capped at {1:0}°", GradeText(), Plugin.MaxGrade.Value) : GradeText(), AnchorY);
            if (TooSteep)
                return string.Format("{0}, too steep: ground is {1:0}°, capped at {2:0}°", GradeText(), Degrees(GroundSlope), Plugin.MaxGrade.Value);

            return GradeText();
        }

        /// <summary>
        /// End-to-end change of the target, for example "rises 1.5 m over 10 m".
        /// </summary>
        private string Change()
        {
            float change = Target(HalfLength) - Target(-HalfLength);
            return string.Format("{0} {1:0.0} m over {2:0} m", change >= 0f ? "rises" : "drops", Mathf.Abs(change), 2f * HalfLength);
        }

        /// <summary>
        /// Hill text gives direction, angle and end-to-end change, plus any landing, join or
        /// look-ahead. Across under 0.5° is plain "across hill", and flat text reports Feet mode, a
        /// landing or a join.
        /// </summary>
        private string GradeText()
        {
            float degrees = Degrees(Slope);
            switch (Grade)
            {
                case Grade.Hill:
                    return string.Format("{0} {1:0.#}°, {2}{3}{4}", Slope >= 0f ? "uphill" : "downhill", degrees, Change(), Landed ? ", switchback landing" : Joined ? ", joins road" : "", fitted ? ", looking ahead" : "");
                case Grade.Across:
                    if (degrees < 0.5f) return "across hill";
                    return string.Format("across hill, {0} {1:0.#}°, {2}", Slope >= 0f ? "rising" : "falling", degrees, Change());
                default:
                    if (Mode == HeightMode.Feet) return "level with your feet";
                    if (Landed) return "flat, switchback landing";
                    return Joined ? "flat, joins road" : "flat";
            }
        }

        /// <summary>
        /// Stays float.MaxValue unless Widened sets it.
        /// </summary>
        internal float PaintHalfWidth = float.MaxValue;
        /// <summary>
        /// JoinNote is filled by Join, Smooth and Landing; NearNote by KeepNearEnd.
        /// </summary>
        internal string JoinNote = "";
        internal string NearNote = "";

        /// <summary>
        /// Harmony field accessors that read Player's private build-piece table and placement
        /// ghost.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces = AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
        internal static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly Dictionary<PieceTable, bool> HoeTables = new Dictionary<PieceTable, bool>();
        /// <summary>
        /// The order NextTool steps through; each prefab name maps to the same tool as in Tool.
        /// </summary>
        private static readonly (string prefab, Tool tool)[] Cycle =
        {
            ("mud_road_v2", SecondHoe.Tool.Level),
            ("raise_v2", SecondHoe.Tool.Raise),
            ("path_v2", SecondHoe.Tool.Path),
            ("paved_road_v2", SecondHoe.Tool.Pave),
            ("remove_terrain_modifications", SecondHoe.Tool.Restore),
        };
        /// <summary>
        /// Scratch list reused by BestHeightmap and GroundHeight.
        /// </summary>
        private static readonly List<Heightmap> Covering = new List<Heightmap>();
    }
}
