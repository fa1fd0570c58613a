using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor;

/// <summary>
/// Build-menu pictures of pieces, drawn with Jotunn's RenderManager from a
/// copy of the piece's mesh renderers.
/// </summary>
internal static class PieceIcons
{
    /// <summary>
    /// A clone of everything visible under the root with a mesh renderer and
    /// a mesh, each part carrying its transform relative to the root so the
    /// whole still turns as one. Parts whose objects are inactive below the
    /// root are left out.
    /// </summary>
    internal static Sprite? FromRenderers(string name, GameObject root, Quaternion rotation)
    {
        // Nothing can be rendered on a headless server.
        if (Jotunn.Managers.GUIManager.IsHeadless() || root == null)
        {
            return null;
        }
        // The copy is destroyed in finally, on every path, including after Draw.
        GameObject copy = new GameObject(name + "_icon");
        try
        {
            // Parts are placed relative to the root, so the root's own placement is ignored and
            // only rotation orients the picture.
            Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
            int parts = 0;
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Inactive children are collected, then filtered by their enabled flag and by
                // Shows.
                if (!renderer.enabled || !Shows(renderer.transform, root.transform))
                {
                    continue;
                }
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                Matrix4x4 local = toRoot * renderer.transform.localToWorldMatrix;
                GameObject part = new GameObject("part");
                part.transform.SetParent(copy.transform, false);
                // Column 3 gives the position, columns 2 and 1 the facing, and the column lengths
                // the scale.
                part.transform.localPosition = local.GetColumn(3);
                part.transform.localRotation = Quaternion.LookRotation(local.GetColumn(2), local.GetColumn(1));
                part.transform.localScale = new Vector3(local.GetColumn(0).magnitude, local.GetColumn(1).magnitude, local.GetColumn(2).magnitude);
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                // Materials are shared, not copied.
                part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                parts++;
            }
            Plugin.Debug($"Icon {name}: {parts} meshes");
            // With no parts there is nothing to render, so null comes back.
            return parts > 0 ? Draw(name, copy, rotation) : null;
        }
        finally
        {
            Object.DestroyImmediate(copy);
        }
    }

    /// <summary>False once any gate between the transform and the root is off, so hidden variants stay out of the picture.</summary>
    private static bool Shows(Transform t, Transform root)
    {
        // The root itself isn't checked. A transform outside the root passes once it reaches the
        // top.
        while (t != null && t != root)
        {
            if (!t.gameObject.activeSelf)
            {
                return false;
            }
            t = t.parent;
        }
        return true;
    }

    internal static Sprite? Draw(string name, GameObject go, Quaternion rotation)
    {
        try
        {
            go.transform.position = new Vector3(0f, -5000f, 0f);
            Sprite? drawn = RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
            {
                Rotation = rotation,
                Width = 256,
                Height = 256,
                // Drawn fresh rather than taken from Jotunn's cache.
                UseCache = false
            });
            if (drawn == null || drawn.texture == null)
            {
                Debug.LogWarning($"[SolteDor] Icon {name} not drawn; using a borrowed one.");
                return null;
            }
            // Rendered at 256 and fitted down to 128. Fitted must return exactly 128 × 128 = 16384
            // colours, as SetPixels requires.
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.SetPixels(MannequinIcons.Fitted(drawn.texture));
            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            sprite.name = name + "_icon";
            return sprite;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[SolteDor] Icon {name} not drawn: {e.Message}");
            return null;
        }
    }
}
