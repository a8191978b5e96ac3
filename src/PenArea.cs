using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PenPosts
{
    /// <summary>
    /// Shows pens' areas for a while: a band, the ward's marks, or a ring and ball, fading in and
    /// out. There is one View for each sign.
    /// </summary>
    internal static class PenArea
    {
        private static readonly Color Green = new Color(0.45f, 0.85f, 0.35f, 1f);
        private static readonly Color GreyBlue = new Color(0.56f, 0.66f, 0.79f, 1f);
        private static readonly Color Yellow = new Color(0.95f, 0.8f, 0.25f, 1f);
        private static readonly Dictionary<string, GameObject> s_segmentTemplates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keep looks a view up by its sign, so a pen never has two at once.
        /// </summary>
        private static readonly List<View> Views = new List<View>();

        // The band's rows: how high each stands above the edge (the last one is
        // replaced by the band's own height) and how much each of them glows.
        private static readonly float[] BandRise = { -0.25f, 0.06f, 0.12f, 0.22f, 0.28f, 1f };
        /// <summary>
        /// Must have as many entries as BandRise; BandMesh reads both by row. The last row's 0 lets
        /// the band fade out at its top.
        /// </summary>
        private static readonly float[] BandGlow = { 0.35f, 0.5f, 1f, 1f, 0.5f, 0f };
        private sealed class View
        {
            public Sign Sign;
            public GameObject Ring;
            public GameObject Ball;
            public GameObject Outline;
            public GameObject Gaps;
            public Material BallMaterial;
            public Color BallColor;
            // The solid band the pen is shown with: its own root, with the meshes
            // and the material instances, so they can all be put away again.
            public GameObject Edge;
            public string Key;           // what the area is made of, to rebuild it when that changes
            public float Shown;          // when the area appeared, for the fade in
            public float Until;          // when it fades out on its own
            /// <summary>
            /// Faded and FadedColor go together by index: Part adds one to each at the same time,
            /// and Tick reads them in pairs.
            /// </summary>
            public readonly List<Material> Faded = new List<Material>();
            public readonly List<Color> FadedColor = new List<Color>();
        }

        /// <summary>Show this pen's area (if it has one) again, for the next while.</summary>
        public static void Keep(Pen pen, float seconds)
        {
            float until = Time.time + seconds;
            // A pen already shown only has its time pushed later, never made shorter.
            View existing = Views.Find(v => v.Sign == pen.Sign);
            if (existing != null)
            {
                if (existing.Until < until) existing.Until = until;
                return;
            }
            View view = Show(pen);
            view.Until = until;
            Views.Add(view);
        }

        /// <summary>Is this pen's fenced area real (fence, closed, sized, all checked), or is it the fallback ring and ball?</summary>
        internal static bool Ok(Pen pen)
        {
            // A forced pen, or one with fence shapes switched off, counts as real even without a
            // measured shape.
            return pen != null && (pen.Forced || !PenShapes.Enabled || pen.Shape != null);
        }

        /// <summary>What is drawn, in one word, so the area is rebuilt when that changes: the shape and size, how it is drawn (or its fallback), and where the pen stands now.</summary>
        internal static string KeyOf(Pen pen)
        {
            var b = new StringBuilder();
            if (pen.Shape != null && PenShapes.Enabled && !pen.Forced)
            {
                // Invariant culture keeps the key the same whatever the machine's number format.
                b.Append('F').Append(pen.Shape.Area.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
                    .Append('/').Append(pen.Shape.Outline.Count);
            }
            else
            {
                b.Append(pen.Square ? 'S' : 'R').Append(pen.Radius.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            }
            // Drawn from the pen's own shape, or from the fallback the ring is built with.
            b.Append(Ok(pen) ? "|ok" : "|fallback");
            Vector3 c = pen.Center;
            // The centre goes in by half metres and the facing by whole degrees, so a move of less
            // than about 0.25 m does not rebuild the area.
            b.Append('|').Append(Mathf.RoundToInt(c.x * 2f)).Append(',').Append(Mathf.RoundToInt(c.z * 2f))
                .Append(',').Append(Mathf.RoundToInt(pen.Facing.eulerAngles.y));
            // The gaps' marks come from the fence too, so they are part of what is drawn.
            if (PenShapes.Enabled && !pen.Forced)
            {
                // Each gap goes in by its rounded place and whether it is plugged, so plugging or
                // opening one redraws the area.
                foreach (GapMark g in pen.Gaps)
                    b.Append('|').Append(g.Plugged ? 'p' : 'o')
                        .Append(Mathf.RoundToInt(g.Pos.x)).Append(',').Append(Mathf.RoundToInt(g.Pos.z));
            }
            return b.ToString();
        }

        /// <summary>Put away the areas whose sign is gone or whose window has run out.</summary>
        public static void Tick()
        {
            // Goes backwards so RemoveAt does not skip the next view.
            for (int i = Views.Count - 1; i >= 0; i--)
            {
                View v = Views[i];
                // A destroyed sign compares equal to null in Unity, so its view is taken down
                // here.
                if (v.Sign == null || Time.time >= v.Until) { Hide(v); Views.RemoveAt(i); continue; }
                Pen pen = null;
                // A sign that fails to parse is treated as having no pen, and its view is taken
                // down.
                try { pen = PenRegistry.ParseSign(v.Sign); } catch { }
                if (pen == null) { Hide(v); Views.RemoveAt(i); continue; }
                if (KeyOf(pen) != v.Key)
                {
                    // What it is made of has changed: draw it again, keeping its timing.
                    float until = v.Until;
                    // Until and Shown carry over, so a rebuilt area neither starts its fade again
                    // nor gets more time.
                    float shown = v.Shown;
                    Hide(v);
                    View built = Show(pen);
                    built.Until = until;
                    built.Shown = shown;
                    Views[i] = built;
                    v = built;
                }
                // A ring or marks alone have no materials of this class to fade.
                if (v.BallMaterial == null && v.Faded.Count == 0) continue;
                // All that is drawn fades in on appearing and out when it goes.
                float fromFade = Mathf.Clamp01((Time.time - v.Shown) / 0.4f);
                // Example: 0.2 s after appearing, fade is 0.5; 0.3 s before Until it is 0.2. The
                // smaller of the two wins.
                float toFade = Mathf.Clamp01((v.Until - Time.time) / 1.5f);
                float fade = Mathf.Min(fromFade, toFade);
                if (v.BallMaterial != null)
                {
                    Color c = v.BallColor;
                    c.a *= fade;
                    v.BallMaterial.color = c;
                }
                for (int j = 0; j < v.Faded.Count; j++)
                {
                    if (v.Faded[j] == null) continue;
                    Color c = v.FadedColor[j];
                    c.a *= fade;
                    v.Faded[j].color = c;
                }
            }
        }

        /// <summary>Put away every pen area.</summary>
        public static void HideAll()
        {
            foreach (View v in Views) Hide(v);
            Views.Clear();
        }

        private static View Show(Pen pen)
        {
            // Green for a real area, grey-blue for the fallback.
            Color tint = Ok(pen) ? Green : GreyBlue;
            // Until is the configured time here; Keep sets its own right after.
            View view = new View
            {
                Sign = pen.Sign,
                Shown = Time.time,
                Until = Time.time + PenPostsPlugin.ShowAreaSeconds.Value,
                Key = KeyOf(pen),
                BallColor = new Color(tint.r, tint.g, tint.b, BallAlpha),
            };
            // The gaps in the fence get rings of their own, the ignored ones in yellow.
            if (pen.Gaps.Count > 0 && PenShapes.Enabled && !pen.Forced)
            {
                try { view.Gaps = ShowGaps(pen.Gaps, pen.Cave); } catch (System.Exception e) { Warn("gap marks", e); }
            }
            // With no setting at all, the band is what is wanted.
            bool edgeWanted = PenPostsPlugin.EdgeLook == null || PenPostsPlugin.EdgeLook.Value == EdgeStyle.Band;
            pen.LevelAt = -999f;
            PenRegistry.Level(pen);
            // A measured area: the band along its edge, or the marks along its outline.
            if (pen.Shape != null && PenShapes.Enabled && !pen.Forced)
            {
                if (edgeWanted)
                {
                    try
                    {
                        // The floor tint is drawn only for a measured shape, and only when
                        // ShowFloor is on or missing.
                        view.Edge = ShowBand(view, FencedLoops(pen, out string info), tint, PenPostsPlugin.ShowFloor == null || PenPostsPlugin.ShowFloor.Value ? pen.Shape : null);
                        TellShown(pen, view, info);
                    }
                    catch (System.Exception e) { Warn("band", e); }
                    // Once the band is up nothing else is drawn; when it fails, the marks are
                    // tried next.
                    if (view.Edge != null) return view;
                }
                try { view.Outline = ShowOutline(pen.Shape.Outline, tint, pen.Cave); } catch (System.Exception e) { Warn("outline", e); }
                if (view.Outline != null)
                {
                    TellShown(pen, view, "marks");
                    return view;
                }
            }
            // A square pen without a measured area: the band or the marks along its sides.
            if (pen.Square)
            {
                if (edgeWanted)
                {
                    try
                    {
                        view.Edge = ShowBand(view, PlainLoops(pen, SquareCorners(pen), out string info), tint, null);
                        TellShown(pen, view, info);
                    }
                    catch (System.Exception e) { Warn("band", e); }
                    if (view.Edge != null) return view;
                }
                try
                {
                    view.Outline = ShowOutline(SquareRuns(pen), tint, pen.Cave);
                }
                catch (System.Exception e)
                {
                    Warn("square", e);
                }
                if (view.Outline != null)
                {
                    TellShown(pen, view, "marks");
                    return view;
                }
            }
            // A round pen: the ring and the ball.
            Vector3 c = pen.Sign.transform.position;
            // Also reached when a square or measured pen could not draw its band or marks; the
            // ring and ball then stand at the pen's floor under its sign.
            Vector3 ground = new Vector3(c.x, pen.Floor, c.z);
            if (pen.Cave)
            {
                // In a cave the band, or else the marks, are laid on the cave's own floor.
                if (edgeWanted)
                {
                    // The band, when built, is still joined by the ball drawn below.
                    try { view.Edge = ShowBand(view, PlainLoops(pen, CircleCorners(ground, pen.Radius), out string info), tint, null); TellShown(pen, view, info); } catch (System.Exception e) { Warn("band", e); }
                }
                if (view.Edge == null)
                {
                    try { view.Outline = ShowOutline(CircleRuns(ground, pen.Radius), tint, true); } catch (System.Exception e) { Warn("ring", e); }
                }
            }
            // In the open: the ward's own area marker, tinted, with the pen's radius.
            else
            {
                try
                {
                    PrivateArea template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("guard_stone")?.GetComponent<PrivateArea>() : null;
                    if (template != null && template.m_areaMarker != null)
                    {
                        // The ward's marker is cloned half a metre over the pen's floor.
                        view.Ring = Object.Instantiate(template.m_areaMarker.gameObject, ground + Vector3.up * 0.5f, Quaternion.identity);
                        view.Ring.name = "sylero_pen_ring";
                        CircleProjector projector = view.Ring.GetComponent<CircleProjector>();
                        GameObject coloured = TintedSegment(projector.m_prefab, tint);
                        if (coloured != null) projector.m_prefab = coloured;
                        projector.m_radius = pen.Radius;
                        // About one segment every 1.1 m, kept between 16 and 220; e.g. radius 10
                        // gives 2π·10/1.1 ≈ 57.
                        projector.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * pen.Radius / MarkSpacing), 16, 220);
                        view.Ring.SetActive(true);
                    }
                }
                catch (System.Exception e) { Warn("ring", e); }
            }
            // A faint ball the size of the pen around its sign.
            try
            {
                UiShader();
                // With no shader at all there is no ball; the ring or marks still show.
                if (s_shader != null)
                {
                    view.Ball = new GameObject("sylero_pen_ball");
                    view.Ball.transform.SetPositionAndRotation(ground, Quaternion.identity);
                    // BallMesh has radius 1, so the scale is the pen's radius.
                    view.Ball.transform.localScale = Vector3.one * pen.Radius;
                    view.Ball.AddComponent<MeshFilter>().sharedMesh = BallMesh();
                    var renderer = view.Ball.AddComponent<MeshRenderer>();
                    // Starts invisible; Tick brings its alpha up to BallAlpha.
                    view.BallMaterial = new Material(s_shader) { color = new Color(view.BallColor.r, view.BallColor.g, view.BallColor.b, 0f) };
                    // Only the UI/Default shader takes this switch; with the other shaders the
                    // ball cannot be seen through walls.
                    if (s_seeThrough) view.BallMaterial.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
                    view.BallMaterial.renderQueue = 3100;
                    renderer.sharedMaterial = view.BallMaterial;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }
            catch (System.Exception e) { Warn("ball", e); }

            // The band paths have told it already.
            if (view.Edge == null) TellShown(pen, view, view.Outline != null ? "marks" : "ring and ball");
            return view;
        }

        private const float BallAlpha = 0.09f;
        private const float BandAlpha = 0.9f;
        private const float ThroughAlpha = 0.3f;
        private const float FloorAlpha = 0.11f;
        private const float FloorLift = 0.08f;
        private static GameObject s_templateParent;
        private static Shader s_shader;
        private static bool s_seeThrough;       // the shader has a depth test that can be switched
        private static Mesh s_ball;
        private static bool s_warned;

        private static Shader UiShader()
        {
            // The lookup and its log line run again on every call while no shader is found.
            if (s_shader == null)
            {
                s_shader = Shader.Find("UI/Default");
                // Only UI/Default counts as see-through; its unity_GUIZTestMode sets the depth
                // test.
                s_seeThrough = s_shader != null;
                if (s_shader == null)
                {
                    // A shader that can't show through walls, but still draws the band and the ball.
                    s_shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Unlit/Transparent");
                }
                PenPostsPlugin.Log?.LogInfo("Pen area look: " + (s_shader == null
                    ? "no see-through shader found, only the ward's marks can be shown"
                    : s_shader.name + (s_seeThrough ? "" : " (the band can't show through walls with it)")) + ".");
            }
            return s_shader;
        }

        // How far inside the fence the band stands.
        private const float BandInset = 0.2f;

        /// <summary>The edge of the fenced pen's floor, as the solid band is given it.</summary>
        private static List<List<Vector3>> FencedLoops(Pen pen, out string info)
        {
            List<PenShape.EdgeLoop> detailed = pen.Shape.EdgeLoops(BandInset, 1f);
            int mask = GroundMask();
            var loops = new List<List<Vector3>>(detailed.Count);
            int points = 0, holes = 0, onGround = 0;
            float length = 0f;
            foreach (PenShape.EdgeLoop loop in detailed)
            {
                var pts = new List<Vector3>(loop.Points.Count);
                foreach (Vector3 p in loop.Points)
                {
                    // Where something solid is close under the point, the band follows it;
                    // where there is nothing, it stays where it is.
                    Vector3 at = p;
                    // The ray starts 0.5 m over the point and runs 1.1 m, so a surface between 0.5
                    // m above and 0.6 m below it is used.
                    if (Physics.Raycast(new Vector3(p.x, p.y + 0.5f, p.z), Vector3.down, out RaycastHit hit, 1.1f, mask, QueryTriggerInteraction.Ignore))
                    {
                        at.y = hit.point.y;
                        onGround++;
                    }
                    pts.Add(at);
                }
                loops.Add(pts);
                points += pts.Count;
                length += loop.Length;
                if (loop.Hole) holes++;
            }
            // Holes are loops of their own, so edge lines are loops less holes: 3 loops with 1
            // hole read "2 edge lines and 1 hole".
            info = $"band: {loops.Count - holes} edge line{(loops.Count - holes == 1 ? "" : "s")}{(holes > 0 ? $" and {holes} hole{(holes == 1 ? "" : "s")} in the pen" : "")}, "
                 + $"{length:0} m long, {points} points ({points - onGround} not on anything solid)";
            return loops;
        }

        /// <summary>The band's loop round a pen without a measured area (a cave, or a square or round pen), from its corners.</summary>
        private static List<List<Vector3>> PlainLoops(Pen pen, List<Vector3> flat, out string info)
        {
            int mask = GroundMask();
            var loop = new List<Vector3>();
            int n = flat.Count;
            int onGround = 0;
            for (int i = 0; i < n; i++)
            {
                Vector3 a = flat[i];
                // The last corner joins back to the first, closing the loop.
                Vector3 b = flat[(i + 1) % n];
                // One point each 0.5 m and at least one per side; a 10 m side gives 20.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / PlainBandSpacing));
                for (int k = 0; k < steps; k++)
                {
                    // k stops one short of steps, so b is left for the next side to start with and
                    // no corner is doubled.
                    Vector3 p = Vector3.Lerp(a, b, k / (float)steps);
                    if (pen.Cave)
                    {
                        // The search below starts 1.2 m over the floor and reaches 3.5 m, down to
                        // 2.3 m under it.
                        p.y = pen.Floor;
                        // The cave's own stone, where it stands lower or higher than the sign's floor.
                        if (Physics.Raycast(new Vector3(p.x, pen.Floor + 1.2f, p.z), Vector3.down, out RaycastHit hit, 3.5f, mask, QueryTriggerInteraction.Ignore))
                        {
                            p.y = hit.point.y;
                            onGround++;
                        }
                    }
                    else
                    {
                        // Outside, each point is taken down to the ground of its own place,
                        // and then onto what stands there.
                        float y = pen.Floor;
                        // Outside, onGround is counted but only the cave text reports it.
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground)) { y = ground; onGround++; }
                        // Only 1.5 m is searched over the ground here, against 3 m for the marks.
                        p.y = MarkHeight(p, y, mask, 1.5f);
                    }
                    loop.Add(p);
                }
            }
            info = $"band: {loop.Count} points{(pen.Cave ? $" on the cave's floor ({loop.Count - onGround} not on anything solid)" : "")}";
            return new List<List<Vector3>> { loop };
        }

        /// <summary>The corners of a square pen, one per side.</summary>
        private static List<Vector3> SquareCorners(Pen pen)
        {
            var corners = new List<Vector3>(4);
            // Each side starts at a corner, so the corners come out in order round the square.
            foreach (var run in SquareRuns(pen)) corners.Add(run.Key);
            return corners;
        }

        /// <summary>The corners of a round pen's ring, one per run.</summary>
        private static List<Vector3> CircleCorners(Vector3 center, float radius)
        {
            var corners = new List<Vector3>();
            foreach (var run in CircleRuns(center, radius)) corners.Add(run.Key);
            return corners;
        }

        private static int s_groundMask;
        private static int GroundMask()
        {
            // 0 means not looked up yet; the mask is looked up once.
            return s_groundMask == 0
                ? (s_groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece"))
                : s_groundMask;
        }

        /// <summary>Builds the solid band around the pen's edge (with its see-through copy and its floor tint), parented under one root, and returns it.</summary>
        private static GameObject ShowBand(View v, List<List<Vector3>> loops, Color tint, PenShape floor)
        {
            if (loops == null || loops.Count == 0) return null;
            Shader shader = UiShader();
            if (shader == null) return null;
            // Half the mark size, kept between 0.4 and 2.5 m; e.g. a mark size of 3 gives 1.5 m,
            // and 1 m when there is no setting.
            float height = PenPostsPlugin.MarkSize != null ? Mathf.Clamp(PenPostsPlugin.MarkSize.Value * 0.5f, 0.4f, 2.5f) : 1f;
            Mesh band = BandMesh(loops, height);
            if (band == null) return null;
            var root = new GameObject("sylero_pen_edge");
            Part(v, root, "sylero_pen_band", band, shader, tint, BandAlpha, CompareFunction.LessEqual, 3100);
            // The copy shares the band's mesh but draws only where something stands in front of it
            // (Greater), at 0.3 alpha, after the band (3101).
            if (s_seeThrough && (PenPostsPlugin.EdgeThroughWalls == null || PenPostsPlugin.EdgeThroughWalls.Value))
                Part(v, root, "sylero_pen_band_through", band, shader, tint, ThroughAlpha, CompareFunction.Greater, 3101);
            if (floor != null)
            {
                Mesh mesh = FloorMesh(floor);
                // Queue 3090 draws the floor tint before the band.
                if (mesh != null) Part(v, root, "sylero_pen_floor", mesh, shader, tint, FloorAlpha, CompareFunction.LessEqual, 3090);
            }
            return root;
        }

        private static void Part(View v, GameObject root, string name, Mesh mesh, Shader shader, Color tint, float alpha, CompareFunction depth, int queue)
        {
            var part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            // Starts at alpha 0; Tick fades it up to the colour added below.
            var material = new Material(shader) { color = new Color(tint.r, tint.g, tint.b, 0f) };
            if (s_seeThrough) material.SetInt("unity_GUIZTestMode", (int)depth);
            material.renderQueue = queue;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            v.Faded.Add(material);
            // The colour the fade brings this part up to.
            v.FadedColor.Add(new Color(tint.r, tint.g, tint.b, alpha));
        }

        /// <summary>A band standing on each of the given loops (glowing bottom edge, a lift through its height, a fade up over the top), one closed strip per loop.</summary>
        internal static Mesh BandMesh(List<List<Vector3>> loops, float height)
        {
            int rows = BandRise.Length;
            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var tris = new List<int>();
            foreach (List<Vector3> ring in loops)
            {
                int n = ring.Count;
                // A loop of fewer than 3 points can't make a strip and is skipped.
                if (n < 3) continue;
                int baseIndex = verts.Count;
                foreach (Vector3 p in ring)
                {
                    // Each point's rows lie next to each other: point i, row r is at baseIndex +
                    // i·rows + r.
                    for (int r = 0; r < rows; r++)
                    {
                        float rise = (r == rows - 1) ? height : BandRise[r];
                        verts.Add(new Vector3(p.x, p.y + rise, p.z));
                        colors.Add(new Color(1f, 1f, 1f, BandGlow[r]));
                    }
                }
                for (int i = 0; i < n; i++)
                {
                    int a0 = baseIndex + i * rows;
                    // The last point joins the first, so the strip is closed. With 6 rows that is
                    // 5 quads, 10 triangles, for each side.
                    int b0 = baseIndex + ((i + 1) % n) * rows;
                    for (int r = 0; r < rows - 1; r++)
                    {
                        tris.Add(a0 + r); tris.Add(b0 + r); tris.Add(a0 + r + 1);
                        tris.Add(a0 + r + 1); tris.Add(b0 + r); tris.Add(b0 + r + 1);
                    }
                }
            }
            // Null when no loop had 3 points.
            if (verts.Count == 0) return null;
            return MakeMesh("sylero_pen_band", verts, colors, tris);
        }

        /// <summary>The pen's own floor, lifted a little above where it lies, so a staircase or a sunken hall is walked on rather than cut through.</summary>
        internal static Mesh FloorMesh(PenShape shape)
        {
            if (shape.Floor == null || shape.In == null) return null;
            int n = shape.Size;
            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var tris = new List<int>();
            var index = new Dictionary<int, int>();
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    // Cells outside the pen, or without a floor, get no quad.
                    if (!shape.In[j * n + i] || float.IsNaN(shape.Floor[j * n + i])) continue;
                    int a = FloorCorner(shape, index, verts, colors, i, j);
                    int b = FloorCorner(shape, index, verts, colors, i + 1, j);
                    int c = FloorCorner(shape, index, verts, colors, i + 1, j + 1);
                    int d = FloorCorner(shape, index, verts, colors, i, j + 1);
                    tris.Add(a); tris.Add(d); tris.Add(c);
                    tris.Add(a); tris.Add(c); tris.Add(b);
                }
            }
            return verts.Count == 0 ? null : MakeMesh("sylero_pen_floor", verts, colors, tris);
        }

        /// <summary>The height a corner is drawn at: the average of the floor cells sharing it, so the surface slopes smoothly across them.</summary>
        private static int FloorCorner(PenShape shape, Dictionary<int, int> index, List<Vector3> verts, List<Color> colors, int i, int j)
        {
            int n = shape.Size;
            // Corners form a grid one wider than the cells, hence n + 1.
            int key = j * (n + 1) + i;
            if (index.TryGetValue(key, out int found)) return found;
            float sum = 0f;
            int cells = 0;
            // The up to four cells touching this corner: columns i-1 and i, rows j-1 and j.
            for (int cj = -1; cj <= 0; cj++)
                for (int ci = -1; ci <= 0; ci++)
                {
                    int ii = i + ci, jj = j + cj;
                    if (ii < 0 || jj < 0 || ii >= n || jj >= n || !shape.In[jj * n + ii]) continue;
                    float f = shape.Floor[jj * n + ii];
                    if (!float.IsNaN(f)) { sum += f; cells++; }
                }
            // A corner with no floored cell around it falls back to the shape's lowest floor.
            float y = cells > 0 ? sum / cells : shape.MinY;
            int v = verts.Count;
            // Cells are 0.5 m with their centres at Origin + index·0.5, so corner i lies a quarter
            // metre before cell i's centre; corner 0 is at OriginX - 0.25.
            verts.Add(new Vector3(shape.OriginX + (i - 0.5f) * 0.5f, y + FloorLift, shape.OriginZ + (j - 0.5f) * 0.5f));
            colors.Add(Color.white);
            index[key] = v;
            return v;
        }

        private static Mesh MakeMesh(string name, List<Vector3> verts, List<Color> colors, List<int> tris)
        {
            var mesh = new Mesh { name = name };
            // Past 65000 vertices the 16-bit index format can't reach every vertex, so 32-bit
            // indices are used.
            if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void TellShown(Pen pen, View v, string how)
        {
            try
            {
                string key = pen.Sign.GetInstanceID() + "|" + v.Key + "|" + how;
                // At most 30 messages; the same sign, key and way of showing is told only once.
                if (s_shownTold.Count >= 30 || !s_shownTold.Add(key)) return;
                var b = new StringBuilder("Pen ").Append(PenRegistry.NameOf(pen)).Append(" shown: ");
                bool fence = pen.Shape != null && PenShapes.Enabled && !pen.Forced;
                if (fence) b.Append($"fenced area {pen.Shape.Area:0} m²");
                else b.Append(pen.Square ? $"{pen.Radius * 2f:0.#} m square" : $"{pen.Radius:0.#} m round")
                    .Append(Ok(pen) ? "" : " (fallback: " + (string.IsNullOrEmpty(pen.ShapeNote) ? "its fence isn't measured yet" : pen.ShapeNote) + ")");
                b.Append(pen.Cave ? $", in a cave (floor under the sign at {pen.Floor:0.0} m)" : $", in the open (ground under the sign at {pen.Floor:0.0} m)");
                if (fence)
                {
                    PenShape shape = pen.Shape;
                    b.Append($", the pen's floor from {shape.MinY:0.0} to {shape.MaxY:0.0} m");
                    // Only a floor that climbs more than 1.2 m gets its highest spot named.
                    if (shape.MaxY - shape.MinY > 1.2f && shape.Floor != null)
                    {
                        // Where the floor is highest, so a stair or a ramp is told apart
                        // from floor built at one level.
                        int best = -1;
                        for (int c = 0; c < shape.Floor.Length; c++)
                            if (shape.In[c] && !float.IsNaN(shape.Floor[c]) && (best < 0 || shape.Floor[c] > shape.Floor[best])) best = c;
                        if (best >= 0)
                        {
                            // Cell c is column c % Size and row c / Size, 0.5 m apart from the
                            // origin.
                            Vector3 where = new Vector3(shape.OriginX + (best % shape.Size) * 0.5f, shape.Floor[best], shape.OriginZ + (best / shape.Size) * 0.5f);
                            b.Append($" (it climbs {shape.MaxY - shape.MinY:0.0} m; the highest part is {PenShapes.Where(pen.Sign.transform.position, where)}, a stair, ramp or slope counts as floor)");
                        }
                    }
                    int openings = System.Linq.Enumerable.Count(pen.Gaps, g => !g.Plugged), ignored = pen.Gaps.Count - openings;
                    if (openings > 0 || ignored > 0) b.Append($", {openings} opening{(openings == 1 ? "" : "s")} and {ignored} small gap{(ignored == 1 ? "" : "s")} ignored");
                }
                b.Append("; ").Append(how);
                // The through-walls and floor-tint state only matters for a band.
                if (how.StartsWith("band", System.StringComparison.Ordinal))
                    b.Append(", through walls " + (s_seeThrough && (PenPostsPlugin.EdgeThroughWalls == null || PenPostsPlugin.EdgeThroughWalls.Value) ? "on" : "off")
                        + ", floor tint " + (fence && (PenPostsPlugin.ShowFloor == null || PenPostsPlugin.ShowFloor.Value) ? "on" : "off"));
                b.Append('.');
                PenPostsPlugin.Log?.LogInfo(b.ToString());
            }
            catch (System.Exception e) { PenPostsPlugin.Log?.LogDebug("Telling a shown pen failed: " + e.Message); }
        }

        /// <summary>
        /// How bright the tinted marks glow in each colour. Yellow stays the
        /// brightest so it still stands out; the others keep their own level.
        /// </summary>
        private static float Glow(Color color)
        {
            // Any colour that is neither yellow nor green gets the grey-blue level.
            if (color == Yellow) return 0.75f;
            if (color == Green) return 0.6f;
            return 0.55f;   // the grey-blue
        }

        /// <summary>The colour's name, for the tinted copies' key, name and the log.</summary>
        private static string ColourName(Color color)
        {
            if (color == Yellow) return "yellow";
            if (color == Green) return "green";
            return "grey-blue";
        }

        /// <summary>
        /// A copy of the ward marker's segment, coloured and brightened, kept
        /// per colour and size under a hidden parent.
        /// </summary>
        private static GameObject TintedSegment(GameObject original, Color color)
        {
            if (original == null) return null;
            // The marks' size is part of what a copy is kept under, so a new size makes a new one.
            string colour = ColourName(color);
            float size = PenPostsPlugin.MarkSize != null ? Mathf.Clamp(PenPostsPlugin.MarkSize.Value, 0.5f, 5f) : 1f;
            string key = colour + "@" + size.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            // A cached copy that has been destroyed compares equal to null and is made again.
            if (s_segmentTemplates.TryGetValue(key, out GameObject cached) && cached != null) return cached;
            try
            {
                if (s_templateParent == null)
                {
                    s_templateParent = new GameObject("sylero_pen_ring_template");
                    // The inactive parent keeps the copies out of sight, and DontDestroyOnLoad
                    // keeps them past a scene change.
                    s_templateParent.SetActive(false);
                    Object.DontDestroyOnLoad(s_templateParent);
                }
                GameObject copy = Object.Instantiate(original, s_templateParent.transform);
                copy.name = "sylero_pen_ring_segment_" + colour.Replace("-", "");
                copy.transform.localScale = original.transform.localScale * size;
                // Active itself, so what is cloned from it comes out active, while its inactive
                // parent hides the copy.
                copy.SetActive(true);
                float glow = Glow(color);
                var shaders = new List<string>();
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        // Each slot gets its own material, so the ward marker's shared ones are
                        // left as they were.
                        var copyMat = new Material(mats[i]);
                        Tint(copyMat, "_Color", color, glow, 0.45f);
                        // _TintColor gets 0.64 of the glow; every tinted colour keeps 0.45 of its
                        // old alpha.
                        Tint(copyMat, "_TintColor", color, glow * 0.64f, 0.45f);
                        Tint(copyMat, "_MainColor", color, glow, 0.45f);
                        Tint(copyMat, "_BaseColor", color, glow, 0.45f);
                        if (copyMat.HasProperty("_EmissionColor")) copyMat.SetColor("_EmissionColor", color * (glow * 0.64f));
                        mats[i] = copyMat;
                        shaders.Add(copyMat.shader != null ? copyMat.shader.name : "?");
                    }
                    r.sharedMaterials = mats;
                }
                // The marker's own lights are switched off.
                foreach (Light l in copy.GetComponentsInChildren<Light>(true)) l.enabled = false;
                PenPostsPlugin.Log?.LogInfo($"Pen ring look: {colour} copy of the ward marker ("
                    + (shaders.Count == 0 ? "no materials" : string.Join(", ", System.Linq.Enumerable.Distinct(shaders))) + ").");
                s_segmentTemplates[key] = copy;
                return copy;
            }
            catch (System.Exception e)
            {
                Warn("ring colour", e);
                return null;
            }
        }

        private static void Tint(Material m, string property, Color color, float brightness, float alphaScale)
        {
            if (!m.HasProperty(property)) return;
            Color old = m.GetColor(property);
            m.SetColor(property, new Color(color.r * brightness, color.g * brightness, color.b * brightness, old.a * alphaScale));
        }

        private static List<KeyValuePair<Vector3, Vector3>> CircleRuns(Vector3 center, float radius)
        {
            // The same count as the ring's segments, so the band round a round pen follows the
            // ring.
            int n = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * radius / MarkSpacing), 16, 220);
            var runs = new List<KeyValuePair<Vector3, Vector3>>(n);
            for (int i = 0; i < n; i++)
            {
                // The last run ends at 2π, the first run's start, closing the circle.
                float a = i * 2f * Mathf.PI / n, b = (i + 1) * 2f * Mathf.PI / n;
                runs.Add(new KeyValuePair<Vector3, Vector3>(
                    center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius),
                    center + new Vector3(Mathf.Cos(b) * radius, 0f, Mathf.Sin(b) * radius)));
            }
            return runs;
        }

        /// <summary>A square pen's four sides, turned with the sign.</summary>
        private static List<KeyValuePair<Vector3, Vector3>> SquareRuns(Pen pen)
        {
            Vector3 center = pen.Sign.transform.position;
            // Radius is half a side: the square is 2·Radius across, turned with the facing.
            Vector3 side = pen.Facing * Vector3.right * pen.Radius;
            Vector3 across = pen.Facing * Vector3.forward * pen.Radius;
            Vector3 c0 = center - side - across, c1 = center + side - across, c2 = center + side + across, c3 = center - side + across;
            return new List<KeyValuePair<Vector3, Vector3>>
            {
                new KeyValuePair<Vector3, Vector3>(c0, c1),
                new KeyValuePair<Vector3, Vector3>(c1, c2),
                new KeyValuePair<Vector3, Vector3>(c2, c3),
                new KeyValuePair<Vector3, Vector3>(c3, c0),
            };
        }

        // How far apart the ring's segments are.
        private const float MarkSpacing = 1.1f;
        /// <summary>
        /// Also sets how finely a round pen's band follows its circle.
        /// </summary>
        private const float PlainBandSpacing = 0.5f;    // How far apart the points of a band without a measured area are.

        /// <summary>The gap marks drawn in a pen: the game's area ring, one at each gap, in yellow where the gap is ignored.</summary>
        private static GameObject ShowGaps(List<GapMark> gaps, bool cave)
        {
            PrivateArea template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("guard_stone")?.GetComponent<PrivateArea>() : null;
            if (template == null || template.m_areaMarker == null) return null;
            var root = new GameObject("sylero_pen_gaps");
            foreach (GapMark g in gaps)
            {
                GameObject mark = Object.Instantiate(template.m_areaMarker.gameObject, g.Pos + Vector3.up * 0.5f, Quaternion.identity, root.transform);
                mark.name = g.Plugged ? "sylero_pen_gap_ignored" : "sylero_pen_gap";
                var projector = mark.GetComponent<CircleProjector>();
                // In a cave the marks are laid flat just above the gap instead of
                // being projected onto the rock.
                if (cave) { projector.m_mask = 0; mark.transform.position = g.Pos + Vector3.up * 0.15f; }
                if (g.Plugged)
                {
                    GameObject seg = TintedSegment(projector.m_prefab, Yellow);
                    if (seg != null) projector.m_prefab = seg;
                }
                // Half the gap's width plus 0.35 m, at least 0.6; a 2 m gap gives 1.35 m.
                float radius = Mathf.Max(0.6f, g.Width * 0.5f + 0.35f);
                projector.m_radius = radius;
                // One segment each 0.5 m, 8 to 40; 1.35 m gives 17.
                projector.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * radius / 0.5f), 8, 40);
                mark.SetActive(true);
            }
            return root;
        }

        /// <summary>The height a mark stands at: the highest surface under it, leaving out pieces that stand well above the ground, or the ground itself when nothing is hit.</summary>
        private static float MarkHeight(Vector3 p, float groundY, int mask, float above = 3f)
        {
            // RaycastNonAlloc with a shared buffer (only used on the main thread), so
            // the many casts while an area is out make no garbage.
            int n = Physics.RaycastNonAlloc(new Vector3(p.x, groundY + above + 0.5f, p.z), Vector3.down, s_hits, above + 3f, mask, QueryTriggerInteraction.Ignore);
            // The cast above starts above + 0.5 over the ground and runs above + 3, so it reaches
            // 2.5 m under the ground.
            float top = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = s_hits[i];
                if (h.collider == null) continue;
                float y = h.point.y;
                // Pieces more than 0.6 m over the ground, such as a roof, are passed over; a floor
                // or a step lower down still counts.
                if (y > groundY + 0.6f && h.collider.GetComponentInParent<Piece>() != null) continue;
                if (y > top) top = y;
            }
            // Nothing hit leaves the mark on the ground. Hits past the 16 the buffer holds are not
            // seen.
            return top > float.NegativeInfinity ? top : groundY;
        }
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];

        private static readonly HashSet<string> s_shownTold = new HashSet<string>();

        /// <summary>The ward's marks, tinted, laid along the given runs about a metre apart, each set on what is under it.</summary>
        private static GameObject ShowOutline(List<KeyValuePair<Vector3, Vector3>> runs, Color tint, bool cave)
        {
            PrivateArea template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("guard_stone")?.GetComponent<PrivateArea>() : null;
            if (template == null || template.m_areaMarker == null) return null;
            CircleProjector projector = template.m_areaMarker;
            // The marks are the ward's own, tinted, with their lights left off like the ring's.
            GameObject segment = TintedSegment(projector.m_prefab, tint) ?? projector.m_prefab;
            if (segment == null) return null;
            // The projector's own mask when it has one, else the usual ground layers.
            int mask = projector.m_mask.value != 0 ? projector.m_mask.value : LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            var root = new GameObject("sylero_pen_outline");
            int created = 0;
            // The cap counts marks over all runs together.
            const int cap = 600;    // Safety net against a degenerate shape laying out far too many.
            foreach (var run in runs)
            {
                Vector3 a = run.Key;
                Vector3 dir = run.Value - a;
                dir.y = 0f;
                float length = dir.magnitude;
                if (length < 0.01f) continue;
                dir /= length;
                // About one mark a metre, at least one; a 7.4 m run gets 7, 1.06 m apart.
                int marks = Mathf.Max(1, Mathf.RoundToInt(length / 1f));
                for (int k = 0; k < marks && created < cap; k++, created++)
                {
                    // Each mark stands in the middle of its share of the run.
                    Vector3 p = a + dir * ((k + 0.5f) * length / marks);
                    p.y = a.y;
                    if (cave)
                    {
                        // Stood on the cave's own stone.
                        if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, mask, QueryTriggerInteraction.Ignore))
                            p.y = hit.point.y;
                    }
                    else
                    {
                        p.y = MarkHeight(p, a.y, mask);
                    }
                    // Each mark faces along its run.
                    Object.Instantiate(segment, p, Quaternion.LookRotation(dir, Vector3.up), root.transform).SetActive(true);
                }
            }
            return root;
        }

        private static void Hide(View v)
        {
            if (v.Edge != null)
            {
                // The band's parts share one mesh, so the set destroys each mesh once.
                var meshes = new HashSet<Mesh>();
                foreach (MeshFilter f in v.Edge.GetComponentsInChildren<MeshFilter>(true)) if (f != null && f.sharedMesh != null) meshes.Add(f.sharedMesh);
                foreach (Mesh m in meshes) Object.Destroy(m);
                Object.Destroy(v.Edge);
            }
            // The band's materials and their colours go with it; the shared ball mesh stays.
            foreach (Material m in v.Faded) if (m != null) Object.Destroy(m);
            v.Faded.Clear();
            v.FadedColor.Clear();
            if (v.Gaps != null) Object.Destroy(v.Gaps);
            if (v.Outline != null) Object.Destroy(v.Outline);
            if (v.Ring != null) Object.Destroy(v.Ring);
            if (v.Ball != null) Object.Destroy(v.Ball);
            if (v.BallMaterial != null) Object.Destroy(v.BallMaterial);
        }

        private static void Warn(string what, System.Exception e)
        {
            // Only the first failure is warned about, for as long as the game runs.
            if (s_warned) return;
            s_warned = true;
            PenPostsPlugin.Log?.LogWarning("Showing the pen " + what + " failed: " + e.Message);
        }

        /// <summary>A unit ball (brighter on every fourth ring and brightest at its equator; the size and tint come from the object it stands on).</summary>
        private static Mesh BallMesh()
        {
            // Built once and shared by every ball, so it is never destroyed with a view.
            if (s_ball != null) return s_ball;
            const int rings = 32, segs = 64;
            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var tris = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                // r runs from 0 to rings, pole to pole, so both poles get a row.
                float vAng = Mathf.PI * (r / (float)rings - 0.5f);
                float y = Mathf.Sin(vAng);
                float ring = Mathf.Cos(vAng);
                // Alpha is brightness · 0.5: 0.8 on every fourth ring, 0.5 on the rest, and the
                // equator's 2.2 clamps to 1.
                float brightness = r % 4 == 0 ? 1.6f : 1f;
                if (r == rings / 2) brightness = 2.2f;  // Its whole equator is a lit ring.
                // segs + 1 vertices per ring: the seam is doubled so the last quad has its own
                // closing column.
                for (int s = 0; s <= segs; s++)
                {
                    float a = 2f * Mathf.PI * s / segs;
                    verts.Add(new Vector3(Mathf.Cos(a) * ring, y, Mathf.Sin(a) * ring));
                    colors.Add(new Color(1f, 1f, 1f, Mathf.Clamp01(brightness * 0.5f)));
                }
            }
            int stride = segs + 1;
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segs; s++)
                {
                    int i0 = r * stride + s;
                    int i1 = i0 + stride;
                    tris.Add(i0); tris.Add(i1); tris.Add(i0 + 1);
                    tris.Add(i0 + 1); tris.Add(i1); tris.Add(i1 + 1);
                }
            }
            s_ball = new Mesh { name = "sylero_pen_ball" };
            s_ball.SetVertices(verts);
            s_ball.SetColors(colors);
            s_ball.SetTriangles(tris, 0);
            s_ball.RecalculateNormals();
            s_ball.RecalculateBounds();
            return s_ball;
        }
    }
}
