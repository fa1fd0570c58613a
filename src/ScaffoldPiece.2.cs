using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace SolteDor
{
    /// <summary>
    /// Builds the scaffold from a copy of the game's stepladder. The ladder stays, and a 2 × 2 × 2
    /// m frame of beams, a deck and eight corner snap points are added. Then everything is shifted
    /// by Origin.
    /// </summary>
    internal static class ScaffoldPiece
    {
        internal const string Name = "SolteDor_Scaffold";
        // The frame's meshes are copies of game pieces: the wooden pole for
        // posts and rails, and the high-detail mesh of the wood floor for the deck.
        private const float Post = 0.14f;
        /// <summary>
        /// Rail is also the thickness of the deck's walking collider.
        /// </summary>
        private const float Rail = 0.1f;
        private const float TopBeam = 0.08f;
        /// <summary>
        /// Added to every child at the end. The ladder parts have already moved −0.5 m on their
        /// own, so the ladder moves 1 m along −x in all and the frame moves 0.5 m.
        /// </summary>
        internal static readonly Vector3 Origin = new Vector3(-0.5f, 0f, 0f);
        /// <summary>
        /// These are the x and z of the posts. At 0.93, plus half of the 0.14 m post, the outer
        /// face lands on the 1 m edge. The fourth post, at x 0.07, has its face on x 0, the edge of
        /// the deck half. The corner at (−0.93, 0.93) has no post.
        /// </summary>
        internal static readonly Vector2[] PostSpots =
        {
            new Vector2(0.93f, 0.93f), new Vector2(0.93f, -0.93f),
            new Vector2(-0.93f, -0.93f), new Vector2(0.07f, 0.93f)
        };

        internal static void Create()
        {
            var config = new PieceConfig();
            config.Name = "$piece_soltedor_scaffold";
            config.Description = "$piece_soltedor_scaffold_description";
            config.PieceTable = "Hammer";
            config.Category = "Furniture";
            config.CraftingStation = "piece_workbench";
            // Four wood, nothing extra per level, refunded when the piece is removed.
            config.Requirements = new[]
            {
                new RequirementConfig("Wood", 4, 0, true)
            };
            var piece = new CustomPiece(Name, "wood_stepladder", config);
            var prefab = piece.PiecePrefab;
            // Without the game's stepladder there is nothing to copy, and the piece is not added.
            if (!prefab)
            {
                Debug.LogWarning(Plugin.Tag + " wood_stepladder not found; no scaffold.");
                return;
            }
            int parts = 0;
            // Copied to a list first because children are destroyed inside the loop. The
            // stepladder's own snap points are removed, so only the corner points added below
            // remain.
            foreach (var child in prefab.transform.Cast<Transform>().ToList())
            {
                if (child.name.StartsWith("$hud_snappoint"))
                {
                    Object.DestroyImmediate(child.gameObject);
                    continue;
                }
                child.localPosition += new Vector3(-0.5f, 0f, 0f);
                parts++;
            }
            // Meshes and materials are borrowed from the game's pole and floor by child path. A
            // path that isn't found leaves them null.
            var pole = Jotunn.Managers.PrefabManager.Instance.GetPrefab("wood_pole2");
            var post = pole ? pole.transform.Find("New") : null;
            var postMesh = post
                ? post.GetComponent<MeshFilter>()?.sharedMesh : null;
            var postWood = post
                ? post.GetComponent<MeshRenderer>()?.sharedMaterial : null;
            var deck = Jotunn.Managers.PrefabManager.Instance.GetPrefab("wood_floor");
            var plank = deck ? deck.transform.Find("New/_Combined Mesh [high]") : null;
            var plankMesh = plank
                ? plank.GetComponent<MeshFilter>()?.sharedMesh : null;
            var plankWood = plank
                ? plank.GetComponent<MeshRenderer>()?.sharedMaterial : null;
            // Missing parts are only logged. The beams still get colliders and the deck still gets
            // its walking box, just with nothing visible.
            if (!postMesh || !postWood || !plankMesh || !plankWood)
            {
                Debug.LogWarning(Plugin.Tag + " Scaffold parts missing: pole mesh "
                    + (postMesh != null) + ", pole wood " + (postWood != null)
                    + ", deck mesh " + (plankMesh != null) + ", deck wood "
                    + (plankWood != null) + ".");
            }
            // Every new object takes the prefab's layer, so it collides and is hit like the rest
            // of the piece.
            int layer = prefab.layer;
            var frame = new GameObject("frame");
            frame.transform.SetParent(prefab.transform, false);
            frame.layer = layer;
            var renderers = new List<Renderer>();
            foreach (var spot in PostSpots)
            {
                // Turned 90° about z, the pole stands upright: 2 m long and centred at 1 m, each
                // post runs from the ground to 2 m. A null from Beam is still added, so the names
                // keep counting.
                renderers.Add(Beam(frame, "post_" + renderers.Count, postMesh, postWood,
                    new Vector3(spot.x, 1f, spot.y),
                    Quaternion.Euler(0f, 0f, 90f), new Vector3(2f, Post, Post)));
            }
            const float E = 0.93f;
            renderers.Add(Beam(frame, "rail_back", postMesh, postWood,
                new Vector3(0f, 1f, -E), Quaternion.identity, new Vector3(2f, Rail, Rail)));
            renderers.Add(Beam(frame, "rail_side", postMesh, postWood,
                new Vector3(E, 1f, 0f), Quaternion.Euler(0f, 90f, 0f),
                new Vector3(2f, Rail, Rail)));
            renderers.Add(Beam(frame, "rail_front", postMesh, postWood,
                new Vector3(0.5f, 1f, E), Quaternion.identity,
                new Vector3(1f, Rail, Rail)));
            // The top beams sit 0.96 out with 0.08 depth, so their outer face is flush at 1 m. At
            // 1.92 m they run just under the deck top.
            const float Y = 0.96f;
            renderers.Add(Beam(frame, "top_back", postMesh, postWood,
                new Vector3(0f, 1.92f, -Y), Quaternion.identity, new Vector3(2f, Rail, TopBeam)));
            renderers.Add(Beam(frame, "top_deck_side", postMesh, postWood,
                new Vector3(Y, 1.92f, 0f), Quaternion.Euler(0f, 90f, 0f),
                new Vector3(2f, Rail, TopBeam)));
            renderers.Add(Beam(frame, "top_front", postMesh, postWood,
                new Vector3(0.5f, 1.92f, Y), Quaternion.identity,
                new Vector3(1f, Rail, TopBeam)));
            // Centred at x 0.04, it spans 0 to 0.08 under the inner edge of the deck half.
            renderers.Add(Beam(frame, "top_middle", postMesh, postWood,
                new Vector3(0.04f, 1.92f, 0f), Quaternion.Euler(0f, 90f, 0f),
                new Vector3(2f, Rail, TopBeam)));
            // The guard posts are 1 m tall and centred at 2.55 m, so they run from the 2.05 m deck
            // top up to 3.05 m.
            for (int i = 0; i < PostSpots.Length; i++)
            {
                renderers.Add(Beam(frame, "guard_post_" + i, postMesh, postWood,
                    new Vector3(PostSpots[i].x, 2.55f, PostSpots[i].y),
                    Quaternion.Euler(0f, 0f, 90f), new Vector3(1f, Post, Post)));
            }
            renderers.Add(Beam(
                frame, "guard_back", postMesh, postWood, new Vector3(0f, 3f, -E),
                Quaternion.identity, new Vector3(2f, Rail, Rail)));
            renderers.Add(Beam(frame, "guard_side", postMesh, postWood,
                new Vector3(E, 3f, 0f), Quaternion.Euler(0f, 90f, 0f),
                new Vector3(2f, Rail, Rail)));
            renderers.Add(Beam(frame, "guard_front", postMesh, postWood,
                new Vector3(0.5f, 3f, E), Quaternion.identity,
                new Vector3(1f, Rail, Rail)));
            // The floor mesh is halved to 1 m in x and centred at x 0.5 over the deck half. It is
            // raised so its top sits at 2.05 m.
            if (plankMesh)
            {
                var deckBounds = plankMesh.bounds;
                var deckPlank = new GameObject("deck");
                deckPlank.layer = layer;
                deckPlank.transform.SetParent(frame.transform, false);
                deckPlank.transform.localScale = new Vector3(0.5f, 1f, 1f);
                deckPlank.transform.localPosition = new Vector3(
                    0.5f - 0.5f * deckBounds.center.x,
                    2.05f - deckBounds.max.y,
                    -deckBounds.center.z);
                deckPlank.AddComponent<MeshFilter>().sharedMesh = plankMesh;
                var plankRenderer = deckPlank.AddComponent<MeshRenderer>();
                plankRenderer.sharedMaterial = plankWood;
                renderers.Add(plankRenderer);
            }
            // Built even without the floor mesh. At 2 m with 0.1 m height, its top is at 2.05 m,
            // level with the plank top.
            var walk = new GameObject("deck_collider");
            walk.layer = layer;
            walk.transform.SetParent(frame.transform, false);
            walk.transform.localPosition = new Vector3(0.5f, 2f, 0f);
            walk.AddComponent<BoxCollider>().size = new Vector3(1f, Rail, 2f);
            // There is a single LOD level, so the frame is culled once it fills under 1.5% of the
            // screen height. Nulls from missing meshes are left out.
            var lod = frame.AddComponent<LODGroup>();
            lod.SetLODs(new[]
            {
                new LOD(0.015f, renderers.Where(x => x != null).ToArray())
            });
            lod.RecalculateBounds();
            // Eight inactive snap points sit at the corners of the 2 m cube, top and bottom. They
            // are tagged like the game's own, so frames stack and line up at their corners.
            foreach (float y in new[] { 0f, 2f })
            {
                foreach (float x in new[] { -1f, 1f })
                {
                    foreach (float z in new[] { -1f, 1f })
                    {
                        var point = new GameObject("$hud_snappoint_corner");
                        point.transform.SetParent(prefab.transform, false);
                        point.transform.localPosition = new Vector3(x, y, z);
                        point.tag = "snappoint";
                        point.SetActive(false);
                    }
                }
            }
            // This runs last so the frame, the snap points and the ladder all move together.
            foreach (Transform child in prefab.transform)
            {
                child.localPosition += Origin;
            }
            var wear = prefab.GetComponent<WearNTear>();
            if (wear)
            {
                wear.m_noSupportWear = false;
                wear.m_noRoofWear = false;
                wear.m_supports = false;
            }
            prefab.AddComponent<Steady>();
            prefab.AddComponent<ScaffoldMark>();
            var basePiece = prefab.GetComponent<Piece>();
            if (basePiece)
            {
                Plugin.Debug("Scaffold: the stepladder's noClipping was " +
                    basePiece.m_noClipping + ", now off");
            }
            if (basePiece) basePiece.m_noClipping = false;
            // If no icon is rendered, the copied stepladder icon stays.
            var icon = PieceIcons.FromRenderers(Name, prefab,
                Quaternion.Euler(18f, 35f, 0f));
            if (icon && basePiece)
            {
                basePiece.m_icon = icon;
            }
            // Registered only after the prefab is complete.
            PieceManager.Instance.AddPiece(piece);
            Plugin.Debug("Scaffold piece " + Name + " (wood_stepladder copy, "
                + parts + " ladder parts moved, layer " + layer + ", icon "
                + (icon != null) + ", Wood x4 at the workbench)");
        }

        /// <summary>
        /// The collider is added before any mesh, at its default unit size, so the scale alone sets
        /// its extent: a post's box is 2 × 0.14 × 0.14 m. With no mesh, the beam keeps its collider
        /// and returns null.
        /// </summary>
        private static Renderer Beam(GameObject parent, string name, Mesh mesh,
            Material material, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var beam = new GameObject(name);
            beam.layer = parent.layer;
            beam.transform.SetParent(parent.transform, false);
            beam.transform.localPosition = position;
            beam.transform.localRotation = rotation;
            beam.transform.localScale = scale;
            beam.AddComponent<BoxCollider>();
            if (!mesh) return null;
            beam.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = beam.AddComponent<MeshRenderer>();
            if (material) renderer.sharedMaterial = material;
            return renderer;
        }
    }
}
