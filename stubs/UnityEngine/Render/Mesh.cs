// Stand-in for UnityEngine's Mesh, MeshFilter, Renderer, MeshRenderer, LineRenderer and MeshCollider,
// written from the View's calls. Mesh data is kept; MeshCollider.Raycast hits the mesh's triangles for real
// (every ground order goes through it); renderers draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        internal Bounds bounds;
        /// <summary>Bumped on every geometry change, so colliders know when to rebuild.</summary>
        internal int version;

        /// <summary>A copy each way, as in Unity.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = (Vector3[])value.Clone(); version++; }
        }

        /// <summary>Kept as given: UVs only texture what is drawn.</summary>
        public Vector2[] uv { get; set; }

        /// <summary>Setting the triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles
        {
            get => (int[])tris.Clone();
            set => SetTriangles(value, 0);
        }

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();

        public void SetTriangles(List<int> list, int submesh) => SetTriangles(list.ToArray(), submesh);

        /// <summary>One submesh only: the View never uses more.</summary>
        public void SetTriangles(int[] list, int submesh)
        {
            if (list.Length % 3 != 0) throw new ArgumentException("triangle index count must be a multiple of 3");
            foreach (int i in list)
                if (i < 0 || i >= verts.Length) throw new ArgumentException($"triangle index {i} is out of bounds (vertex count {verts.Length})");
            tris = (int[])list.Clone();
            version++;
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Normals only light what is drawn, and nothing is drawn here.</summary>
        public void RecalculateNormals() { }

        /// <summary>Instantiate copies the geometry, not the references.</summary>
        internal override Object Copy()
        {
            var m = (Mesh)base.Copy();
            m.verts = (Vector3[])verts.Clone();
            m.tris = (int[])tris.Clone();
            return m;
        }

        internal int VertexCount => verts.Length;
        internal Vector3 Vertex(int i) => verts[i];
        internal int[] Tris => tris;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>World-space box around what this renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                var t = transform;
                // The line's box is built from its positions alone, taken as world points, so
                // widthMultiplier adds nothing, unlike Unity, whose bounds include the line's
                // width.
                if (this is LineRenderer line) return line.PointBounds();
                var filter = this is MeshRenderer ? gameObject.GetComponent<MeshFilter>() : null;
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                var b = new Bounds(t.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public enum LineTextureMode { Stretch = 0 }

    public class LineRenderer : Renderer
    {
        Vector3[] points = { Vector3.zero, Vector3.forward };

        public float widthMultiplier { get; set; } = 1;
        public LineTextureMode textureMode { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, value);
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;

        internal Bounds PointBounds()
        {
            if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            return b;
        }
    }

    public class MeshCollider : Component
    {
        const int Chunk = 32;   // triangles per bounding box
        Mesh mesh;
        float[] world;          // world-space vertices, xyz packed
        float[] boxes;          // per chunk of triangles: min xyz, max xyz
        Mesh builtFrom;
        int builtVersion;
        Vector3 builtO, builtX, builtY, builtZ;

        public Mesh sharedMesh
        {
            get => mesh;
            set { mesh = value; builtFrom = null; }
        }

        /// <summary>Nearest hit of the ray on the mesh's triangles (either face) within maxDistance.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (mesh == null) return false;
            Build();
            var tris = mesh.Tris;
            Vector3 o = ray.origin, d = ray.direction;
            float best = maxDistance;
            bool hit = false;
            for (int box = 0; box < boxes.Length / 6; box++)
            {
                if (!HitsBox(o, d, box * 6, best)) continue;
                int end = Math.Min(tris.Length, (box + 1) * Chunk * 3);
                for (int i = box * Chunk * 3; i < end; i += 3)
                {
                    int a = tris[i] * 3, b = tris[i + 1] * 3, c = tris[i + 2] * 3;
                    float ax = world[a], ay = world[a + 1], az = world[a + 2];
                    float e1x = world[b] - ax, e1y = world[b + 1] - ay, e1z = world[b + 2] - az;
                    float e2x = world[c] - ax, e2y = world[c + 1] - ay, e2z = world[c + 2] - az;
                    // Möller–Trumbore.
                    float px = d.y * e2z - d.z * e2y, py = d.z * e2x - d.x * e2z, pz = d.x * e2y - d.y * e2x;
                    float det = e1x * px + e1y * py + e1z * pz;
                    // Only near-parallel triangles are skipped, and the sign of det is never
                    // tested, so front and back faces both count. Unity's mesh colliders skip back
                    // faces by default.
                    if (det > -1e-9f && det < 1e-9f) continue;
                    float inv = 1 / det;
                    float tx = o.x - ax, ty = o.y - ay, tz = o.z - az;
                    float u = (tx * px + ty * py + tz * pz) * inv;
                    if (u < 0 || u > 1) continue;
                    float qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
                    float v = (d.x * qx + d.y * qy + d.z * qz) * inv;
                    if (v < 0 || u + v > 1) continue;
                    float dist = (e2x * qx + e2y * qy + e2z * qz) * inv;
                    if (dist < 0 || dist > best) continue;
                    best = dist;
                    hit = true;
                }
            }
            // Only point is filled in. Unity also sets distance, normal, collider and the triangle
            // index, so those stay at their defaults here.
            if (hit) hitInfo = new RaycastHit { point = ray.GetPoint(best) };
            return hit;
        }

        /// <summary>Moves the vertices into world space and boxes the triangles when the mesh or the transform changed.</summary>
        void Build()
        {
            var t = transform;
            Vector3 o = t.TransformPoint(Vector3.zero);
            Vector3 ax = t.TransformPoint(Vector3.right) - o, ay = t.TransformPoint(Vector3.up) - o, az = t.TransformPoint(Vector3.forward) - o;
            if (builtFrom == mesh && builtVersion == mesh.version && Same(o, builtO) && Same(ax, builtX) && Same(ay, builtY) && Same(az, builtZ)) return;
            world = new float[mesh.VertexCount * 3];
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                var v = mesh.Vertex(i);
                var w = o + ax * v.x + ay * v.y + az * v.z;
                world[i * 3] = w.x; world[i * 3 + 1] = w.y; world[i * 3 + 2] = w.z;
            }
            var tris = mesh.Tris;
            boxes = new float[(tris.Length / 3 + Chunk - 1) / Chunk * 6];
            for (int i = 0; i < tris.Length; i++)
            {
                int at = i / (Chunk * 3) * 6, v = tris[i] * 3;
                for (int k = 0; k < 3; k++)
                {
                    bool first = i % (Chunk * 3) == 0;
                    boxes[at + k] = first ? world[v + k] : Math.Min(boxes[at + k], world[v + k]);
                    boxes[at + 3 + k] = first ? world[v + k] : Math.Max(boxes[at + 3 + k], world[v + k]);
                }
            }
            builtFrom = mesh; builtVersion = mesh.version;
            builtO = o; builtX = ax; builtY = ay; builtZ = az;
        }

        static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        /// <summary>Slab test: does the ray pass through the box before maxDistance?</summary>
        bool HitsBox(Vector3 o, Vector3 d, int at, float maxDistance)
        {
            float t0 = 0, t1 = maxDistance;
            return Slab(o.x, d.x, boxes[at], boxes[at + 3], ref t0, ref t1) && Slab(o.y, d.y, boxes[at + 1], boxes[at + 4], ref t0, ref t1)
                && Slab(o.z, d.z, boxes[at + 2], boxes[at + 5], ref t0, ref t1);
        }

        static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            const float Pad = 1e-4f;
            if (Math.Abs(d) < 1e-12f) return o >= lo - Pad && o <= hi + Pad;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) { float s = a; a = b; b = s; }
            t0 = Math.Max(t0, a - Pad);
            t1 = Math.Min(t1, b + Pad);
            return t0 <= t1;
        }
    }
}
