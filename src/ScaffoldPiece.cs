/*
 * Builds the scaffold piece once by cloning the stepladder prefab through Jotunn and stripping its
 * snap points. It then adds a frame of pole-mesh beams with box colliders, a floor-plank deck with
 * its own collider, one LOD level and eight corner snap points. Meshes and materials are taken
 * from the pole and floor prefabs; if any is missing, a warning is logged and creation goes on.
 * Once the parts are added, every child is shifted by Origin and wear and clipping settings are
 * changed. Two components and an icon are added before the piece is registered.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor
{
    /// <summary>
    /// A standing platform on wooden poles, built from a copy of the stepladder:
    /// four posts with a rail at 1 m, a deck of floor planks at about 2 m on
    /// header beams, and a guard rail at 3 m. Corner snap points sit at the foot
    /// and at deck height.
    /// </summary>
    internal static class ScaffoldPiece
    {
        internal const string Name = "SolteDor_Scaffold";

        /// <summary>
        /// Added to the copied ladder parts in the first pass, and later to every child of the
        /// prefab.
        /// </summary>
        internal static readonly Vector3 Origin = new Vector3(-0.5f, 0f, 0f);

        // Where the four posts stand, as (x, z).
        internal static readonly Vector2[] PostSpots = new[]
        {
            new Vector2(0.93f, 0.93f), new Vector2(0.93f, -0.93f),
            new Vector2(-0.93f, -0.93f), new Vector2(0.07f, 0.93f),
        };
        /// <summary>
        /// Post and rail thicknesses, used as the Beam scale on the two cross axes.
        /// </summary>
        const float Post = 0.14f;
        const float Rail = 0.1f;
        const float TopBeam = 0.08f;

        internal static void Create()
        {
            var config = new PieceConfig
            {
                Name = "$piece_soltedor_scaffold",
                Description = "$piece_soltedor_scaffold_description",
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("Wood", 4, 0, true) },
            };
            // Jotunn clones the named vanilla prefab; when the prefab is absent, the check below
            // returns before anything is registered.
            var custom = new CustomPiece(Name, "wood_stepladder", config);
            var go = custom.PiecePrefab;
            if (!go) { Debug.LogWarning("[SolteDor] wood_stepladder not found; no scaffold."); return; }
            // Drop the ladder's snap points and shift its other parts by the origin.
            var built = go.transform;
            var marks = 0;
            // ToList takes the children first, because destroying them while enumerating the
            // transform would change it. Every part that stays is counted in marks and shifted.
            foreach (Transform child in built.Cast<Transform>().ToList())
            {
                if (child.name.StartsWith("$hud_snappoint"))
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                else
                { child.localPosition += Origin; marks++; }
            }

            var pole = PrefabManager.Instance.GetPrefab("wood_pole2");
            // The mesh and material come from the child named "New"; the ?. chains leave them null
            // when a part is absent.
            var poleMesh = pole ? pole.transform.Find("New")?.GetComponent<MeshFilter>()?.sharedMesh : null;
            var poleWood = pole ? pole.transform.Find("New")?.GetComponent<MeshRenderer>()?.sharedMaterial : null;
            var deckPiece = PrefabManager.Instance.GetPrefab("wood_floor");
            var deckPlank = deckPiece ? deckPiece.transform.Find("New/_Combined Mesh [high]") : null;
            var deckMesh = deckPlank ? deckPlank.GetComponent<MeshFilter>()?.sharedMesh : null;
            var deckWood = deckPlank ? deckPlank.GetComponent<MeshRenderer>()?.sharedMaterial : null;
            // Missing parts are only logged: Beam still builds colliders without a mesh, and the
            // deck renderer is skipped.
            if (!poleMesh || !poleWood || !deckMesh || !deckWood)
                Debug.LogWarning($"[SolteDor] Scaffold parts missing: pole mesh {poleMesh != null}, pole wood {poleWood != null}, deck mesh {deckMesh != null}, deck wood {deckWood != null}.");
            var layer = built.gameObject.layer;
            var frame = new GameObject("frame");
            frame.transform.SetParent(built, false);
            // The frame and its parts take the ladder's layer.
            frame.layer = layer;
            var beams = new System.Collections.Generic.List<Renderer>();
            for (var i = 0; i < PostSpots.Length; i++)
                beams.Add(Beam(frame, $"post_{i}", poleMesh, poleWood,
                    new Vector3(PostSpots[i].x, 1f, PostSpots[i].y), Quaternion.Euler(0, 0, 90), new Vector3(2f, Post, Post)));
            const float Corner = 0.93f;
            // The back and side rails run a length of 2; the front rail is 1 long at x 0.5,
            // between the front posts at x 0.07 and 0.93.
            beams.Add(Beam(frame, "rail_back", poleMesh, poleWood,
                new Vector3(0f, 1f, -Corner), Quaternion.identity, new Vector3(2f, Rail, Rail)));
            beams.Add(Beam(frame, "rail_side", poleMesh, poleWood,
                new Vector3(Corner, 1f, 0f), Quaternion.Euler(0, 90, 0), new Vector3(2f, Rail, Rail)));
            beams.Add(Beam(frame, "rail_front", poleMesh, poleWood,
                new Vector3(0.5f, 1f, Corner), Quaternion.identity, new Vector3(1f, Rail, Rail)));
            // Header beams under the deck.
            const float Top = 0.96f;
            beams.Add(Beam(frame, "top_back", poleMesh, poleWood,
                new Vector3(0f, 1.92f, -Top), Quaternion.identity, new Vector3(2f, Rail, TopBeam)));
            beams.Add(Beam(frame, "top_deck_side", poleMesh, poleWood,
                new Vector3(Top, 1.92f, 0f), Quaternion.Euler(0, 90, 0), new Vector3(2f, Rail, TopBeam)));
            beams.Add(Beam(frame, "top_front", poleMesh, poleWood,
                new Vector3(0.5f, 1.92f, Top), Quaternion.identity, new Vector3(1f, Rail, TopBeam)));
            beams.Add(Beam(frame, "top_middle", poleMesh, poleWood,
                new Vector3(0.04f, 1.92f, 0f), Quaternion.Euler(0, 90, 0), new Vector3(2f, Rail, TopBeam)));
            for (var i = 0; i < PostSpots.Length; i++)
                beams.Add(Beam(frame, $"guard_post_{i}", poleMesh, poleWood,
                    new Vector3(PostSpots[i].x, 2.55f, PostSpots[i].y), Quaternion.Euler(0, 0, 90), new Vector3(1f, Post, Post)));
            beams.Add(Beam(frame, "guard_back", poleMesh, poleWood,
                new Vector3(0f, 3f, -Corner), Quaternion.identity, new Vector3(2f, Rail, Rail)));
            beams.Add(Beam(frame, "guard_side", poleMesh, poleWood,
                new Vector3(Corner, 3f, 0f), Quaternion.Euler(0, 90, 0), new Vector3(2f, Rail, Rail)));
            beams.Add(Beam(frame, "guard_front", poleMesh, poleWood,
                new Vector3(0.5f, 3f, Corner), Quaternion.identity, new Vector3(1f, Rail, Rail)));
            if (deckMesh)
            {
                var bounds = deckMesh.bounds;
                var deck = new GameObject("deck") { layer = layer };
                deck.transform.SetParent(frame.transform, false);
                // The floor mesh at half width, its top at 2.05.
                deck.transform.localScale = new Vector3(0.5f, 1f, 1f);
                // x is scaled by 0.5, so the mesh centre lands at 0.5 * center.x, and adding 0.5
                // minus that puts it at x 0.5. The y scale is 1, so subtracting bounds.max.y sets
                // the top at 2.05; -center.z centres the deck on z.
                deck.transform.localPosition = new Vector3(0.5f - 0.5f * bounds.center.x, 2.05f - bounds.max.y, -bounds.center.z);
                deck.AddComponent<MeshFilter>().sharedMesh = deckMesh;
                var deckRenderer = deck.AddComponent<MeshRenderer>();
                deckRenderer.sharedMaterial = deckWood;
                beams.Add(deckRenderer);
            }
            var deckHold = new GameObject("deck_collider") { layer = layer };
            deckHold.transform.SetParent(frame.transform, false);
            deckHold.transform.localPosition = new Vector3(0.5f, 2f, 0f);
            // Centred at y 2 and 0.1 thick, so its top is at 2.05, level with the deck mesh. It
            // covers x 0 to 1 and z -1 to 1, and it is built even without the deck mesh.
            deckHold.AddComponent<BoxCollider>().size = new Vector3(1f, Rail, 2f);
            // One LOD holding every beam and the deck.
            var lod = frame.AddComponent<LODGroup>();
            // A single level: below 0.015 relative screen height the whole frame is culled. Null
            // entries from a missing mesh are removed.
            lod.SetLODs(new[] { new LOD(0.015f, beams.Where(x => x != null).ToArray()) });
            lod.RecalculateBounds();

            // Corner snap points at the foot and at deck height.
            foreach (var y in new[] { 0f, 2f })
                foreach (var x in new[] { -1f, 1f })
                    foreach (var z in new[] { -1f, 1f })
                    {
                        // Eight marks, at x and z ±1 and y 0 and 2, each inactive and tagged
                        // "snappoint".
                        var mark = new GameObject("$hud_snappoint_corner");
                        mark.transform.SetParent(go.transform, false);
                        mark.transform.localPosition = new Vector3(x, y, z);
                        mark.tag = "snappoint";
                        mark.SetActive(false);
                    }
            // Shifts every current child, the ladder parts, the frame and the new marks, so the
            // corners end at x -1.5 and 0.5.
            foreach (Transform child in go.transform)
                child.localPosition += Origin;

            var wnt = go.GetComponent<WearNTear>();
            if (wnt)
            {
                wnt.m_noSupportWear = false;
                wnt.m_noRoofWear = false;
                wnt.m_supports = false;
            }
            go.AddComponent<Steady>();
            go.AddComponent<ScaffoldMark>();
            var piece = go.GetComponent<Piece>();
            if (piece)
                Plugin.Debug($"Scaffold: the stepladder's noClipping was {piece.m_noClipping}, now off");
            // The copy checks clipping again; the previous value is logged first.
            if (piece) piece.m_noClipping = false;
            // The icon is rendered at 18° pitch and 35° yaw, and kept only if one comes back and a
            // Piece exists.
            var icon = PieceIcons.FromRenderers(Name, go, Quaternion.Euler(18f, 35f, 0f));
            if (icon && piece) piece.m_icon = icon;
            PieceManager.Instance.AddPiece(custom);
            Plugin.Debug($"Scaffold piece {Name} (wood_stepladder copy, {marks} ladder parts moved, layer {layer}, icon {icon != null}, Wood x4 at the workbench)");
        }

        static Renderer Beam(GameObject parent, string name, Mesh mesh, Material material, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var part = new GameObject(name);
            part.layer = parent.layer;
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = position;
            part.transform.localRotation = rotation;
            part.transform.localScale = scale;
            // The BoxCollider is added before any mesh, so it takes Unity's default unit box.
            // After scaling it matches the scale; a post, for example, is 2 by 0.14 by 0.14.
            part.AddComponent<BoxCollider>();
            if (!mesh) return null; // the mesh is missing, Create logged which
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            // Without a material the renderer keeps Unity's default.
            if (material) renderer.sharedMaterial = material;
            return renderer;
        }
    }
}
