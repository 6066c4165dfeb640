// Stand-in for the Unity engine: Mesh (vertex, normal, triangle and bounds store; real small primitive meshes).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Color[] m_Colors = new Color[0];
        Vector2[] m_Uv = new Vector2[0];
        readonly List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Bounds m_Bounds;

        public Mesh()
        {
            name = string.Empty;
        }

        public bool isReadable
        {
            // This is a fixed true here. In Unity, an imported mesh without Read/Write enabled
            // reports false, and scripts cannot read its vertex data.
            get { return true; }
        }

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set { m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        // All submeshes' indices together; setting it makes a single submesh (and recalculates the bounds).
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_SubMeshes)
                    all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes.Clear();
                // The indices are stored without checking them against the vertex count. Unity
                // rejects a triangle array that refers to vertices out of range.
                m_SubMeshes.Add(value != null ? (int[])value.Clone() : new int[0]);
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                int n = Mathf.Max(1, value);
                while (m_SubMeshes.Count < n)
                    m_SubMeshes.Add(new int[0]);
                while (m_SubMeshes.Count > n)
                    m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
            }
        }

        /// <summary>
        /// The body is empty here. In Unity, this hints that the mesh's buffers will be updated
        /// often, which changes nothing that can be read through this class.
        /// </summary>
        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds();
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                min = Vector3.Min(min, m_Vertices[i]);
                max = Vector3.Max(max, m_Vertices[i]);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            m_Bounds = b;
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_Vertices);
        }

        public void GetNormals(List<Vector3> normals)
        {
            normals.Clear();
            normals.AddRange(m_Normals);
        }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            CheckSubmesh(submesh);
            triangles.Clear();
            triangles.AddRange(m_SubMeshes[submesh]);
        }

        void CheckSubmesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
                throw new System.IndexOutOfRangeException("Submesh index is out of bounds.");
        }

        // ---- Built-in primitives ------------------------------------------------------------

        // The built-in mesh CreatePrimitive uses: Unity's sizes, normals, uvs and clockwise-front triangles.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var b = new PrimitiveBuilder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    b.Cube();
                    break;
                case PrimitiveType.Sphere:
                    b.Rings(16, 12, 0.5f, 0f);
                    break;
                case PrimitiveType.Capsule:
                    b.Rings(16, 12, 0.5f, 0.5f);
                    break;
                case PrimitiveType.Cylinder:
                    b.Cylinder(20, 0.5f, 1f);
                    break;
                case PrimitiveType.Plane:
                    b.Plane(10, 10f);
                    break;
                case PrimitiveType.Quad:
                    b.Quad();
                    break;
            }
            Mesh mesh = b.Build();
            mesh.name = type.ToString();
            return mesh;
        }

        sealed class PrimitiveBuilder
        {
            readonly List<Vector3> v = new List<Vector3>();
            readonly List<Vector3> n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            int Add(Vector3 pos, Vector3 normal, Vector2 tex)
            {
                v.Add(pos);
                n.Add(normal);
                uv.Add(tex);
                return v.Count - 1;
            }

            // Adds a triangle so that its front (clockwise seen from outside) faces along the vertex normals;
            // degenerate triangles (at poles) are dropped.
            void Tri(int a, int b, int c)
            {
                Vector3 face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (face.sqrMagnitude < 1e-12f)
                    return;
                Vector3 outward = n[a] + n[b] + n[c];
                if (Vector3.Dot(face, outward) < 0f)
                {
                    int tmp = b;
                    b = c;
                    c = tmp;
                }
                t.Add(a);
                t.Add(b);
                t.Add(c);
            }

            void QuadFace(int a, int b, int c, int d)
            {
                Tri(a, b, c);
                Tri(a, c, d);
            }

            public void Cube()
            {
                Vector3[] normals =
                {
                    new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f),
                    new Vector3(0f, -1f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f)
                };
                foreach (Vector3 normal in normals)
                {
                    Vector3 u = Mathf.Abs(normal.y) > 0.5f ? new Vector3(1f, 0f, 0f) : Vector3.Cross(new Vector3(0f, 1f, 0f), normal);
                    Vector3 w = Vector3.Cross(normal, u);
                    Vector3 c = normal * 0.5f;
                    int a = Add(c - u * 0.5f - w * 0.5f, normal, new Vector2(0f, 0f));
                    int b = Add(c + u * 0.5f - w * 0.5f, normal, new Vector2(1f, 0f));
                    int d = Add(c + u * 0.5f + w * 0.5f, normal, new Vector2(1f, 1f));
                    int e = Add(c - u * 0.5f + w * 0.5f, normal, new Vector2(0f, 1f));
                    QuadFace(a, b, d, e);
                }
            }

            // A UV sphere of the given radius; halfLength > 0 splits it at the equator into a capsule
            // whose hemispheres sit at y = +/- halfLength.
            public void Rings(int segments, int rings, float radius, float halfLength)
            {
                int rows = halfLength > 0f ? rings + 2 : rings + 1;
                int half = rings / 2;
                var rowStart = new int[rows];
                int row = 0;
                for (int i = 0; i <= rings; i++)
                {
                    bool split = halfLength > 0f && i == half;
                    for (int pass = 0; pass < (split ? 2 : 1); pass++)
                    {
                        float theta = Mathf.PI * i / rings;
                        float y = Mathf.Cos(theta);
                        float s = Mathf.Sin(theta);
                        float offset = 0f;
                        if (halfLength > 0f)
                            offset = (i < half || (split && pass == 0)) ? halfLength : -halfLength;
                        rowStart[row] = v.Count;
                        for (int j = 0; j <= segments; j++)
                        {
                            float phi = 2f * Mathf.PI * j / segments;
                            var normal = new Vector3(s * Mathf.Cos(phi), y, s * Mathf.Sin(phi));
                            Add(normal * radius + new Vector3(0f, offset, 0f), normal,
                                new Vector2((float)j / segments, 1f - (float)row / (rows - 1)));
                        }
                        row++;
                    }
                }
                for (int r = 0; r + 1 < rows; r++)
                {
                    for (int j = 0; j < segments; j++)
                    {
                        int a = rowStart[r] + j, b = a + 1;
                        int c = rowStart[r + 1] + j + 1, d = rowStart[r + 1] + j;
                        QuadFace(a, b, c, d);
                    }
                }
            }

            public void Cylinder(int segments, float radius, float halfHeight)
            {
                int baseTop = v.Count;
                for (int j = 0; j <= segments; j++)
                {
                    float phi = 2f * Mathf.PI * j / segments;
                    var normal = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                    Add(normal * radius + new Vector3(0f, halfHeight, 0f), normal, new Vector2((float)j / segments, 1f));
                    Add(normal * radius - new Vector3(0f, halfHeight, 0f), normal, new Vector2((float)j / segments, 0f));
                }
                for (int j = 0; j < segments; j++)
                {
                    int a = baseTop + j * 2;
                    QuadFace(a, a + 2, a + 3, a + 1);
                }
                for (int cap = 0; cap < 2; cap++)
                {
                    float y = cap == 0 ? halfHeight : -halfHeight;
                    var normal = new Vector3(0f, cap == 0 ? 1f : -1f, 0f);
                    int centre = Add(new Vector3(0f, y, 0f), normal, new Vector2(0.5f, 0.5f));
                    int first = v.Count;
                    for (int j = 0; j <= segments; j++)
                    {
                        float phi = 2f * Mathf.PI * j / segments;
                        float cx = Mathf.Cos(phi), cz = Mathf.Sin(phi);
                        Add(new Vector3(cx * radius, y, cz * radius), normal, new Vector2(0.5f + cx * 0.5f, 0.5f + cz * 0.5f));
                    }
                    for (int j = 0; j < segments; j++)
                        Tri(centre, first + j, first + j + 1);
                }
            }

            public void Plane(int cells, float size)
            {
                var up = new Vector3(0f, 1f, 0f);
                for (int z = 0; z <= cells; z++)
                {
                    for (int x = 0; x <= cells; x++)
                    {
                        float fx = (float)x / cells, fz = (float)z / cells;
                        Add(new Vector3((0.5f - fx) * size, 0f, (0.5f - fz) * size), up, new Vector2(fx, fz));
                    }
                }
                int stride = cells + 1;
                for (int z = 0; z < cells; z++)
                {
                    for (int x = 0; x < cells; x++)
                    {
                        int a = z * stride + x;
                        QuadFace(a, a + 1, a + stride + 1, a + stride);
                    }
                }
            }

            public void Quad()
            {
                var back = new Vector3(0f, 0f, -1f);
                int a = Add(new Vector3(-0.5f, -0.5f, 0f), back, new Vector2(0f, 0f));
                int b = Add(new Vector3(0.5f, -0.5f, 0f), back, new Vector2(1f, 0f));
                int c = Add(new Vector3(-0.5f, 0.5f, 0f), back, new Vector2(0f, 1f));
                int d = Add(new Vector3(0.5f, 0.5f, 0f), back, new Vector2(1f, 1f));
                Tri(a, d, b);
                Tri(d, a, c);
            }

            public Mesh Build()
            {
                var mesh = new Mesh();
                mesh.m_Vertices = v.ToArray();
                mesh.m_Normals = n.ToArray();
                mesh.m_Uv = uv.ToArray();
                mesh.triangles = t.ToArray();
                return mesh;
            }
        }
    }
}
