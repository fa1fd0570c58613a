/*
 * Reads the files that ship in the assets folder beside the plugin DLL. Meshes are Wavefront OBJ
 * text files named after the mesh: "v x y z" positions, "vt u v" texture coordinates and "f" faces
 * of three or more "position/uv" corners, which are split into triangles around their first corner.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace SolteDor;

internal static class Assets
{
    /// <summary>
    /// The assets folder; Plugin.Awake sets it from the DLL's location before any piece is built.
    /// </summary>
    internal static string Dir = "";

    internal static Mesh? LoadMesh(string name) => LoadMesh(name, 1f);

    /// <summary>
    /// The mesh in Dir/name.obj with every position multiplied by scale, or null when the file is
    /// missing or holds no face.
    /// </summary>
    internal static Mesh? LoadMesh(string name, float scale)
    {
        string path = Path.Combine(Dir, name + ".obj");
        if (!File.Exists(path)) { return null; }

        List<Vector3> positions = [];
        List<Vector2> uvs = [];
        List<Vector3> vertices = [];
        List<Vector2> vertexUvs = [];
        List<int> triangles = [];
        // One vertex per distinct position and uv pair.
        Dictionary<(int, int), int> corners = [];
        foreach (string line in File.ReadLines(path))
        {
            string[] part = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (part.Length == 0) { continue; }
            switch (part[0])
            {
                case "v":
                    positions.Add(new Vector3(Number(part[1]), Number(part[2]), Number(part[3])) * scale);
                    break;
                case "vt":
                    uvs.Add(new Vector2(Number(part[1]), Number(part[2])));
                    break;
                case "f":
                    List<int> face = [];
                    for (int i = 1; i < part.Length; i++)
                    {
                        string[] index = part[i].Split('/');
                        int p = Index(index[0], positions.Count);
                        int t = index.Length > 1 && index[1].Length > 0 ? Index(index[1], uvs.Count) : -1;
                        if (!corners.TryGetValue((p, t), out int vertex))
                        {
                            vertex = vertices.Count;
                            corners[(p, t)] = vertex;
                            vertices.Add(positions[p]);
                            vertexUvs.Add(t >= 0 ? uvs[t] : Vector2.zero);
                        }
                        face.Add(vertex);
                    }
                    for (int i = 1; i + 1 < face.Count; i++) { triangles.AddRange([face[0], face[i], face[i + 1]]); }
                    break;
            }
        }
        if (triangles.Count == 0) { return null; }

        Mesh mesh = new() { name = name, vertices = vertices.ToArray(), uv = vertexUvs.ToArray(), triangles = triangles.ToArray() };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // OBJ counts from 1, and a negative index counts back from the last one read.
    static int Index(string text, int count)
    {
        int i = int.Parse(text, CultureInfo.InvariantCulture);
        return i < 0 ? count + i : i - 1;
    }
}
