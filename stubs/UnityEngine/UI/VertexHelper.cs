// Stand-in for the Unity engine: VertexHelper (collects the vertices and triangles a UI graphic builds).
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> _verts = new List<UIVertex>();
        readonly List<int> _indices = new List<int>();

        public VertexHelper()
        {
        }

        public int currentVertCount
        {
            get { return _verts.Count; }
        }

        public void Clear()
        {
            _verts.Clear();
            _indices.Clear();
        }

        public void Dispose()
        {
            Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3,
            Vector3 normal, Vector4 tangent)
        {
            UIVertex v = new UIVertex();
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            v.uv1 = uv1;
            v.uv2 = uv2;
            v.uv3 = uv3;
            v.normal = normal;
            v.tangent = tangent;
            _verts.Add(v);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
        {
            AddVert(position, color, uv0, uv1, Vector4.zero, Vector4.zero, normal, tangent);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            AddVert(position, color, uv0, Vector4.zero, UIVertex.simpleVert.normal, UIVertex.simpleVert.tangent);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null)
                return;
            int start = currentVertCount;
            _verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++)
                _indices.Add(start + i);
        }

        // Unrolled: one vertex an index, three a triangle.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            if (stream == null)
                return;
            stream.Clear();
            for (int i = 0; i < _indices.Count; i++)
                stream.Add(_verts[_indices[i]]);
        }

        internal UIVertex[] Vertices()
        {
            return _verts.ToArray();
        }

        internal int[] Indices()
        {
            return _indices.ToArray();
        }
    }
}
