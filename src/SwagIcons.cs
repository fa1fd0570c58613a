/*
 * Makes icon sprites for the rope and the chain kinds from meshes built by Swag's helpers. Rope
 * and Chain each build a mesh and hand it, with its material, to Draw. Draw puts the mesh on a
 * temporary object, renders it at 256 pixels through Jotunn's RenderManager, fits the result into
 * a 128 pixel sprite and destroys the object. Each returns null when headless, when the material
 * is missing or when drawing fails.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SolteDor;

// Draws the inventory icons of the rope and the chain pieces from their own meshes.
internal static class SwagIcons
{
    internal static Sprite Rope()
    {
        if (Jotunn.Managers.GUIManager.IsHeadless() || !SwagPieces.Rope)
        {
            return null;
        }
        // a coil of three and a half turns with a loose end hanging off it
        List<Vector3> points = new List<Vector3>();
        // 141 points over 3.5 turns at radius 0.14, rising 0.05 per turn, so the coil ends 0.175
        // high.
        int count = 140;
        for (int i = 0; i <= count; i++)
        {
            float t = i / (float)count;
            float a = t * 3.5f * Mathf.PI * 2f;
            points.Add(new Vector3(Mathf.Cos(a) * 0.14f, t * 3.5f * 0.05f, Mathf.Sin(a) * 0.14f));
        }
        Vector3 last = points[points.Count - 1];
        Vector3 along = (last - points[points.Count - 2]).normalized;
        for (int h = 1; h <= 12; h++)
        {
            float t = h / 12f;
            // The tail runs along the last segment for 0.16 m while dropping by last.y times t
            // squared, so the twelfth point reaches height 0, the coil's base.
            points.Add(last + along * (0.16f * t) + Vector3.down * (last.y * t * t));
        }
        Mesh mesh = Swag.Tube(Swag.Resample(points, 0.02f), 12, true, 0.028f);
        return Draw("SolteDor_SwagRope", mesh, SwagPieces.Rope, Quaternion.Euler(50f, 0f, 0f));
    }

    internal static Sprite Chain(int kind)
    {
        if (Jotunn.Managers.GUIManager.IsHeadless() || !SwagPieces.LinkMetal[kind])
        {
            return null;
        }
        // A straight two-point path 0.5 m long; kind 3 sets LinkMesh's flag.
        List<Vector3> points = new List<Vector3> { Vector3.zero, new Vector3(0f, 0.5f, 0f) };
        Mesh mesh = Swag.LinkMesh(points, kind == 3);
        return Draw("SolteDor_SwagChain" + kind, mesh, SwagPieces.LinkMetal[kind],
            Quaternion.Euler(0f, 0f, -40f) * Quaternion.Euler(0f, 45f, 0f));
    }

    private static Sprite Draw(string name, Mesh mesh, Material material, Quaternion rotation)
    {
        GameObject stage = null;
        try
        {
            stage = new GameObject(name + "_icon");
            stage.transform.position = new Vector3(0f, -5000f, 0f);
            stage.AddComponent<MeshFilter>().sharedMesh = mesh;
            stage.AddComponent<MeshRenderer>().sharedMaterial = material;
            Sprite sprite = Jotunn.Managers.RenderManager.Instance.Render(new Jotunn.Managers.RenderManager.RenderRequest(stage)
            {
                Rotation = rotation,
                Width = 256,
                Height = 256,
                UseCache = false
            });
            if (sprite == null || sprite.texture == null)
            {
                Debug.LogWarning("[SolteDor] Icon " + name + " not drawn; using a borrowed one.");
                return null;
            }
            int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // SetPixels needs exactly 128 × 128 colours here, so Fitted must return that many.
            texture.SetPixels(MannequinIcons.Fitted(sprite.texture));
            texture.Apply();
            Sprite icon = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            icon.name = name + "_icon";
            return icon;
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[SolteDor] Icon " + name + " not drawn: " + ex.Message);
            return null;
        }
        finally
        {
            // Runs on every path, including early returns and exceptions.
            if (stage != null)
            {
                Object.DestroyImmediate(stage);
            }
        }
    }
}
