using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor
{
    /// <summary>
    /// The icons the swags show in the place menu, rendered from meshes built for them.
    /// </summary>
    static class SwagIcons
    {
        /// <summary>The wrapped rope: a coil with a short tail dropping away from its top.</summary>
        internal static Sprite Rope()
        {
            if (GUIManager.IsHeadless() || !SwagPieces.Rope)
            {
                return null;
            }

            // 140 steps over 3.5 turns is 40 steps per turn. At radius 0.14 and a rise of 0.05 per
            // turn, the top sits at 0.175.
            const int steps = 140;
            const float turns = 3.5f;
            List<Vector3> points = new List<Vector3>();
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                float angle = t * turns * Mathf.PI * 2f;
                points.Add(new Vector3(Mathf.Cos(angle) * 0.14f, t * turns * 0.05f, Mathf.Sin(angle) * 0.14f));
            }

            // the tail leaves the last turn and falls back to the base
            Vector3 last = points[points.Count - 1];
            // The last segment's direction, so the tail leaves along the coil.
            Vector3 along = (last - points[points.Count - 2]).normalized;
            for (int i = 1; i <= 12; i++)
            {
                float t = i / 12f;
                // The drop grows to the coil's full height at t = 1, so the tail ends near the
                // base.
                points.Add(last + along * (0.16f * t) + Vector3.down * (last.y * t * t));
            }

            // Evenly resampled at 0.02 before the tube is built.
            Mesh mesh = Swag.Tube(Swag.Resample(points, 0.02f), 12, true, 0.028f);
            return Draw("SolteDor_SwagRope", mesh, SwagPieces.Rope, Quaternion.Euler(50f, 0f, 0f));
        }

        /// <summary>One link on its own, tilted enough to show both of its rims.</summary>
        internal static Sprite Chain(int kind)
        {
            if (GUIManager.IsHeadless() || !SwagPieces.LinkMetal[kind])
            {
                return null;
            }

            List<Vector3> points = new List<Vector3>();
            points.Add(Vector3.zero);
            points.Add(new Vector3(0f, 0.5f, 0f));
            Mesh mesh = Swag.LinkMesh(points, kind == 3);
            return Draw("SolteDor_SwagChain" + kind, mesh, SwagPieces.LinkMetal[kind],
                Quaternion.Euler(0f, 0f, -40f) * Quaternion.Euler(0f, 45f, 0f));
        }

        static Sprite Draw(string name, Mesh mesh, Material material, Quaternion rotation)
        {
            GameObject go = null;
            try
            {
                go = new GameObject(name + "_icon");
                // Far below the world, so the temporary object stays out of sight while it exists.
                go.transform.position = new Vector3(0f, -5000f, 0f);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = material;

                Sprite sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
                {
                    Rotation = rotation,
                    Width = 256,
                    Height = 256,
                    UseCache = false
                });
                // Returning null leaves the caller to supply another icon.
                if (sprite == null || sprite.texture == null)
                {
                    Debug.LogWarning("[SolteDor] Icon " + name + " not drawn; using a borrowed one.");
                    return null;
                }

                int size = 128;
                Texture2D icon = new Texture2D(size, size, TextureFormat.RGBA32, false);
                // Fitted must return exactly 128 × 128 colours. Any other count makes SetPixels
                // throw, and the catch turns that into null.
                icon.SetPixels(MannequinIcons.Fitted(sprite.texture));
                icon.Apply();
                Sprite result = Sprite.Create(icon, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
                result.name = name + "_icon";
                return result;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[SolteDor] Icon " + name + " not drawn: " + e.Message);
                return null;
            }
            finally
            {
                // Runs on every path, including exceptions, so no temporary object is left behind.
                if (go != null)
                {
                    Object.DestroyImmediate(go);
                }
            }
        }
    }
}
