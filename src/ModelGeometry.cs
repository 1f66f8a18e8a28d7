/*
 * Builds procedural Unity meshes for a character model: lathed profiles (face, arm shells), a boxy
 * boot, a faceted plate, a sphere, a swept tube, an extruded panel and a torus. A separate helper
 * splits one submesh out of a skinned mesh. Most builders fill vertex, UV and index lists and pass
 * them to the private Mesh helper, which stores them as submesh 0 and recalculates normals and
 * bounds. Profile and Tube can first add extra points between their control points with the
 * Catmull-Rom formula in Curve, which Tube repeats inline for vectors. Compact instead copies
 * existing normals and skin data rather than recalculating them.
 */
using System.Collections.Generic;
using UnityEngine;
namespace DoctrineMod
{
    internal static class ModelGeometry
    {
        /// <summary>
        /// Revolves a profile around the Y axis: entry i of y, x and z gives one ring at height
        /// y[i] whose cross-section is an ellipse with X radius x[i] and Z radius z[i]. The three
        /// arrays must be the same length with at least two entries. Each ring holds sides+1
        /// vertices so the seam at angle 0 and 2π gets separate UVs, with u running 0 to 1 around
        /// and v 0 to 1 along the rows.
        /// </summary>
        internal static Mesh Profile(float[] y, float[] x, float[] z, bool face = false)
        {
            // The face gets 40 segments around plus extra smoothing; other shells use 24.
            int sides = face ? 40 : 24;
            if (face)
            {
                // Smooth the nodal profile before revolving it.
                var py = new List<float>(); var px = new List<float>(); var pz = new List<float>();
                // Each segment between nodes becomes three samples at t = 0, 1/3 and 2/3, and the
                // last node is appended once, so n nodes become 3(n-1)+1 rows; the face's 12 nodes
                // give 34. Heights are interpolated linearly, while x and z follow the Catmull-Rom
                // curve, which passes exactly through every original node.
                for (int i = 0; i < y.Length - 1; i++)
                    for (int step = 0; step < 3; step++)
                    {
                        float t = step / 3f; py.Add(Mathf.Lerp(y[i], y[i + 1], t));
                        px.Add(Curve(x, i, t)); pz.Add(Curve(z, i, t));
                    }
                py.Add(y[y.Length - 1]); px.Add(x[x.Length - 1]); pz.Add(z[z.Length - 1]);
                y = py.ToArray(); x = px.ToArray(); z = pz.ToArray();
            }
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            for (int i = 0; i < y.Length; i++)
                for (int s = 0; s <= sides; s++)
                {
                    float angle = s * Mathf.PI * 2f / sides;
                    // front is sin(angle) clamped at zero, so it is positive only on the +Z half
                    // of the circle and peaks at angle π/2.
                    float front = Mathf.Max(0f, Mathf.Sin(angle)), z3 = Mathf.Sin(angle) * z[i];
                    if (face)
                    {
                        // The cheek and jaw term is concentrated on the front sector
                        // rather than applied around the whole circle.
                        float cheekJaw = Mathf.Exp(-Mathf.Pow((y[i] - 0.075f) / 0.045f, 2f)) * Mathf.Pow(front, 36f) * 0.024f;
                        z3 += cheekJaw;
                    }
                    v.Add(new Vector3(Mathf.Cos(angle) * x[i], y[i], z3));
                    uv.Add(new Vector2(s / (float)sides, i / (float)(y.Length - 1)));
                }
            for (int i = 0; i < y.Length - 1; i++)
                for (int s = 0; s < sides; s++)
                {
                    // a is vertex s of row i, and the next row starts sides+1 later, so each quad
                    // uses a, a+1 and their counterparts a+sides+1 and a+sides+2 in two triangles.
                    int a = i * (sides + 1) + s;
                    tris.AddRange(new[] { a, a + sides + 1, a + 1, a + 1, a + sides + 1, a + sides + 2 });
                }
            // Caps both ends with a triangle fan hinged on the ring's first vertex rather than a
            // centre point, which covers the ring correctly only for a convex cross-section such
            // as these ellipses. The fan stops at sides-1 because vertex sides repeats vertex 0's
            // position. The bottom and top fans use opposite winding, so they face opposite ways.
            for (int s = 1; s < sides - 1; s++)
            {
                tris.AddRange(new[] { 0, s + 1, s });
                int t = (y.Length - 1) * (sides + 1);
                tris.AddRange(new[] { t, t + s, t + s + 1 });
            }
            return Mesh(face ? "DoctrineSculptedFace" : "DoctrineContouredShell", v, uv, tris);
        }
        /// <summary>
        /// Evaluates the Catmull-Rom spline on segment k to k+1 at t in [0,1]. Neighbours past
        /// either end are clamped to the end nodes, so the first and last segments still have four
        /// control values. At t = 0 the polynomial reduces to 0.5 × 2b, which gives exactly p[k].
        /// </summary>
        static float Curve(float[] p, int k, float t)
        {
            float a = p[Mathf.Max(0, k - 1)], b = p[k], c = p[k + 1], e = p[Mathf.Min(p.Length - 1, k + 2)];
            return 0.5f * (2f * b + (-a + c) * t + (2f * a - 5f * b + 4f * c - e) * t * t + (-a + 3f * b - 3f * c + e) * t * t * t);
        }
        /// <summary>
        /// Twelve nodes run from y = -0.09 to 0.32, with X and Z radii near 0.12 at the widest.
        /// Passing true turns on the smoothing, the 40-segment ring and the cheek and jaw bulge.
        /// </summary>
        internal static Mesh Face() { return Profile(new[] { -.09f, -.07f, -.04f, 0f, .04f, .075f, .1f, .14f, .19f, .24f, .29f, .32f },
            new[] { .039f, .064f, .084f, .101f, .113f, .119f, .12f, .12f, .117f, .11f, .085f, .035f },
            new[] { .062f, .075f, .084f, .092f, .108f, .12f, .119f, .115f, .11f, .105f, .077f, .032f }, true); }
        /// <summary>
        /// Seven rings are spaced by fractions of length along +Y, with radii as fractions of
        /// width, widest at 22% of the length (0.55 × width across, 0.52 × width deep). No
        /// smoothing is applied, so the shell is faceted between these rings; for width 0.2 the
        /// base ring measures 0.08 by 0.074.
        /// </summary>
        internal static Mesh ArmShell(float length, float width)
        {
            return Profile(new[] { 0f, length * .08f, length * .22f, length * .48f, length * .74f, length * .94f, length },
                new[] { width * .4f, width * .5f, width * .55f, width * .52f, width * .44f, width * .34f, width * .31f },
                new[] { width * .37f, width * .48f, width * .52f, width * .47f, width * .4f, width * .32f, width * .3f });
        }
        internal static Mesh Boot()
        {
            // A tapered boot built from three rectangular rings.
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            // Each ring is a rectangle at one height, spanning halfWidths in X and running from
            // backs to fronts in Z. The front edge pulls in from 0.21 at the sole to 0.045 at the
            // top, which gives the taper.
            float[] heights = { -.075f, .025f, .18f }; float[] halfWidths = { .073f, .070f, .052f }; float[] fronts = { .21f, .19f, .045f };
            float[] backs = { -.09f, -.085f, -.065f };
            for (int ring = 0; ring < 3; ring++)
            {
                // Vertex order per ring is back-left, back-right, front-right, front-left, so ring
                // r occupies indices 4r to 4r+3.
                v.AddRange(new[] { new Vector3(-halfWidths[ring], heights[ring], backs[ring]), new Vector3(halfWidths[ring], heights[ring], backs[ring]), new Vector3(halfWidths[ring], heights[ring], fronts[ring]), new Vector3(-halfWidths[ring], heights[ring], fronts[ring]) });
                for (int s = 0; s < 4; s++) uv.Add(new Vector2(s / 3f, ring / 2f));
            }
            for (int ring = 0; ring < 2; ring++)
                for (int s = 0; s < 4; s++) { int a = ring * 4 + s, b = ring * 4 + (s + 1) % 4; tris.AddRange(new[] { a, a + 4, b, b, a + 4, b + 4 }); }
            // Closes the sole (ring 0) and the top opening (ring 2, indices 8 to 11) with two
            // triangles each, wound in opposite directions.
            tris.AddRange(new[] { 0, 1, 2, 0, 2, 3, 8, 10, 9, 8, 11, 10 });
            return Mesh("DoctrineTaperedBoot", v, uv, tris);
        }
        internal static Mesh Pauldron()
        {
            // A compact faceted plate; the indices close its perimeter and edges.
            var v = new List<Vector3> { new Vector3(-.50f, 0f, -.40f), new Vector3(.50f, 0f, -.40f), new Vector3(.62f, -.36f, .12f), new Vector3(.34f, -.50f, .50f), new Vector3(-.34f, -.50f, .50f), new Vector3(-.62f, -.36f, .12f), new Vector3(-.27f, .46f, -.14f), new Vector3(.27f, .46f, -.14f), new Vector3(.32f, .24f, .22f), new Vector3(-.32f, .24f, .22f) };
            // Sixteen triangles: ten join the raised ridge 6 to 9 to the outer rim 0 to 5, two
            // cover the top between 6 and 9, and four fan from vertex 1 across the rim to close
            // the underside.
            var t = new List<int> { 0, 6, 1, 1, 6, 7, 1, 7, 2, 2, 7, 8, 2, 8, 3, 3, 8, 9, 3, 9, 4, 4, 9, 5, 5, 9, 6, 5, 6, 0, 6, 9, 7, 7, 9, 8, 0, 1, 5, 1, 4, 5, 1, 3, 4, 1, 2, 3 };
            // UVs are a planar projection onto the XZ plane, shifted by 0.5.
            var uv = new List<Vector2>(); foreach (Vector3 p in v) uv.Add(new Vector2(p.x + .5f, p.z + .5f));
            return Mesh("DoctrineFacetedPauldron", v, uv, t);
        }
        internal static Mesh Sphere()
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            // Thirteen rows run from the top pole (theta 0, y = +0.5) to the bottom pole (theta π)
            // across 21 columns, with the last column repeating the first for the UV seam. Scaling
            // by 0.5 gives a sphere of diameter 1.
            for (int i = 0; i <= 12; i++) for (int s = 0; s <= 20; s++)
            {
                float latitude = i / 12f, longitude = s * Mathf.PI * 2f / 20f, theta = latitude * Mathf.PI;
                v.Add(new Vector3(Mathf.Cos(longitude) * Mathf.Sin(theta), Mathf.Cos(theta), Mathf.Sin(longitude) * Mathf.Sin(theta)) * .5f);
                uv.Add(new Vector2(s / 20f, latitude));
            }
            for (int i = 0; i < 12; i++) for (int s = 0; s < 20; s++)
            { int a = i * 21 + s; t.AddRange(new[] { a, a + 1, a + 20 + 1, a + 1, a + 20 + 2, a + 20 + 1 }); }
            return Mesh("DoctrineSmoothForm", v, uv, t);
        }
        /// <summary>
        /// Sweeps a circle of the given radius along a polyline, tapering linearly to 60% of radius
        /// at the last point. Each ring is built in its own frame from a central-difference
        /// tangent, so no twist carries from one ring to the next.
        /// </summary>
        internal static Mesh Tube(Vector3[] points, float radius, int sides = 8)
        {
            // With three or more points, each segment is resampled at t = 0, 0.25, 0.5 and 0.75
            // with the same Catmull-Rom polynomial as Curve, then the last point is added, so 5
            // points become 17. Two points stay a straight segment.
            if (points.Length > 2)
            {
                var dense = new List<Vector3>();
                for (int i = 0; i < points.Length - 1; i++) for (int s = 0; s < 4; s++)
                { float t = s / 4f; Vector3 a = points[Mathf.Max(0,i-1)], b = points[i], c = points[i+1], d = points[Mathf.Min(points.Length-1,i+2)]; dense.Add(.5f*(2f*b+(-a+c)*t+(2f*a-5f*b+4f*c-d)*t*t+(-a+3f*b-3f*c+d)*t*t*t)); }
                dense.Add(points[points.Length - 1]); points = dense.ToArray();
            }
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 axis = (points[Mathf.Min(i + 1, points.Length - 1)] - points[Mathf.Max(0, i - 1)]).normalized;
                // The ring normal is the tangent crossed with +Z; when the tangent runs along Z
                // that product is near zero, so +Y is used instead. b completes a perpendicular
                // pair with n, so n·cos + b·sin traces a circle around the tangent.
                Vector3 n = Vector3.Cross(axis, Vector3.forward).normalized; if (n.sqrMagnitude < .01f) n = Vector3.Cross(axis, Vector3.up).normalized;
                Vector3 b = Vector3.Cross(axis, n).normalized;
                for (int s = 0; s <= sides; s++) { float a = s * Mathf.PI * 2f / sides; v.Add(points[i] + (n * Mathf.Cos(a) + b * Mathf.Sin(a)) * radius * Mathf.Lerp(1f, .6f, i / (float)(points.Length - 1))); uv.Add(new Vector2(s / (float)sides, i / (float)(points.Length - 1))); }
            }
            for (int i = 0; i < points.Length - 1; i++) for (int s = 0; s < sides; s++)
                { int a = i * (sides + 1) + s; tris.AddRange(new[] { a, a + 1, a + sides + 1, a + 1, a + sides + 2, a + sides + 1 }); }
            return Mesh("DoctrineCurvedBraid", v, uv, tris);
        }
        internal static Mesh Panel(Vector3[] front, float thickness = .02f)
        {
            // Closed plate: a front face, a back face offset by the thickness,
            // and side walls joining their edges.
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            // The first n vertices are the front outline and the next n are the same outline
            // pushed thickness along -Z. UVs map x to x*2+0.5 and y to y*2 for both.
            int n = front.Length; for (int face = 0; face < 2; face++) for (int i = 0; i < n; i++)
            { v.Add(front[i] + Vector3.back * thickness * face); uv.Add(new Vector2(front[i].x * 2f + .5f, front[i].y * 2f)); }
            // Both faces are fans from their first vertex, so the outline must be convex, or at
            // least fully visible from point 0. The back fan reverses the winding so it faces the
            // other way.
            for (int i = 1; i < n - 1; i++) t.AddRange(new[] { 0, i, i + 1, n, n + i + 1, n + i });
            // j wraps to 0 after the last point, so the wall from the final point back to the
            // first is closed too.
            for (int i = 0; i < n; i++) { int j = (i + 1) % n; t.AddRange(new[] { i, n + i, j, j, n + i, n + j }); }
            return Mesh("DoctrineTailoredPanel", v, uv, t);
        }
        /// <summary>
        /// Builds a torus in the XY plane with 24 steps around the main circle of the given radius
        /// and 6 around a tube of radius thickness. Both directions get a duplicated seam row or
        /// column for UVs. The outer edge lies at radius + thickness, for example 0.3 + 0.02 =
        /// 0.32.
        /// </summary>
        internal static Mesh Ring(float radius, float thickness)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>(); int maj = 24, min = 6;
            for (int i = 0; i <= maj; i++) for (int j = 0; j <= min; j++)
            {
                float u = i * Mathf.PI * 2f / maj, a = j * Mathf.PI * 2f / min;
                v.Add(new Vector3(Mathf.Cos(u) * (radius + Mathf.Cos(a) * thickness), Mathf.Sin(u) * (radius + Mathf.Cos(a) * thickness), Mathf.Sin(a) * thickness));
                uv.Add(new Vector2(i / (float)maj, j / (float)min));
            }
            for (int i = 0; i < maj; i++) for (int j = 0; j < min; j++) { int a=i*(min+1)+j; t.AddRange(new[]{a,a+min+1,a+1,a+1,a+min+1,a+min+2}); }
            return Mesh("DoctrineRoundFrame",v,uv,t);
        }
        /// <summary>
        /// Everything goes into submesh 0, and normals are derived from the triangles. Vertices
        /// shared between faces, as in Boot, get averaged normals, while duplicated seam vertices
        /// keep separate ones.
        /// </summary>
        static Mesh Mesh(string name, List<Vector3> vertices, List<Vector2> uv, List<int> tris)
        {
            Mesh m = new Mesh { name = name };
            m.SetVertices(vertices); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        /// <summary>
        /// Copies one submesh of a skinned mesh into its own mesh holding only the vertices that
        /// submesh uses. Normals, UVs and bone weights are copied per vertex and the bind poses
        /// reused, so the same skeleton can still drive it, and normals are not recalculated. The
        /// source must have normals, UVs and bone weights for every vertex.
        /// </summary>
        internal static Mesh Compact(Mesh source, int material)
        {
            var map = new Dictionary<int,int>(); var vertices = new List<Vector3>(); var normals = new List<Vector3>();
            var uvs = new List<Vector2>(); var weights = new List<BoneWeight>();
            int[] old = source.GetTriangles(material); var sv=source.vertices; var sn=source.normals; var su=source.uv; var sw=source.boneWeights;
            // Vertices are renumbered in the order first met, rewriting the index array in place:
            // indices 5, 9, 5, 12 become 0, 1, 0, 2, and only three vertices are copied.
            for(int i=0;i<old.Length;i++){ int o=old[i]; int n; if(!map.TryGetValue(o,out n)){ n=vertices.Count; map.Add(o,n); vertices.Add(sv[o]); normals.Add(sn[o]); uvs.Add(su[o]); weights.Add(sw[o]); } old[i]=n; }
            var m=new Mesh{name="DoctrineTailoredPart"+material}; m.SetVertices(vertices); m.SetNormals(normals); m.SetUVs(0,uvs); m.boneWeights=weights.ToArray(); m.bindposes=source.bindposes; m.SetTriangles(old,0); m.RecalculateBounds(); return m;
        }
    }
}
