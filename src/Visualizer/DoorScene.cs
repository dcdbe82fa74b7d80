/*
 * Builds a WPF 3D model of a door opening (floor, wall, frame, and one or two swinging leaves),
 * then adds hardware chosen by a DoorConfig, all made from box, square-bar and cylinder meshes
 * under Root. Build runs Construct once. Construct fixes the dimensions, draws the opening, and
 * gives each leaf its own Model3DGroup rotated about the hinge line. It then calls the hardware
 * methods in a fixed sequence, and each returns early when its config key is absent. The
 * primitives add meshes to whichever group `target` holds: OnLeaf points it at a leaf group so
 * geometry swings with that leaf, and World maps leaf-local points to scene space for parts that
 * bridge frame and leaf. Every mesh is recorded with its brush, part name and group transform,
 * which is how SetHighlight recolours a part and Bounds measures one.
 */
namespace VALMEVO.Visualizer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;

    // Flat neutral surfaces with thin dark edge outlines; hardware in dark and metal tones.
    public class DoorScene
    {
        /// <summary>
        /// Assigned once by Construct. The hardware methods read it by key through Get (a string,
        /// or null when absent) and Has.
        /// </summary>
        public DoorConfig Config { get; private set; }

        /// <summary>
        /// Equals the span from Zn to Zp, the depth in z of every leaf slab built in Construct.
        /// </summary>
        public const double T = 1.75;
        /// <summary>
        /// Jamb is the frame width in x. Zp and Zn are the leaf faces in z. Hw is half the wall
        /// depth, since the wall boxes run from -Hw to Hw. Fz is half the frame depth, so the frame
        /// stands slightly proud of the wall.
        /// </summary>
        private const double Jamb = 2, WallT = 5.75, Zp = 0.875, Zn = -Zp, Hw = 2.875, Fz = 3;
        /// <summary>
        /// Leaf width, height and opening width. Construct sets them before anything is drawn; for
        /// a pair, OW is 2 * LW.
        /// </summary>
        private double LW, H, OW;
        public readonly Model3DGroup Root = new Model3DGroup();
        /// <summary>
        /// Filled only for meshes created with a non-null part name. This includes the Edge outline
        /// bars of an OutlinedBox that was given a part.
        /// </summary>
        public readonly Dictionary<string, List<GeometryModel3D>> Parts = new Dictionary<string, List<GeometryModel3D>>();
        /// <summary>
        /// Reverse lookup of Parts, so a caller holding a model can recover its part name.
        /// </summary>
        public readonly Dictionary<GeometryModel3D, string> PartOf = new Dictionary<GeometryModel3D, string>();
        /// <summary>
        /// Holds every mesh's original brush, including unnamed wall and floor meshes. SetHighlight
        /// rebuilds all materials from it.
        /// </summary>
        private readonly Dictionary<GeometryModel3D, Brush> baseBrush = new Dictionary<GeometryModel3D, Brush>();
        /// <summary>
        /// The transform of the group a mesh was added to: the leaf rotation for leaf geometry, and
        /// identity for Root, which has no transform. Bounds uses it to report parts in scene
        /// space.
        /// </summary>
        private readonly Dictionary<GeometryModel3D, Transform3D> placed = new Dictionary<GeometryModel3D, Transform3D>();
        private readonly List<Leaf> leaves = new List<Leaf>();
        /// <summary>
        /// The group that Mesh adds to. It is null until Construct sets it to Root, and OnLeaf
        /// swaps it temporarily.
        /// </summary>
        private Model3DGroup target;

        /// <summary>
        /// Shared frozen brushes. SetHighlight compares against Edge by reference, so outline bars
        /// must be drawn with this exact instance.
        /// </summary>
        public static readonly Brush Wall = Solid("#F3F3F0"), Floor = Solid("#E9E9E5"), Frame = Solid("#C9CDD1"),
            LeafBrush = Solid("#FFFFFF"), Edge = Solid("#9C9C98"), Hardware = Solid("#4E4C4D"),
            Metal = Solid("#A9ADB1"), Seal = Solid("#2E2D2E"), Highlight = Solid("#BBD95D");

        /// <summary>
        /// Parses a "#RRGGBB" string and freezes the result so it can be shared among many
        /// materials.
        /// </summary>
        private static SolidColorBrush Solid(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        // --- primitives -------------------------------------------------------
        private GeometryModel3D Mesh(MeshGeometry3D mesh, Brush brush, string part)
        {
            // The back material is set to the same material, so faces stay visible whichever way
            // their triangles wind.
            var mat = new DiffuseMaterial(brush);
            var m = new GeometryModel3D(mesh, mat) { BackMaterial = mat };
            target.Children.Add(m);
            baseBrush[m] = brush;
            // Root has no transform, so Transform is null there; Identity keeps Bounds free of
            // null checks.
            placed[m] = target.Transform ?? Transform3D.Identity;
            if (part != null)
            {
                // Creates the list the first time a part name is seen, then appends to it.
                if (!Parts.TryGetValue(part, out List<GeometryModel3D> list)) Parts[part] = list = new List<GeometryModel3D>();
                list.Add(m);
                PartOf[m] = part;
            }
            return m;
        }

        /// <summary>
        /// Adds one flat-shaded quad with its own four vertices, so normals never blend across box
        /// edges. The corners must be given in order around the quad. The normal is (b-a)×(d-a), so
        /// the winding decides which way it faces, and the quad is split into triangles (0,1,2) and
        /// (0,2,3).
        /// </summary>
        private static void Quad(MeshGeometry3D m, Point3D a, Point3D b, Point3D c, Point3D d)
        {
            int i = m.Positions.Count;
            var n = Vector3D.CrossProduct(b - a, d - a);
            n.Normalize();
            foreach (var p in new[] { a, b, c, d })
            {
                m.Positions.Add(p);
                m.Normals.Add(n);
            }
            foreach (int k in new[] { 0, 1, 2, 0, 2, 3 }) m.TriangleIndices.Add(i + k);
        }

        /// <summary>
        /// Axis-aligned box with six flat quads. The corners may be passed in either order on each
        /// axis, because the swaps below sort them into minimum and maximum.
        /// </summary>
        public GeometryModel3D Box(double x0, double y0, double z0, double x1, double y1, double z1, Brush brush, string part = null)
        {
            if (x0 > x1) { double t = x1; x1 = x0; x0 = t; }
            if (y0 > y1) { double t = y1; y1 = y0; y0 = t; }
            if (z0 > z1) { double t = z1; z1 = z0; z0 = t; }
            var m = new MeshGeometry3D();
            var p = new Point3D[8];
            // Bit 0 of i picks x, bit 1 picks y, bit 2 picks z. For example, i = 5 (binary 101)
            // gives (x1, y0, z1).
            for (int i = 0; i < 8; i++)
                p[i] = new Point3D((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
            Quad(m, p[0], p[2], p[3], p[1]); // -Z
            Quad(m, p[4], p[5], p[7], p[6]); // +Z
            Quad(m, p[0], p[4], p[6], p[2]); // -X
            Quad(m, p[1], p[3], p[7], p[5]); // +X
            Quad(m, p[0], p[1], p[5], p[4]); // -Y
            Quad(m, p[2], p[6], p[7], p[3]); // +Y
            return Mesh(m, brush, part);
        }

        // A box with fine dark outlines along all twelve edges.
        public GeometryModel3D OutlinedBox(double x0, double y0, double z0, double x1, double y1, double z1,
            Brush brush, string part = null, double line = 0.16)
        {
            // The outline bars are centred on the box edges, so half their thickness sits outside
            // the box. The four bars along each axis cover the twelve edges. They share the part
            // name but use Edge, which keeps them dark when the part is highlighted.
            var m = Box(x0, y0, z0, x1, y1, z1, brush, part);
            var xs = new[] { x0, x1 };
            var ys = new[] { y0, y1 };
            var zs = new[] { z0, z1 };
            foreach (double y in ys) foreach (double z in zs)
                    Bar(new Point3D(x0, y, z), new Point3D(x1, y, z), line, Edge, part);
            foreach (double x in xs) foreach (double z in zs)
                    Bar(new Point3D(x, y0, z), new Point3D(x, y1, z), line, Edge, part);
            foreach (double x in xs) foreach (double y in ys)
                    Bar(new Point3D(x, y, z0), new Point3D(x, y, z1), line, Edge, part);
            return m;
        }

        /// <summary>
        /// Returns two unit vectors perpendicular to dir and to each other, which are used to place
        /// the cross-section of a bar or cylinder. The reference axis switches to X when dir is
        /// close to vertical, because a cross product with a nearly parallel vector would collapse.
        /// v is unit length only when dir is already normalized.
        /// </summary>
        private static (Vector3D u, Vector3D v) Frame2(Vector3D dir)
        {
            var r = Math.Abs(dir.Y) > 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0);
            var u = Vector3D.CrossProduct(dir, r);
            u.Normalize();
            var v = Vector3D.CrossProduct(u, dir);
            return (u, v);
        }

        /// <summary>
        /// Square prism from a to b with side `size`. A segment shorter than 1e-6 draws nothing and
        /// returns null; callers ignore the return value.
        /// </summary>
        public GeometryModel3D Bar(Point3D a, Point3D b, double size, Brush brush, string part = null)
        {
            var dir = b - a;
            if (dir.Length < 1e-6) return null;
            dir.Normalize();
            var (u, v) = Frame2(dir);
            Vector3D U = u, V = v;
            // At captures U and V as variables, not values, so the scaling on the next two lines
            // applies to it. With size 0.16, each corner sits 0.08 along u and 0.08 along v from
            // the end point.
            Point3D At(Point3D p, int su, int sv) => p + U * su + V * sv;
            U *= size / 2;
            V *= size / 2;
            var m = new MeshGeometry3D();
            var corners = new[] { At(a, -1, -1), At(a, 1, -1), At(a, 1, 1), At(a, -1, 1),
                                  At(b, -1, -1), At(b, 1, -1), At(b, 1, 1), At(b, -1, 1) };
            // Four side faces wind around the axis, then the two end caps close the prism.
            Quad(m, corners[0], corners[1], corners[5], corners[4]);
            Quad(m, corners[1], corners[2], corners[6], corners[5]);
            Quad(m, corners[2], corners[3], corners[7], corners[6]);
            Quad(m, corners[3], corners[0], corners[4], corners[7]);
            Quad(m, corners[3], corners[2], corners[1], corners[0]);
            Quad(m, corners[4], corners[5], corners[6], corners[7]);
            return Mesh(m, brush, part);
        }

        /// <summary>
        /// Faceted cylinder of radius r from a to b. Each of the seg wedges adds a side quad with
        /// radial normals, which gives smooth shading around the rim, plus one cap triangle at each
        /// end. The default of 18 wedges makes 20° slices and 180 positions.
        /// </summary>
        public GeometryModel3D Cylinder(Point3D a, Point3D b, double r, Brush brush, string part = null, int seg = 18)
        {
            var axis = b - a;
            axis.Normalize();
            var (u, v) = Frame2(axis);
            var m = new MeshGeometry3D();
            for (int i = 0; i < seg; i++)
            {
                // t0 and t1 bound the wedge. r0 and r1 are the rim offsets at those angles in the
                // plane formed by u and v.
                double t0 = 2 * Math.PI * i / seg, t1 = 2 * Math.PI * (i + 1) / seg;
                var r0 = (u * Math.Cos(t0) + v * Math.Sin(t0)) * r;
                var r1 = (u * Math.Cos(t1) + v * Math.Sin(t1)) * r;
                int k = m.Positions.Count;
                m.Positions.Add(a + r0);
                m.Positions.Add(a + r1);
                m.Positions.Add(b + r1);
                m.Positions.Add(b + r0);
                var n0 = r0; n0.Normalize();
                var n1 = r1; n1.Normalize();
                m.Normals.Add(n0);
                m.Normals.Add(n1);
                m.Normals.Add(n1);
                m.Normals.Add(n0);
                foreach (int q in new[] { 0, 1, 2, 0, 2, 3 }) m.TriangleIndices.Add(k + q);
                // Cap triangles use a normal pointing away from the cylinder: -axis at a and +axis
                // at b.
                foreach (var (p, dir) in new[] { (a, -axis), (b, axis) })
                {
                    int c = m.Positions.Count;
                    m.Positions.Add(p);
                    m.Positions.Add(p + r0);
                    m.Positions.Add(p + r1);
                    m.Normals.Add(dir);
                    m.Normals.Add(dir);
                    m.Normals.Add(dir);
                    m.TriangleIndices.Add(c);
                    m.TriangleIndices.Add(c + 1);
                    m.TriangleIndices.Add(c + 2);
                }
            }
            return Mesh(m, brush, part);
        }

        /// <summary>
        /// Gives every mesh a new diffuse material from its base brush, which clears any earlier
        /// highlight, and then recolours the named part. A null or unknown part name therefore just
        /// clears the highlight.
        /// </summary>
        public void SetHighlight(string part)
        {
            foreach (var kv in baseBrush)
            {
                var mat = new DiffuseMaterial(kv.Value);
                kv.Key.Material = kv.Key.BackMaterial = mat;
            }
            if (part == null || !Parts.TryGetValue(part, out List<GeometryModel3D> list)) return;
            foreach (var m in list)
            {
                // Outline bars keep their dark Edge colour so the highlighted part still shows its
                // edges.
                if (baseBrush[m] == Edge) continue;
                // The emissive layer lifts the highlight colour so shading does not darken it.
                var g = new MaterialGroup();
                g.Children.Add(new DiffuseMaterial(Highlight));
                g.Children.Add(new EmissiveMaterial(Solid("#18220A")));
                m.Material = m.BackMaterial = g;
            }
        }

        /// <summary>
        /// Unions the bounds of each mesh in the part after applying its stored group transform.
        /// Leaf parts are therefore reported where the swung leaf actually is. An unknown or null
        /// part returns Rect3D.Empty.
        /// </summary>
        public Rect3D Bounds(string part)
        {
            var bounds = Rect3D.Empty;
            if (part != null && Parts.TryGetValue(part, out List<GeometryModel3D> list))
                foreach (var m in list) bounds.Union(placed[m].TransformBounds(m.Bounds));
            return bounds;
        }

        /// <summary>
        /// Mid-width of the opening at 55% of its height, in the closed-door plane. For a single 36
        /// × 84 door this is (18, 46.2, 0).
        /// </summary>
        public Point3D Center => new Point3D(OW / 2, H * 0.55, 0);
        public double OpeningWidth => OW;

        // --- leaves -----------------------------------------------------------
        private class Leaf
        {
            public double HingeX;
            public int Dir;
            public bool Active;
            public Model3DGroup Group;
            public Transform3D Xf;
        }

        /// <summary>
        /// Turns a distance measured from the hinge across the leaf into scene x. For the right
        /// leaf of a 36-inch pair (HingeX 72, Dir -1), d = 34 gives x = 38.
        /// </summary>
        private static double X(Leaf l, double d) => l.HingeX + l.Dir * d;

        private GeometryModel3D LBox(Leaf l, double d0, double d1, double y0, double y1, double z0, double z1, Brush b, string part)
            => Box(X(l, d0), y0, z0, X(l, d1), y1, z1, b, part);

        /// <summary>
        /// Points `target` at the leaf group while draw runs, so the new meshes inherit the leaf
        /// rotation. The finally block restores the previous target even if draw throws, and nested
        /// calls unwind correctly.
        /// </summary>
        private T OnLeaf<T>(Leaf l, Func<T> draw)
        {
            var saved = target;
            target = l.Group;
            try { return draw(); }
            finally { target = saved; }
        }

        /// <summary>
        /// Action form of OnLeaf: wraps draw in a function returning a dummy value.
        /// </summary>
        private void OnLeaf(Leaf l, Action draw)
            => OnLeaf(l, () => { draw(); return 0; });

        /// <summary>
        /// Maps a leaf-local point to scene coordinates using the leaf's rotation. Parts drawn on
        /// Root use it to meet the swung leaf.
        /// </summary>
        private Point3D World(Leaf l, Point3D p) => l.Xf.Transform(p);
        private IEnumerable<Leaf> ActiveLeaves => leaves.Where(l => l.Active);
        /// <summary>
        /// Null for a single door. Only a pair has a leaf with Active false.
        /// </summary>
        private Leaf Inactive => leaves.FirstOrDefault(l => !l.Active);

        // --- build ------------------------------------------------------------
        public static DoorScene Build(DoorConfig cfg)
        {
            var s = new DoorScene();
            s.Construct(cfg);
            return s;
        }

        private void Construct(DoorConfig cfg)
        {
            Config = cfg;
            // A leaf width of 12 or less falls back to 36, and a height of 60 or less falls back
            // to 84.
            LW = cfg.LeafWidth > 12 ? cfg.LeafWidth : 36;
            H = cfg.Height > 60 ? cfg.Height : 84;
            OW = cfg.Pair ? 2 * LW : LW;
            // Must be set before Opening, because every primitive adds to target.
            target = Root;
            Opening();
            // Clamps the swing to 0–95°: 120 becomes 95 and -10 becomes 0.
            double angle = Math.Max(0, Math.Min(95, cfg.OpenDegrees));
            // A pair has an inactive left leaf hinged at x = 0 and an active right leaf hinged at
            // OW. A single door has one active leaf hinged at 0.
            foreach (var (x0, dir, active) in cfg.Pair
                ? new[] { (0d, 1, false), (OW, -1, true) } : new[] { (0d, 1, true) })
            {
                // The hinge axis is vertical through (x0, z = 1.225). The angle's sign follows
                // Dir, so both leaves of a pair swing toward +z, the side where ReturnWall builds.
                var h = new Point3D(x0, 0, 1.225);
                var xf = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), dir > 0 ? -angle : angle), h);
                var l = new Leaf
                {
                    HingeX = x0, Dir = dir, Active = active,
                    Group = new Model3DGroup { Transform = xf }, Xf = xf
                };
                Root.Children.Add(l.Group);
                leaves.Add(l);
                // The leaf slab clears the hinge jamb by 0.125, the floor by 0.5 and the head by
                // 0.125. Its latch-edge gap is 0.0625 at a pair's meeting edge and 0.125 at a
                // single door's latch jamb.
                OnLeaf(l, () => OutlinedBox(X(l, 0.125), 0.5, Zn, X(l, LW - (cfg.Pair ? 0.0625 : 0.125)), H - 0.125, Zp, LeafBrush, "door"));
            }

            // The hardware methods run after all leaves exist, because they read leaves,
            // ActiveLeaves and Inactive. Each is independent and draws nothing when its key is
            // missing.
            Hinges();
            PowerTransfer();
            Locking();
            ExitDevices();
            FlushBolts();
            Electrified();
            PushPull();
            Closers();
            Stops();
            Coordinator();
            Operator();
            AccessControl();
            Plates();
            Astragal();
            Seals();
            DoorBottom();
            Threshold();
            Silencers();
        }

        // --- leaf level -------------------------------------------------------
        private void Opening()
        {
            // Ground plane, then the wall around the opening with its outlines.
            OutlinedBox(-18, -0.5, -22, OW + 20, 0, 50, Floor, null);
            // The wall extends 16 past the hinge jamb and 18 past the latch jamb, and rises 12
            // above the head. The three boxes leave the opening and the frame width clear.
            double x0 = -Jamb * 8, x1 = OW + 18, y = H + 12;
            Box(x0, 0, -Hw, -Jamb, y, Hw, Wall);
            Box(OW + Jamb, 0, -Hw, x1, y, Hw, Wall);
            Box(-Jamb, H + Jamb, -Hw, OW + Jamb, y, Hw, Wall);
            // Outlines the wall's perimeter on both faces, leaving out the gap where the frame
            // meets the floor.
            foreach (double z in new[] { -Hw, Hw })
            {
                Bar(new Point3D(x0, y, z), new Point3D(x1, y, z), 0.16, Edge);
                Bar(new Point3D(x0, 0, z), new Point3D(x0, y, z), 0.16, Edge);
                Bar(new Point3D(x1, 0, z), new Point3D(x1, y, z), 0.16, Edge);
                Bar(new Point3D(x0, 0, z), new Point3D(-Jamb, 0, z), 0.16, Edge);
                Bar(new Point3D(OW + Jamb, 0, z), new Point3D(x1, 0, z), 0.16, Edge);
            }
            // Short edges through the wall depth at its outer corners.
            foreach (double x in new[] { x0, x1 })
                foreach (double yy in new[] { 0.0, y })
                    Bar(new Point3D(x, yy, -Hw), new Point3D(x, yy, Hw), 0.16, Edge);
            // Jambs and head span -Fz to Fz, slightly deeper than the wall.
            OutlinedBox(-Jamb, 0, -Fz, 0, H + Jamb, Fz, Frame);
            OutlinedBox(OW, 0, -Fz, OW + Jamb, H + Jamb, Fz, Frame);
            OutlinedBox(0, H, -Fz, OW, H + Jamb, Fz, Frame);
            // Door stops 0.625 wide on the -z side, ending at z = -0.925, which is just past the
            // closed leaf's Zn face at -0.875.
            Box(0, 0, -Fz, 0.625, H, -0.925, Frame);
            Box(OW - 0.625, 0, -Fz, OW, H, -0.925, Frame);
            Box(0, H - 0.625, -Fz, OW, H, -0.925, Frame);
        }

        // A short return wall beyond the hinge jamb, on the side the leaf swings to.
        // Returns the wall's x coordinate.
        private double ReturnWall(Leaf l)
        {
            // The wall stands 4.5 beyond the hinge on the side away from the opening and extends 6
            // further outward. For a 36 leaf it runs in z from Hw to 46.875, clearing the leaf's
            // full open sweep.
            double nx = l.HingeX - l.Dir * 4.5;
            double zMax = Hw + LW + 8;
            OutlinedBox(nx - l.Dir * 6, 0, Hw, nx, 44, zMax, Wall);
            return nx;
        }

        private void Hinges()
        {
            // Styles are matched by case-sensitive substring tests, so a single value can trigger
            // several options.
            string style = Config.Get("hinges");
            if (style == null) return;
            foreach (Leaf l in leaves) OnLeaf(l, () =>
            {
                // Continuous hinges take precedence over pivot and butt styles and are drawn as
                // one strip almost the full height.
                if (style.Contains("continuous"))
                {
                    LBox(l, -0.4, 1.4, 1, H - 1, Zp, 1.175, style.Contains("geared") ? Metal : Hardware, "hinges");
                    return;
                }
                if (style.Contains("pivot"))
                {
                    // A centre-hung pivot sits 2.75 in from the hinge edge, an offset pivot 0.4.
                    // Each gets a top and a bottom block.
                    double c = style.Contains("center") ? 2.75 : 0.4;
                    LBox(l, c - 1, c + 1, H - 1.6, H - 0.1, 0.675 - 1.35, 0.675, Hardware, "hinges");
                    LBox(l, c - 1, c + 1, 0.5, 2, 0.675 - 1.35, 0.675, Hardware, "hinges");
                    return;
                }
                double r = style.Contains("heavy") ? 0.46 : 0.38;
                // Doors taller than 90 get four butts, others three. At H = 84 the centres are at
                // y 7, 40.32 and 76.
                foreach (double y in H > 90 ? new[] { 7.0, H * 0.36, H * 0.64, H - 8 } : new[] { 7.0, H * 0.48, H - 8 })
                {
                    // The knuckle lies exactly on the rotation axis, so it stays in place however
                    // far the leaf swings.
                    var p = new Point3D(l.HingeX, y - 2.25, 1.225);
                    Cylinder(p, p + new Vector3D(0, 4.5, 0), r, Hardware, "hinges");
                    LBox(l, 0.05, 0.95, y - 2.1, y + 2.1, Zp, 0.955, Metal, "hinges");
                    if (style.Contains("spring")) Cylinder(p + new Vector3D(0, 4.5, 0), p + new Vector3D(0, 5.2, 0), r * 0.8, Metal, "hinges");
                    if (style.Contains("nrp")) Cylinder(p + new Vector3D(0, 2.25, 0), p + new Vector3D(0, 2.25, 0.6), 0.12, Metal, "hinges");
                }
            });
        }

        private void PowerTransfer()
        {
            string style = Config.Get("power transfer");
            if (style == null) return;
            foreach (Leaf l in ActiveLeaves)
            {
                // A cord or loop is drawn on Root in two bars that sag 3 down and 1.5 toward -z.
                // The far end comes from World, so the cord stays attached to the swung leaf.
                if (style.Contains("cord") || style.Contains("loop"))
                {
                    var hub = new Point3D(l.HingeX - l.Dir * 0.5, 46, -1.475);
                    var end = World(l, new Point3D(X(l, 4), 46, -1.075));
                    Bar(hub, hub + (end - hub) * 0.5 + new Vector3D(0, -3, -1.5), 0.35, Hardware, "power transfer");
                    Bar(hub + (end - hub) * 0.5 + new Vector3D(0, -3, -1.5), end, 0.35, Hardware, "power transfer");
                }
                else OnLeaf(l, () => LBox(l, -0.2, 0.25, 43, 49, -0.5, 0.5, style.Contains("hinge") ? Hardware : Metal, "power transfer"));
            }
        }

        // A trim piece on one face with a lever through it; the lever reaches a little way
        // across so its tip is not buried in the wood.
        private void Lever(Leaf l, double face, double y, string part, bool escutcheon)
        {
            // face is a leaf-face z value, and its sign s points outward from that face. The rose
            // is 0.45 deep, the spindle reaches 2.0 out, and the lever runs 4.6 back toward the
            // hinge with a 0.2 drop.
            double s = Math.Sign(face);
            double x = LW - 2.75;
            OnLeaf(l, () =>
            {
                if (escutcheon) LBox(l, x - 1.1, x + 1.1, y - 4.5, y + 6.5, face, face + s * 0.3, Hardware, part);
                var p = new Point3D(X(l, x), y, face);
                Cylinder(p, p + new Vector3D(0, 0, s * 0.45), 1.35, Hardware, part);
                Cylinder(p + new Vector3D(0, 0, s * 0.45), p + new Vector3D(0, 0, s * 2.0), 0.35, Hardware, part);
                Bar(new Point3D(X(l, x + 0.3), y, face + s * 2.0), new Point3D(X(l, x - 4.6), y - 0.2, face + s * 2.0), 0.75, Hardware, part);
            });
        }

        private void Locking()
        {
            string func = Config.Get("lock / latch function");
            if (func == null) return;
            // A mortise lock gives each lever an escutcheon plate and adds a lock case on the leaf
            // edge below.
            bool mortise = (Config.Get("lock type") ?? "").Contains("mortise");
            bool exit = Config.Has("exit device");
            foreach (Leaf l in ActiveLeaves)
            {
                Lever(l, Zp, 38, "lock / latch function", mortise);
                // The Zp lever is always drawn. The Zn lever is dropped when an exit device
                // occupies that face or when the function is dummy trim.
                if (!exit && func != "dummy trim") Lever(l, Zn, 38, "lock / latch function", mortise);
                // Latch bolt face on the latch edge. Dummy trim has none.
                if (func != "dummy trim")
                    OnLeaf(l, () => LBox(l, LW - 0.13, LW + 0.05, 37, 39.8, -0.5, 0.5, Metal, "lock / latch function"));
                // The extra thumb-turn-sized cylinder above the lever is filed under the "lock
                // type" part even when only the function name triggers it.
                if ((Config.Get("lock type") ?? "").Contains("interconnected") || func.Contains("corridor"))
                    OnLeaf(l, () => Cylinder(new Point3D(X(l, LW - 2.75), 44, Zp), new Point3D(X(l, LW - 2.75), 44, Zp + 0.6), 0.9, Hardware, "lock type"));
            }
            if (Config.Has("lock type") && mortise)
                foreach (Leaf l in ActiveLeaves)
                    OnLeaf(l, () => LBox(l, LW - 0.13, LW + 0.03, 34, 46, -0.6, 0.6, Metal, "lock type"));
            if (Config.Has("cylinder / core"))
                foreach (Leaf l in ActiveLeaves)
                    OnLeaf(l, () =>
                    {
                        // The cylinder rises to 46 above an exit device and sits at 44.5
                        // otherwise. A mortise lock pushes it 0.3 out, clear of the escutcheon.
                        double y = exit ? 46.0 : 44.5;
                        var p = new Point3D(X(l, LW - 2.75), y, Zp + (mortise ? 0.3 : 0));
                        Cylinder(p, p + new Vector3D(0, 0, 0.5), 0.6, Metal, "cylinder / core");
                    });
        }

        private void ExitDevices()
        {
            string kind = Config.Get("exit device");
            if (kind == null) return;
            bool rods = kind.Contains("vertical rod"), mullion = kind.Contains("mullion");
            // A pair with vertical rods or a mullion gets a device on every leaf.
            var only = (Config.Pair && (rods || mullion)) ? leaves : ActiveLeaves.ToList();
            foreach (Leaf l in only)
            {
                OnLeaf(l, () =>
                {
                    LBox(l, 2, 3, 39, 41, -2.775, Zn, Hardware, "exit device");              // bar end plate
                    LBox(l, 3, LW - 8, 39.1, 40.9, -1.875, Zn, Hardware, "exit device");     // through bar
                    LBox(l, 4, LW - 9, 39.35, 40.65, -2.775, -1.875, Metal, "exit device");  // shroud
                    LBox(l, LW - 8, LW - 1.2, 38.7, 41.3, -2.975, Zn, Hardware, "exit device"); // latch nose
                    // Only surface vertical rods get drawn rods: up to H - 2 with a top latch, and
                    // down to 1.2.
                    if (rods && kind.Contains("surface"))
                    {
                        Bar(new Point3D(X(l, LW - 4.5), 41.3, -1.875), new Point3D(X(l, LW - 4.5), H - 2, -1.875), 0.45, Metal, "exit device");
                        Bar(new Point3D(X(l, LW - 4.5), 38.7, -1.875), new Point3D(X(l, LW - 4.5), 1.2, -1.875), 0.45, Metal, "exit device");
                        LBox(l, LW - 6, LW - 3, H - 2.2, H - 0.3, -2.475, Zn, Hardware, "exit device");
                    }
                });
                // A keeper on the frame at latch height for a single door, drawn on Root so it
                // does not swing.
                if (!rods && !Config.Pair) Box(OW - 0.3, 38.9, -Hw, OW + 0.5, 41.1, -1.575, Hardware, "exit device");
            }
            // The mullion stands at the centre of a pair on the -z side, with a strike block at
            // bar height.
            if (mullion && Config.Pair)
            {
                Box(OW / 2 - 1, 0, -4.075, OW / 2 + 1, H, -1.075, Frame, "exit device");
                Box(OW / 2 - 1.4, 38.5, -4.275, OW / 2 + 1.4, 42, -4.075, Hardware, "exit device");
            }
            string trim = Config.Get("exit device trim");
            // No trim is drawn for "exit only" or when the trim key is absent.
            if (trim == null || trim.Contains("exit only")) return;
            foreach (Leaf l in ActiveLeaves)
            {
                // Pull trim is a back plate plus a grip held 2.6 off the face by two posts. Any
                // other trim becomes a lever with escutcheon at y = 40.
                if (trim.Contains("pull"))
                    OnLeaf(l, () =>
                    {
                        double x = LW - 3.5;
                        LBox(l, x - 1, x + 1, 34, 50, Zp, Zp + 0.3, Hardware, "exit device trim");
                        Bar(new Point3D(X(l, x), 36, Zp + 2.6), new Point3D(X(l, x), 48, Zp + 2.6), 0.8, Hardware, "exit device trim");
                        Bar(new Point3D(X(l, x), 36.4, Zp + 0.3), new Point3D(X(l, x), 36.4, Zp + 2.6), 0.6, Hardware, "exit device trim");
                        Bar(new Point3D(X(l, x), 47.6, Zp + 0.3), new Point3D(X(l, x), 47.6, Zp + 2.6), 0.6, Hardware, "exit device trim");
                    });
                else
                    Lever(l, Zp, 40, "exit device trim", true);
            }
        }

        private void FlushBolts()
        {
            string kind = Config.Get("flush bolts");
            var inactive = Inactive;
            // Flush bolts exist only on the inactive leaf of a pair.
            if (kind == null || inactive == null) return;
            OnLeaf(inactive, () =>
            {
                // Bolts on the meeting edge near the top and bottom. The small block above them
                // pokes 0.3 past the leaf top as the top bolt tip.
                foreach (double y in new[] { H - 10.0, 4.0 })
                    LBox(inactive, LW - 0.08, LW + 0.02, y, y + 6, -0.55, 0.55, kind.Contains("dust") ? Metal : Hardware, "flush bolts");
                LBox(inactive, LW - 0.6, LW - 0.2, H - 0.13, H + 0.3, -0.2, 0.2, Metal, "flush bolts");
            });
            // The floor strike sits at the meeting line of the pair, drawn on Root.
            Cylinder(new Point3D(OW / 2 - 0.4, -0.05, 0), new Point3D(OW / 2 - 0.4, 0.05, 0), 0.7, Metal, "flush bolts");
        }

        private void Electrified()
        {
            string kind = Config.Get("electrified locking");
            if (kind == null) return;
            if (kind.Contains("maglock"))
            {
                // A pair gets a magnet over each leaf, a single door only over its active leaf.
                foreach (Leaf l in (Config.Pair ? (IEnumerable<Leaf>)leaves : ActiveLeaves))
                {
                    // Magnet on the frame head, armature plate on the leaf.
                    double ax0 = X(l, LW - 10.5), ax1 = X(l, LW - 0.8);
                    // Min and Max order the x range because Dir -1 makes ax0 greater than ax1.
                    Box(Math.Min(ax0, ax1), H - 2.6, -3.575, Math.Max(ax0, ax1), H, -1.425, Hardware, "electrified locking");
                    OnLeaf(l, () => LBox(l, LW - 10, LW - 1.3, H - 2.4, H - 0.6, -1.425, Zn, Metal, "electrified locking"));
                }
            }
            else if (kind.Contains("strike") && !Config.Pair) // single doors only
                Box(OW - 0.06, 36.5, -0.7, OW + 0.5, 42, 0.7, Hardware, "electrified locking");
            else
                foreach (Leaf l in ActiveLeaves)
                    OnLeaf(l, () => LBox(l, LW - 0.1, LW + 0.03, 42.5, 47, -0.4, 0.4, Hardware, "electrified locking"));
        }

        private void PushPull()
        {
            string kind = Config.Get("push / pull");
            if (kind == null) return;
            foreach (Leaf l in ActiveLeaves) OnLeaf(l, () =>
            {
                // Push bars run from 5 to LW - 5 across the leaf, 2.5 off both faces, with posts
                // at 6 and LW - 6.
                if (kind.Contains("bar"))
                {
                    foreach (double z in new[] { Zp, Zn })
                    {
                        double dz = Math.Sign(z);
                        Bar(new Point3D(X(l, 5), 42, z + dz * 2.5), new Point3D(X(l, LW - 5), 42, z + dz * 2.5), 1, Metal, "push / pull");
                        foreach (double x in new[] { 6.0, LW - 6 })
                            Bar(new Point3D(X(l, x), 42, z), new Point3D(X(l, x), 42, z + dz * 2.5), 0.6, Metal, "push / pull");
                    }
                    return;
                }
                // Otherwise there is a push plate on the Zn face and a pull grip on Zp. A handle
                // grip is longer (to 54 instead of 50) and thicker (1.1 instead of 0.8).
                LBox(l, LW - 6.5, LW - 2.5, 42, 58, -0.935, Zn, Metal, "push / pull");
                double x2 = LW - 3;
                double extent = kind.Contains("handle") ? 54 : 50;
                Bar(new Point3D(X(l, x2), 38, Zp + 2.6), new Point3D(X(l, x2), extent, Zp + 2.6), kind.Contains("handle") ? 1.1 : 0.8, Metal, "push / pull");
                Bar(new Point3D(X(l, x2), 38.5, Zp), new Point3D(X(l, x2), 38.5, Zp + 2.6), 0.6, Metal, "push / pull");
                Bar(new Point3D(X(l, x2), extent - 0.5, Zp), new Point3D(X(l, x2), extent - 0.5, Zp + 2.6), 0.6, Metal, "push / pull");
            });
        }

        // A two-link arm: knee placed on the side the hinge-side link must bulge toward.
        private void Arm(Point3D s, Point3D e, double l1, double l2, Vector3D hint, string part, double size = 0.7)
        {
            var axis = e - s;
            double d = axis.Length;
            axis.Normalize();
            Point3D k;
            // When the target is out of reach, the knee goes on the straight line l1 along from s.
            if (d >= l1 + l2 - 1e-6 || d < 1e-6) k = s + axis * Math.Min(l1, d);
            else
            {
                double a = (l1 * l1 - l2 * l2 + d * d) / (2 * d);
                double h = Math.Sqrt(Math.Max(0, l1 * l1 - a * a));
                // Only the part of hint perpendicular to the axis chooses the bulge side. If the
                // hint is parallel to the axis, the cross product with vertical is used instead.
                var off = hint - axis * Vector3D.DotProduct(hint, axis);
                if (off.Length < 1e-6) off = Vector3D.CrossProduct(axis, new Vector3D(0, 1, 0));
                off.Normalize();
                k = s + axis * a + off * h;
            }
            Bar(s, k, size, Hardware, part);
            Bar(k, e, size * 0.8, Hardware, part);
            // A short vertical pin marks the knee joint.
            Cylinder(k + new Vector3D(0, -0.3, 0), k + new Vector3D(0, 0.3, 0), size * 0.75, Hardware, part);
        }

        private void Closers()
        {
            string kind = Config.Get("closer");
            if (kind == null) return;
            // A single door gets a closer on its active leaf; a pair gets one on each leaf.
            foreach (Leaf l in leaves)
            {
                // Only a single door can have an inactive leaf to skip, and it has none.
                if (!l.Active && !Config.Pair) continue;
                if (kind.Contains("floor"))
                {
                    // A floor closer is a box set into the floor around the pivot, drawn on Root.
                    Box(X(l, -1), -0.45, -Jamb, X(l, 12), 0.02, Jamb + 0.5, Hardware, "closer");
                    continue;
                }
                if (kind.Contains("concealed"))
                {
                    Box(X(l, 2), H - 0.05, -1.1, X(l, 16), H + 0.02, 1.1, Hardware, "closer");
                    OnLeaf(l, () => LBox(l, 4, 22, H - 0.16, H - 0.1, -0.35, 0.35, Seal, "closer"));
                    var jp = new Point3D(X(l, 4.5), H - 0.07, 0);
                    // The arm ends at the point of the leaf's top edge ten inches from the pivot.
                    var ja = World(l, new Point3D(X(l, 14.5), H - 0.07, 0));
                    double best = double.MaxValue;
                    // Scans the leaf top edge in 0.1 steps for the point whose scene distance from
                    // jp is closest to the 10 arm length. With the leaf closed, x = 14.5 gives an
                    // error of 0. The first iteration always replaces the initial ja.
                    for (double x = 4.6; x <= 22; x += 0.1)
                    {
                        var wp = World(l, new Point3D(X(l, x), H - 0.07, 0));
                        double err = Math.Abs((wp - jp).Length - 10);
                        if (err < best) { best = err; ja = wp; }
                    }
                    Bar(jp, ja, 0.4, Hardware, "closer");
                    Cylinder(jp + new Vector3D(0, -0.25, 0), jp + new Vector3D(0, 0.05, 0), 0.5, Hardware, "closer");
                    continue;
                }
                if (kind.Contains("parallel") || kind.Contains("hold-open") || kind.Contains("closer-holder"))
                {
                    // Parallel arm: body on the leaf's push face, shoe under the frame head.
                    OnLeaf(l, () => LBox(l, 2, 13.5, H - 6.5, H - 3.2, -3.075, Zn, Hardware, "closer"));
                    // The arm starts at a point on the leaf body mapped to scene space and ends at
                    // the fixed shoe, so it follows the swing.
                    var bs = World(l, new Point3D(X(l, 11.5), H - 2.1, -1.975));
                    var be = new Point3D(X(l, 25), H - 1.3, -2.375);
                    // The hint is rotated with the leaf, so the knee bulges consistently as the
                    // door opens.
                    Arm(bs, be, 7.2, 7.2, l.Xf.Transform(new Vector3D(0, 0.2, -1)), "closer", 0.6);
                    Box(X(l, 23.5), H - 0.625 - 1.1, -3.175, X(l, 26.5), H - 0.625, -1.475, Hardware, "closer");
                    // A stop, holder or hold-open adds its own extra block or pin beside the shoe.
                    if (kind.Contains("stop")) Box(X(l, 26.5), H - 0.625 - 0.9, -2.975, X(l, 28), H - 0.625, -1.675, Metal, "closer");
                    if (kind.Contains("closer-holder")) Box(X(l, 21), H - 0.625 - 1.5, -3.575, X(l, 29), H - 0.625, -1.275, Metal, "closer");
                    if (kind.Contains("hold-open")) Cylinder(new Point3D(X(l, 25), H - 1.7, -3.175), new Point3D(X(l, 25), H - 1.7, -3.875), 0.45, Metal, "closer");
                    continue;
                }
                // A regular-arm body sits on the Zp face, its arm reaching a shoe on the frame
                // face at Fz.
                OnLeaf(l, () => LBox(l, 2.5, 14, H - 4.6, H - 1.6, Zp, Hw, Hardware, "closer"));
                var pa = World(l, new Point3D(X(l, 4.5), H - 1.2, 1.875));
                var pb = new Point3D(X(l, 15), H + 0.9, 3.6);
                Arm(pa, pb, 9, 10, l.Xf.Transform(new Vector3D(0, 0, 1)), "closer", 0.7);
                Box(X(l, 13.5), H + 0.2, Fz, X(l, 16.5), H + 1.6, Fz + 0.7, Hardware, "closer");
            }
        }

        private void Stops()
        {
            string kind = Config.Get("stop / holder");
            if (kind == null) return;
            // A pair gets a stop for each leaf, a single door only for its active leaf.
            foreach (Leaf l in Config.Pair ? (IEnumerable<Leaf>)leaves : ActiveLeaves)
            {
                if (kind.Contains("wall") || kind.Contains("magnetic"))
                {
                    // Wall and magnetic stops mount on a return wall beyond the hinge jamb.
                    double nx = ReturnWall(l);
                    if (kind.Contains("magnetic"))
                    {
                        // The holder is fixed to the return wall, and a matching keeper plate sits
                        // on the leaf's Zp face near its latch edge.
                        Box(nx, 35, LW - 6, nx + l.Dir * 2.4, 39, LW - 2, Hardware, "stop / holder");
                        OnLeaf(l, () => LBox(l, LW - 6, LW - 2, 35.5, 38.5, Zp, Zp + 0.35, Metal, "stop / holder"));
                    }
                    else
                    {
                        // The wall bumper projects 2.3 from the return wall at z = LW - 3.
                        var p = new Point3D(nx, 38, LW - 3);
                        Cylinder(p, p + new Vector3D(l.Dir * 1.4, 0, 0), 1.1, Metal, "stop / holder");
                        Cylinder(p + new Vector3D(l.Dir * 1.4, 0, 0), p + new Vector3D(l.Dir * 2.3, 0, 0), 0.85, Hardware, "stop / holder");
                    }
                }
                else if (kind.Contains("floor"))
                {
                    // The floor stop is 3 beyond the hinge at z = LW - 4, on the open side.
                    var p = new Point3D(l.HingeX - l.Dir * 3, 0, LW - 4);
                    Cylinder(p, p + new Vector3D(0, 1.4, 0), 1.2, Metal, "stop / holder");
                    Cylinder(p + new Vector3D(0, 1.4, 0), p + new Vector3D(0, 2.2, 0), 0.9, Hardware, "stop / holder");
                }
                else if (kind.Contains("overhead"))
                {
                    // Overhead stop: channel above the head, arm down to a shoe on the leaf.
                    Box(X(l, LW - 22), H + 0.2, 3, X(l, LW - 4), H + 1.6, 3.9, Metal, "stop / holder");
                    OnLeaf(l, () => LBox(l, LW - 8, LW - 5, H - 3, H - 0.5, Zp, 1.875, Hardware, "stop / holder"));
                    // The arm links a shoe on the swung leaf to a point in the fixed channel, so
                    // it bends with the opening angle.
                    var hp = World(l, new Point3D(X(l, LW - 6.5), H - 1.6, 1.875));
                    var ha = new Point3D(X(l, LW - 18), H + 0.9, 3.45);
                    Arm(hp, ha, 6.4, 6.4, new Vector3D(0, 1, 0.3), "stop / holder", 0.55);
                }
            }
        }

        private void Coordinator()
        {
            string kind = Config.Get("coordinator");
            // Coordinators are drawn only for pairs.
            if (kind == null || !Config.Pair) return;
            if (kind.Contains("concealed"))
            {
                Box(OW / 2 - 5, H - 0.05, -0.9, OW / 2 + 5, H + 0.02, 0.9, Metal, "coordinator");
                return;
            }
            // A surface coordinator spans the head soffit on the -z side from x = 1 to OW - 1.
            Box(1, H - 2.1, -3.275, OW - 1, H - 0.7, -1.175, Metal, "coordinator");
        }

        private void Operator()
        {
            if (Config.Get("automatic operator") == null) return;
            // The header spans the opening plus 1 each side, above the head on the +z side.
            Box(-1, H + 2.2, 3, OW + 1, H + 7, 8, Hardware, "automatic operator");
            foreach (Leaf l in ActiveLeaves)
            {
                // The pinion end is found in scene space so the drive arm follows the leaf.
                var pinion = World(l, new Point3D(X(l, 10), H - 1.5, Zp + 0.6));
                Arm(new Point3D(X(l, 6), H + 2.2, 5.5), pinion, 7, 7, new Vector3D(0, -0.3, 1), "automatic operator", 0.65);
                OnLeaf(l, () => LBox(l, 8.5, 11.5, H - 3, H - 0.5, Zp, Zp + 0.8, Hardware, "automatic operator"));
            }
            // Wall actuators either side of the opening, one on each face.
            Box(-11, 34, Hw, -6.5, 38.5, 3.575, Metal, "automatic operator");
            Box(OW + 6.5, 34, -3.575, OW + 11, 38.5, -Hw, Metal, "automatic operator");
        }

        private void AccessControl()
        {
            string kind = Config.Get("access control");
            if (kind == null) return;
            // The reader is 3 beyond the frame on the latch side.
            double x = OW + Jamb + 3;
            // Reader on the wall beyond the latch jamb; taller when it also carries a keypad.
            bool keypad = kind.Contains("keypad");
            // Exactly "keypad" gives a 4.5 box with a 3.4 keypad. A value that contains "keypad"
            // with more text gives a 6.0 box with a 2.6 keypad.
            double height = kind == "keypad" ? 4.5 : keypad ? 6.0 : 4.5;
            Box(x, 42, -3.675, x + 2.4, 42 + height, -Hw, Hardware, "access control");
            if (keypad)
                Box(x + 0.4, 42.4, -3.735, x + 2.0, 42.4 + (kind == "keypad" ? 3.4 : 2.6), -3.675, Metal, "access control");
        }

        private void Plates()
        {
            string kind = Config.Get("protective plates");
            if (kind == null) return;
            // Plates are inset 0.5 from each edge on a pair and 1.0 on a single door.
            double inset = Config.Pair ? 0.5 : 1.0;
            foreach (Leaf l in leaves)
                OnLeaf(l, () =>
                {
                    // An edge guard covers the latch edge over almost the full height and wraps
                    // slightly onto both faces.
                    if (kind.Contains("edge"))
                    {
                        LBox(l, LW - 0.35, LW + 0.04, 0.8, H - 0.4, -0.935, 0.935, Metal, "protective plates");
                        return;
                    }
                    // The plate on the Zn face is 10.6 tall for kick plates and 36.6 for armor. A
                    // mop plate adds a 4.6 strip on Zp.
                    double top = kind.Contains("armor") ? 36.6 : 10.6;
                    LBox(l, inset, LW - inset, 0.6, top, -0.935, Zn, Metal, "protective plates");
                    if (kind.Contains("mop")) LBox(l, inset, LW - inset, 0.6, 4.6, Zp, 0.935, Metal, "protective plates");
                });
        }

        private void Astragal()
        {
            string kind = Config.Get("astragal");
            if (kind == null || !Config.Pair) return;
            // Only reached for a pair, which always has one active leaf.
            var active = ActiveLeaves.First();
            // Split or sealing astragals put a strip on both meeting edges.
            if (kind.Contains("split") || kind.Contains("seals"))
            {
                foreach (Leaf l in leaves)
                    OnLeaf(l, () => LBox(l, LW - 0.05, LW + 0.04, 0.6, H - 0.3, -0.5, 0.5, kind.Contains("seals") ? Seal : Metal, "astragal"));
                return;
            }
            // An overlapping astragal sits on the active leaf's Zn face and reaches 1 past its
            // edge, covering the gap over the inactive leaf.
            OnLeaf(active, () => LBox(active, LW - 0.6, LW + 1, 0.5, H - 0.2, Zn - 0.25, Zn, Metal, "astragal"));
        }

        private void Seals()
        {
            string kind = Config.Get("seals / gasketing");
            if (kind == null) return;
            // Intumescent seals get their own new brush. Everything else uses the shared Seal
            // brush.
            var brush = kind.Contains("intumescent") ? Solid("#B23A2A") : Seal;
            // The gasket runs along the jambs and head at the stop face, between the stop and the
            // leaf.
            Box(0.625, 0, -1.325, 0.85, H - 0.625, -0.925, brush, "seals / gasketing");
            Box(OW - 0.85, 0, -1.325, OW - 0.625, H - 0.625, -0.925, brush, "seals / gasketing");
            Box(0.625, H - 0.85, -1.325, OW - 0.625, H - 0.625, -0.925, brush, "seals / gasketing");
        }

        private void DoorBottom()
        {
            string kind = Config.Get("door bottom");
            if (kind == null) return;
            // A drip cap goes above the frame head on the +z side instead of on the leaves.
            if (kind.Contains("drip"))
            {
                Box(-1.5, H + Jamb + 0.1, Fz, OW + 1.5, H + Jamb + 0.7, 4.8, Metal, "door bottom");
                return;
            }
            foreach (Leaf l in leaves)
                OnLeaf(l, () =>
                {
                    // An automatic bottom is a strip under the leaf with a plunger on the hinge
                    // edge. Anything else becomes a sweep on the Zn face.
                    if (kind.Contains("automatic"))
                    {
                        LBox(l, 0.5, LW - 0.5, 0.15, 0.5, -0.45, 0.45, Seal, "door bottom");
                        LBox(l, -0.05, 0.12, 0.6, 1.4, -0.2, 0.2, Metal, "door bottom"); // plunger on the hinge edge
                        return;
                    }
                    LBox(l, 0.5, LW - 0.5, 0.45, 1.8, Zn - 0.5, Zn, Seal, "door bottom");
                });
        }

        private void Threshold()
        {
            string kind = Config.Get("threshold");
            if (kind == null) return;
            // The threshold spans the full opening plus 0.5 each side and is 0.45 tall, with
            // thinner outlines.
            OutlinedBox(-0.5, 0, -3.4, OW + 0.5, 0.45, 3.4, Metal, "threshold", 0.08);
            // Gasketed and thermal thresholds add a raised insert strip.
            if (kind.Contains("gasket") || kind.Contains("thermal"))
                Box(-0.5, 0.45, -0.25, OW + 0.5, 0.55, 0.25, Seal, "threshold");
        }

        private void Silencers()
        {
            if (!Config.Has("silencers")) return;
            // Three along the latch jamb, or two in the head of a pair.
            if (Config.Pair)
                foreach (double x in new[] { OW * 0.25, OW * 0.75 })
                    Cylinder(new Point3D(x, H - 0.4, -1.375), new Point3D(x, H - 0.4, -0.825), 0.28, Seal, "silencers");
            else
                foreach (double y in new[] { 18.0, H * 0.5, H - 18 })
                    Cylinder(new Point3D(OW - 0.38, y, -1.375), new Point3D(OW - 0.38, y, -0.825), 0.28, Seal, "silencers");
        }

        /// <summary>
        /// Azimuth and elevation are in degrees. The camera sits 600 units from target on that
        /// direction and looks back at it, with Y up. Width is the visible width in scene units.
        /// For example, azimuth 0 and elevation 0 put the camera at target + (0, 0, 600).
        /// </summary>
        public static OrthographicCamera Camera(Point3D target, double width, double azimuth, double elevation)
        {
            double az = azimuth * Math.PI / 180, el = elevation * Math.PI / 180;
            var off = new Vector3D(Math.Sin(az) * Math.Cos(el), Math.Sin(el), Math.Cos(az) * Math.Cos(el));
            return new OrthographicCamera(target + off * 600, -off, new Vector3D(0, 1, 0), width)
            {
                NearPlaneDistance = 1,
                FarPlaneDistance = 2000
            };
        }

        /// <summary>
        /// One ambient light and two directional lights from different sides, so faces turned
        /// different ways get different brightness.
        /// </summary>
        public static Model3DGroup Lights()
        {
            return new Model3DGroup
            {
                Children =
                {
                    new AmbientLight(Color.FromRgb(196, 196, 196)),
                    new DirectionalLight(Color.FromRgb(94, 94, 94), new Vector3D(-0.45, -0.8, -0.55)),
                    new DirectionalLight(Color.FromRgb(44, 44, 44), new Vector3D(0.6, -0.3, 0.6))
                }
            };
        }
    }
}
