/*
 * Builds, from a list of survey pins, a target ground surface that the terrain code can query for
 * any world point: how far the point lies outside the shape, and what height it should have there.
 * Build checks the pins and fills one of two kinds of state. An area keeps a counter-clockwise
 * outline, a triangulation of its pins, and discs for blending around each pin. A road keeps nodes
 * and linked segments. Outside and Height then pass the point's X and Z, with Y ignored, to the
 * area or road queries. Those queries only read the state that Build filled in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SecondHoe
{
    // World-space form of a surveyed field, with the queries the terrain code needs: how far a
    // point lies outside it, and what height it should have.
    //   Area: a piecewise-linear heightfield over triangles between the outline pins and the
    //         mid-field pins inside it, blended into each pin's own slope near its disc; outside
    //         the outline the height of the nearest outline side.
    //   Road: a Hermite curve along the nearest segment between its two ends' planes, tilted
    //         across the width by the pins' slopes, falling off as distance to the ribbon.
    internal sealed class SurveyField
    {
        /// <summary>
        /// Chooses which set of queries Outside and Height use. It is set once, in Build.
        /// </summary>
        internal bool Road;
        /// <summary>
        /// Set by Bounds. Y is always 0, and a road's bounds are padded by its half width.
        /// </summary>
        internal Vector3 Min, Max;      // bounds of the shape
        internal int Sig;
        /// <summary>
        /// Key is made from positions rounded to 0.1 m, and a road's width as well. Heights are
        /// never part of it.
        /// </summary>
        internal string Note = "", Key = ""; // a summary, and a key identifying the shape

        // area - the outline and its heights
        private Vector2[] poly;
        /// <summary>
        /// A copy of the first outlineCount entries of ptH. This works because the outline pins
        /// come first in pts.
        /// </summary>
        private float[] polyH;
        /// <summary>
        /// Used only by road queries.
        /// </summary>
        private float halfWidth;
        private int outlineCount;

        // area - the terrain itself: one vertex per outline pin and mid-field pin inside it;
        // each triangle is a plane
        private Vector2[] pts;
        /// <summary>
        /// Holds the heights in step with pts, index for index.
        /// </summary>
        private float[] ptH;
        /// <summary>
        /// Each entry is three indices into pts.
        /// </summary>
        private readonly List<int[]> tris = new List<int[]>();

        // road
        private readonly List<Node> nodes = new List<Node>();
        /// <summary>
        /// These hold the same Node objects as nodes, so slope changes made by look-ahead show
        /// through both lists.
        /// </summary>
        private readonly List<(Node, Node)> segs = new List<(Node, Node)>();

        // area - the discs around the pins with a radius
        private readonly List<Node> discs = new List<Node>();

        /// <summary>
        /// Returns null on failure, with why set to a reason that can be shown to the user.
        /// </summary>
        internal static SurveyField Build(List<Survey.Pin> pins, bool road, out string why)
        {
            why = null;
            var f = new SurveyField { Road = road };
            bool ok = road ? f.BuildRoad(pins, out why) : f.BuildArea(pins, out why);
            return ok ? f : null;
        }

        /// <summary>
        /// Packs a pair into one long with the smaller value in the high half, so the order of the
        /// pair doesn't matter: PairKey(5,3) and PairKey(3,5) both give (3&lt;&lt;32)|5.
        /// </summary>
        internal static long PairKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        // Metres outside the shape; 0 on or inside it.
        internal float Outside(Vector3 p)
        {
            var q = new Vector2(p.x, p.z);
            return Road ? RoadOutside(q) : AreaOutside(q);
        }

        // The height the shape wants at a point.
        internal float Height(Vector3 p)
        {
            var q = new Vector2(p.x, p.z);
            return Road ? RoadHeight(q) : AreaHeight(q);
        }

        /// <summary>
        /// Checks that the outline pins form one simple closed loop. It then orders them
        /// counter-clockwise, adds the mid-field pins that lie inside, builds the discs,
        /// triangulates, and finally fills the summary and key.
        /// </summary>
        bool BuildArea(List<Survey.Pin> pins, out string why)
        {
            why = null;
            var byId = new Dictionary<long, Survey.Pin>();
            foreach (var p in pins) byId[p.Id] = p;
            var outline = pins.FindAll(p => !p.Mid);
            if (outline.Count < 3) { why = "an area needs 3 outline pins"; return false; }
            foreach (var p in outline)
            {
                // Links to unknown ids or to mid-field pins don't count. Each outline pin needs
                // exactly two outline neighbours.
                int n = 0;
                foreach (var l in p.Links)
                    if (byId.TryGetValue(l, out var o) && !o.Mid) n++;
                if (n != 2) { why = "the outline pins don't make one closed loop"; return false; }
            }
            var loop = new List<Survey.Pin>();
            var start = outline[0];
            // With prev still null, the first step takes whichever neighbour comes first in the
            // links. The walk's direction is therefore arbitrary, and the sign check below
            // corrects it.
            Survey.Pin prev = null, cur = start;
            do
            {
                loop.Add(cur);
                Survey.Pin next = null;
                foreach (var l in cur.Links)
                    if (byId.TryGetValue(l, out var o) && !o.Mid && o != prev) { next = o; break; }
                prev = cur; cur = next;
            } while (cur != null && cur != start && loop.Count <= outline.Count);
            // If every pin has two neighbours but the pins form two separate rings, the walk
            // closes early and the counts differ.
            if (cur != start || loop.Count != outline.Count)
            { why = "the outline pins don't make one closed loop"; return false; }
            // A negative shoelace area means clockwise in X/Z. Reversing the loop makes the
            // winding counter-clockwise.
            if (SignedArea(loop.ConvertAll(p => new Vector2(p.Pos.x, p.Pos.z)).ToArray()) < 0) loop.Reverse();
            outlineCount = loop.Count;
            poly = loop.ConvertAll(p => new Vector2(p.Pos.x, p.Pos.z)).ToArray();
            // This must run after poly is set, because SegmentsCross reads it.
            if (SegmentsCross()) { why = "the outline crosses itself"; return false; }

            // the terrain: outline pins first, then the mid-field ones inside it
            var all = new List<Survey.Pin>(loop);
            int dropped = 0;
            foreach (var p in pins)
            {
                if (!p.Mid) continue;
                // Only mid-field pins strictly inside the outline take part. The others are
                // counted so the summary can report them.
                if (InPoly(new Vector2(p.Pos.x, p.Pos.z))) all.Add(p);
                else dropped++;
            }
            pts = all.ConvertAll(p => new Vector2(p.Pos.x, p.Pos.z)).ToArray();
            ptH = all.ConvertAll(p => p.Height).ToArray();
            // the discs, for blending around the pins
            discs.Clear();
            foreach (var p in all)
            {
                // Pins with no real radius get no disc, so AreaHeight never blends toward their
                // plane.
                if (p.Radius <= 0.01f) continue;
                float th = Survey.RotOf(p) * Mathf.Deg2Rad;
                // G is the pin's gradient: a unit direction from its rotation, scaled by the
                // tangent of its slope. A 45° slope gives a length of 1.
                discs.Add(new Node {
                    P = new Vector2(p.Pos.x, p.Pos.z), H = p.Height, R = p.Radius,
                    G = new Vector2(Mathf.Sin(th), Mathf.Cos(th)) * Mathf.Tan(p.Slope * Mathf.Deg2Rad)
                });
            }
            // the outline sides, then every wire between two pins that isn't already a side -
            // these go into the triangulation first
            var index = new Dictionary<long, int>();
            // Maps pin ids to positions in pts, so links can be turned into vertex pairs.
            for (int i = 0; i < all.Count; i++) index[all[i].Id] = i;
            var forced = new List<(int, int)>();
            // The outline sides are forced first: (0,1), (1,2) and so on, then (n-1,0) to close
            // the loop.
            for (int i = 0; i < outlineCount; i++) forced.Add((i, (i + 1) % outlineCount));
            int creases = 0;
            foreach (var p in all)
            {
                foreach (var l in p.Links)
                {
                    // This skips links to pins not in the terrain, such as dropped mid-field pins
                    // or unknown ids. It also visits each pair only once, from its lower index.
                    if (!index.TryGetValue(l, out var other) || index[p.Id] >= other) continue;
                    int me = index[p.Id];
                    if (me < outlineCount && other < outlineCount && IsOutlineEdge(me, other)) continue;
                    forced.Add((me, other));
                    // A crease is counted here even if Triangulate later rejects the wire.
                    creases++;
                }
            }
            if (!Triangulate(forced)) { why = "the pins can't be split into triangles"; return false; }
            polyH = new float[outlineCount];
            // Since the outline came first, index i in ptH is outline pin i.
            for (int i = 0; i < outlineCount; i++) polyH[i] = ptH[i];
            Bounds(poly, 0);
            float minH = float.MaxValue, maxH = float.MinValue;
            foreach (var h in ptH) { minH = Mathf.Min(minH, h); maxH = Mathf.Max(maxH, h); }
            int mids = all.Count - outlineCount;
            Note = string.Format("{0} outline pins{1}{2}, heights {3:0.0}-{4:0.0} m{5}",
                outlineCount, mids > 0 ? string.Format(", {0} mid-field", mids) : "",
                creases > 0 ? string.Format(", {0} crease{1}", creases, creases == 1 ? "" : "s") : "",
                minH, maxH, dropped > 0 ? string.Format(" ({0} mid-field pin(s) outside the outline left out)", dropped) : "");
            Key = "A" + string.Join(";", System.Array.ConvertAll(pts, v => string.Format("{0:0.0},{1:0.0}", v.x, v.y)));
            return true;
        }

        /// <summary>
        /// Example with 4 outline pins: (3,0) and (0,3) are sides, (0,2) is not.
        /// </summary>
        bool IsOutlineEdge(int i, int j) => (i + 1) % outlineCount == j || (j + 1) % outlineCount == i;

        bool SegmentsCross()
        {
            int n = poly.Length;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    // Neighbouring sides share a corner, so they are skipped; the pair (0, n-1) is
                    // also neighbours across the wrap.
                    if (j == i + 1) continue;
                    if (i == 0 && j == n - 1) continue;
                    if (Crosses(poly[i], poly[(i + 1) % n], poly[j], poly[(j + 1) % n])) return true;
                }
            return false;
        }

        /// <summary>
        /// Shoelace formula. The square (0,0),(1,0),(1,1),(0,1) gives +1, and the same square
        /// listed clockwise gives −1.
        /// </summary>
        static float SignedArea(Vector2[] p)
        {
            float a = 0;
            for (int i = 0; i < p.Length; i++)
            {
                var u = p[i]; var v = p[(i + 1) % p.Length];
                a += u.x * v.y - v.x * u.y;
            }
            return a * 0.5f;
        }
        /// <summary>
        /// Positive when b lies to the left of the ray from o through a, negative when to the
        /// right.
        /// </summary>
        static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        /// <summary>
        /// Counts only a proper crossing, where each segment's ends lie strictly on opposite sides
        /// of the other. Touching at an end or lying collinear doesn't count.
        /// </summary>
        static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return ((d1 > 1e-5f && d2 < -1e-5f) || (d1 < -1e-5f && d2 > 1e-5f))
                && ((d3 > 1e-5f && d4 < -1e-5f) || (d3 < -1e-5f && d4 > 1e-5f));
        }

        // The forced edges go in first, so the outline and the wires are kept and the others
        // don't cut across them; then every other pair by distance, as long as the chord crosses
        // nothing, lies inside the outline and doesn't pass through another pin. Every three
        // pins joined to each other with no pin inside make a triangle.
        bool Triangulate(List<(int, int)> forced)
        {
            // Greedy triangulation. Edges are taken shortest first whenever they don't conflict,
            // and triangles are then read off as mutually joined triples.
            int n = pts.Length;
            var edges = new List<(int, int)>();
            var has = new HashSet<long>();
            bool Valid(int a, int b)
            {
                // An edge can't be added twice.
                if (a == b || has.Contains(PairKey(a, b))) return false;
                var x = pts[a]; var y = pts[b];
                // Outline sides are exempt from the midpoint test, because their midpoints lie on
                // the boundary, where InPoly can go either way.
                if (!(a < outlineCount && b < outlineCount && IsOutlineEdge(a, b)))
                    if (!InPoly((x + y) * 0.5f)) return false;
                for (int i = 0; i < n; i++)
                {
                    if (i == a || i == b) continue;
                    var d = y - x;
                    // Projects pin i onto the chord. Pins within 1 cm of the chord's interior
                    // block it, so no edge passes through a vertex.
                    float t = Vector2.Dot(pts[i] - x, d) / Mathf.Max(d.sqrMagnitude, 1e-6f);
                    if (t <= 1e-4f || t >= 1 - 1e-4f) continue;
                    float dist = (x + d * t - pts[i]).magnitude;
                    if (dist < 1e-2f) return false;
                }
                foreach (var (c, d) in edges)
                {
                    // Edges sharing an endpoint with the chord meet it only at that pin, so they
                    // are skipped.
                    if (c == a || c == b || d == a || d == b) continue;
                    if (Crosses(x, y, pts[c], pts[d])) return false;
                }
                // The midpoint test alone can pass a chord that leaves a concave outline and comes
                // back. This test catches that case.
                for (int i = 0; i < outlineCount; i++)
                {
                    int j = (i + 1) % outlineCount;
                    if (i == a || i == b || j == a || j == b) continue;
                    if (Crosses(x, y, poly[i], poly[j])) return false;
                }
                return true;
            }
            void AddEdge(int a, int b) { edges.Add((a, b)); has.Add(PairKey(a, b)); }
            // A forced wire that fails Valid is dropped without any error.
            foreach (var (a, b) in forced) if (Valid(a, b)) AddEdge(a, b);
            var cand = new List<(int, int, float sqrDistance)>();
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    cand.Add((i, j, (pts[i] - pts[j]).sqrMagnitude));
            // Shortest pairs first, which favours compact triangles over long slivers.
            cand.Sort((a, b) => a.sqrDistance.CompareTo(b.sqrDistance));
            foreach (var (a, b, _) in cand) if (Valid(a, b)) AddEdge(a, b);

            var adj = new Dictionary<int, HashSet<int>>();
            for (int i = 0; i < n; i++) adj[i] = new HashSet<int>();
            foreach (var (a, b) in edges) { adj[a].Add(b); adj[b].Add(a); }
            tris.Clear();
            // Taking i < j < k finds each triangle exactly once.
            for (int i = 0; i < n; i++)
            {
                foreach (var j in adj[i])
                {
                    if (j <= i) continue;
                    foreach (var k in adj[j])
                    {
                        if (k <= j || !adj[i].Contains(k)) continue;
                        var a = pts[i]; var b = pts[j]; var c = pts[k];
                        // Three pins in a line joined pairwise would give a zero-area "triangle".
                        if (Mathf.Abs(Cross(a, b, c)) < 1e-4f) continue;   // collinear - no triangle
                        // The centroid test removes triangles that span a concave notch of the
                        // outline.
                        if (!InPoly((a + b + c) / 3f)) continue;
                        bool empty = true;
                        // Any pin inside or on the edge of the triangle means it is made of
                        // smaller triangles, so it is skipped.
                        for (int m = 0; m < n && empty; m++)
                            if (m != i && m != j && m != k && InTriAny(pts[m], a, b, c)) empty = false;
                        if (empty) tris.Add(new[] { i, j, k });
                    }
                }
            }
            return tris.Count > 0;
        }

        // True if `p` is inside (or on the edge of) triangle abc.
        static bool InTriAny(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // The test accepts either winding. A point fails only when it lies clearly outside at
            // least one edge, meaning it has signs of both kinds.
            float d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
            bool neg = d1 < -1e-5f || d2 < -1e-5f || d3 < -1e-5f;
            bool pos = d1 > 1e-5f || d2 > 1e-5f || d3 > 1e-5f;
            return !(neg && pos);
        }

        /// <summary>
        /// Even-odd rule with a ray cast toward +X. The y test guarantees the two ends differ in y,
        /// so the division never divides by zero.
        /// </summary>
        bool InPoly(Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].y > p.y) != (poly[j].y > p.y)
                    && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }

        // distance from a point to the nearest side of the outline, and the height along the line
        // nearest to it - the height a point just outside ought to have
        float Edge(Vector2 p, out float height)
        {
            // Starts from outline pin 0's height, and the result is replaced by the first side
            // that is measured.
            float best = float.MaxValue;
            height = polyH[0];
            for (int i = 0; i < poly.Length; i++)
            {
                int j = (i + 1) % poly.Length;
                var a = poly[i]; var b = poly[j];
                var ab = b - a;
                // The projection is clamped to the side. A side of zero length uses its first end.
                float t = ab.sqrMagnitude < 1e-6f ? 0 : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                float d = (a + ab * t - p).magnitude;
                if (d < best)
                {
                    best = d;
                    // The height varies linearly along the side: a point a third of the way from i
                    // to j gets two thirds of polyH[i] plus one third of polyH[j].
                    height = Mathf.Lerp(polyH[i], polyH[j], t);
                }
            }
            return best;
        }

        float AreaOutside(Vector2 p)
        {
            // Zero anywhere inside, otherwise the distance to the closest side.
            return InPoly(p) ? 0 : Edge(p, out _);
        }

        float AreaHeight(Vector2 p)
        {
            float flat = Facet(p);
            // the closest surrounding pin (relative to its radius) decides the form around it; a
            // region with no pin near it is planar
            Node near = null;
            float nearK = float.MaxValue;
            foreach (var d in discs)
            {
                float k = (p - d.P).magnitude;
                // A disc has influence out to twice its radius. Among those in reach, the one with
                // the smallest distance-to-radius ratio wins.
                if (k >= d.R * 2 || k / d.R >= nearK) continue;
                near = d; nearK = k / d.R;
            }
            if (near == null) return flat;
            float around = near.At(p);
            // Within the radius the pin's own plane is used unblended.
            if (nearK <= 1) return around;
            // Smoothstep from the pin plane at 1R to the facet at 2R. For example, a ratio of 1.5
            // gives a = 0.5 and t = 0.5, which is halfway.
            float a = nearK - 1, t = a * a * (3 - 2 * a);
            return Mathf.Lerp(around, flat, t);
        }

        // The planar facet the point falls in - each triangle has one plane through its three
        // corners. Outside the outline, or in no triangle, it takes the nearest outline side.
        float Facet(Vector2 p)
        {
            // Computes barycentric weights. The weight of a is the area of bcp over the area of
            // abc, so p = a gives the weights 1, 0, 0 and exactly a's height.
            if (InPoly(p))
                foreach (var t in tris)
                {
                    var a = pts[t[0]]; var b = pts[t[1]]; var c = pts[t[2]];
                    float dn = Cross(a, b, c);
                    if (Mathf.Abs(dn) < 1e-6f) continue;
                    if (!InTriAny(p, a, b, c)) continue;
                    float l0 = Cross(b, c, p) / dn, l1 = Cross(c, a, p) / dn, l2 = 1 - l0 - l1;
                    // The first triangle holding p is used. On a shared edge the two planes agree,
                    // so it makes no difference which one that is.
                    return ptH[t[0]] * l0 + ptH[t[1]] * l1 + ptH[t[2]] * l2;
                }
            // Reached outside the outline, or inside it when no triangle covers p.
            Edge(p, out float height);
            return height;
        }

        bool BuildRoad(List<Survey.Pin> pins, out string why)
        {
            why = null;
            // The width comes from a plugin setting, so a road always has the width that was set
            // when it was built.
            halfWidth = Plugin.Width.Value * 0.5f;
            var byId = new Dictionary<long, (Survey.Pin pin, Node node)>();
            foreach (var p in pins)
            {
                float th = Survey.RotOf(p) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Sin(th), Mathf.Cos(th));  // uphill, in XZ
                var n = new Node
                {
                    P = new Vector2(p.Pos.x, p.Pos.z),
                    H = p.Height,
                    R = p.Radius,
                    G = dir * Mathf.Tan(p.Slope * Mathf.Deg2Rad)
                };
                byId[p.Id] = (p, n);
                nodes.Add(n);
            }
            // Each link is taken only once, from the lower id, and only when both pins exist.
            foreach (var p in pins)
                foreach (var l in p.Links)
                    if (p.Id < l && byId.TryGetValue(l, out var o))
                        segs.Add((byId[p.Id].node, o.node));
            if (segs.Count == 0) { why = "link at least 2 pins"; return false; }
            // looking ahead: a pin between exactly two others takes the slope of the run between
            // them along it, and keeps its own across it
            if (Plugin.LookAhead.Value)
            {
                foreach (var p in pins)
                {
                    var linked = new List<Node>();
                    foreach (var l in p.Links) if (byId.TryGetValue(l, out var o)) linked.Add(o.node);
                    // Only pins with exactly two known neighbours are adjusted; ends and branch
                    // points keep their own slope.
                    if (linked.Count != 2) continue;
                    Node nc = byId[p.Id].node, na = linked[0], nb = linked[1];
                    var run = nb.P - na.P; var rl = run.magnitude;
                    // Neighbours closer together than 0.1 m would give a meaningless run slope.
                    if (rl < 0.1f) continue;
                    var ax = run / rl; var side = new Vector2(ax.y, -ax.x);
                    // The part along the run becomes the rise over the run. With na.H = 10, nb.H =
                    // 12 and rl = 20, it is 0.1. The part across keeps the pin's own cross slope.
                    nc.G = ax * ((nb.H - na.H) / rl) + side * Vector2.Dot(nc.G, side);
                }
            }
            // The pins' points, used here only for the bounds.
            var points = new List<Vector2>();
            foreach (var n in nodes) points.Add(n.P);
            // Padding by the half width makes the bounds cover the whole ribbon and not just the
            // centreline.
            Bounds(points.ToArray(), halfWidth);
            Note = string.Format("{0} segment{1}, {2} m wide{3}", segs.Count, segs.Count == 1 ? "" : "s", Plugin.Width.Value,
                Plugin.LookAhead.Value ? ", looking ahead" : "");
            Key = string.Format("R{0};", Plugin.Width.Value) + string.Join(";", nodes.ConvertAll(n => string.Format("{0:0.0},{1:0.0}", n.P.x, n.P.y)));
            return true;
        }

        // distance to a centreline segment, how far along it, and how far off to one side
        static float SegDistance(Vector2 p, Vector2 a, Vector2 b, out float along, out float side, out float length)
        {
            // along and side are measured without clamping. A segment of zero length uses
            // Vector2.up as its direction.
            var ab = b - a;
            length = ab.magnitude;
            var dir = length < 1e-4f ? Vector2.up : ab / length;
            along = Vector2.Dot(p - a, dir);
            // side is the offset along (dir.y, −dir.x), which is dir turned a quarter turn
            // clockwise.
            side = Vector2.Dot(p - a, new Vector2(dir.y, -dir.x));
            float c = Mathf.Clamp(along, 0, length);
            return (a + dir * c - p).magnitude;
        }

        float RoadOutside(Vector2 p)
        {
            float best = float.MaxValue;
            foreach (var (na, nb) in segs)
                best = Mathf.Min(best, SegDistance(p, na.P, nb.P, out _, out _, out _));
            // The ribbon reaches halfWidth either side of every segment. With halfWidth 2 and
            // distance 5, the point is 3 m outside.
            return Mathf.Max(0, best - halfWidth);
        }

        // Within a pin's radius, that pin's own plane; elsewhere a Hermite curve along the nearest
        // segment between its two ends' planes at the edge of their radii, plus a drift across the
        // width from the two pins' slopes.
        float RoadHeight(Vector2 p)
        {
            float best = float.MaxValue;
            (Node na, Node nb) nearest = segs[0];
            foreach (var (na, nb) in segs)
            {
                float d = SegDistance(p, na.P, nb.P, out _, out _, out _);
                if (d < best) { best = d; nearest = (na, nb); }
            }
            // Measures again against the winner, to get its along, side and length values.
            SegDistance(p, nearest.na.P, nearest.nb.P, out float t, out float from, out float len);
            var dir = len < 1e-4f ? Vector2.up : (nearest.nb.P - nearest.na.P) / len;
            var side = new Vector2(dir.y, -dir.x);
            // The point is clamped onto the ribbon, so everything beyond the edge takes the height
            // at the edge.
            t = Mathf.Clamp(t, 0, len);
            from = Mathf.Clamp(from, -halfWidth, halfWidth);
            var spot = nearest.na.P + dir * t + side * from;

            Node near = null;
            float nearD = float.MaxValue;
            foreach (var node in nodes)
            {
                float d = (spot - node.P).magnitude;
                // The closest pin whose radius covers the clamped point wins, and it returns its
                // own plane.
                if (d > node.R || d >= nearD) continue;
                near = node; nearD = d;
            }
            if (near != null) return near.At(spot);

            var o = nearest.na; var n = nearest.nb;
            // the curve runs between the edges of the two ends' radii, at most half the run each
            float l0 = Mathf.Min(o.R, len * 0.5f);
            float l1 = Mathf.Max(l0, len - Mathf.Min(n.R, len * 0.5f));
            float span = l1 - l0;
            // When the radii meet, each half of the segment takes the plane of the nearer end.
            if (span < 0.01f)
                return (spot - o.P).magnitude <= (spot - n.P).magnitude ? o.At(spot) : n.At(spot);
            float k = Mathf.Clamp01((t - l0) / span);
            // The heights are taken from each end's plane where the curve starts and where it
            // ends.
            float ht0 = o.At(o.P + dir * l0);
            float ht1 = n.At(n.P - dir * (len - l1));
            // Slopes are per metre, while u runs from 0 to 1, so multiplying by span turns them
            // into Hermite tangents.
            float mTan0 = Vector2.Dot(o.G, dir) * span;
            float mTan1 = Vector2.Dot(n.G, dir) * span;
            float u = k, u2 = u * u, u3 = u2 * u;
            // Cubic Hermite basis: it gives ht0 at u = 0 and ht1 at u = 1.
            float along = (2 * u3 - 3 * u2 + 1) * ht0 + (u3 - 2 * u2 + u) * mTan0
                        + (-2 * u3 + 3 * u2) * ht1 + (u3 - u2) * mTan1;
            // The cross slope blends from one end to the other. from is the signed offset across
            // the ribbon, so a point 1 m to one side with a drift of 0.05 rises by 0.05 m.
            float drift = Mathf.Lerp(Vector2.Dot(o.G, side), Vector2.Dot(n.G, side), k);
            return along + from * drift;
        }

        /// <summary>
        /// Overwrites Min and Max. An empty array would leave them at the extreme float values.
        /// </summary>
        void Bounds(Vector2[] points, float pad)
        {
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (var p in points) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            Min = new Vector3(min.x - pad, 0, min.y - pad);
            Max = new Vector3(max.x + pad, 0, max.y + pad);
        }

        sealed class Node
        {
            internal Vector2 P, G;
            internal float H, R;
            /// <summary>
            /// A plane through (P, H) with gradient G: moving 1 m along G's direction raises the
            /// height by |G|.
            /// </summary>
            internal float At(Vector2 q) => H + Vector2.Dot(G, q - P);
        }
    }
}
