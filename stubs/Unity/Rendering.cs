// Stand-in for Unity's rendering types (UnityEngine): meshes as plain vertex data; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = [];
        public Vector2[] uv { get; set; } = [];
        public int[] triangles { get; set; } = [];
        public Vector3[] normals { get; set; } = [];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) { b.Encapsulate(v); }
            bounds = b;
        }

        /// <summary>Each vertex gets the normalised sum of the faces' normals around it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) { n[i] = n[i].normalized; }
            normals = n;
        }
    }
}
