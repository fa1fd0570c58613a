/*
 * Builds the Valgrind pillar and portcullis section as hammer pieces at the Stonecutter, with the
 * lintel made by SwagPieces between the two. Each starts as a clone of the game's stone_wall_4x2
 * with its children and root colliders stripped. It then gets one "New" body for every wear state,
 * and its box colliders, meshes and inactive snap points are added as child objects. The pillar
 * carries two levers and a ValgrindLever; the section has a low and a high kinematic leaf and a
 * Valgrind holding the game's metal gate sounds. GameStone caches the game's stone block on first
 * success and merges scaled copies into one mesh.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor;

internal static class PortcullisPiece
{
    /// <summary>
    /// Prefab names for the portcullis section, the pillar and the lintel.
    /// </summary>
    internal const string Name = "SolteDor_Valgrind";
    internal const string PillarName = "SolteDor_ValgrindPillar";
    internal const string SpanName = "SolteDor_ValgrindSpan";

    /// <summary>
    /// The pillar is a 1 × 4 × 1 m box. Its collider and its eight corner snap points are both
    /// built from these three values.
    /// </summary>
    internal const float PillarW = 1f;
    internal const float PillarH = 4f;
    internal const float PillarD = 1f;
    internal const float BlockH = 2f;
    internal const float BlockD = 1f;

    internal const float SectionW = 2f;   // one section, and the spacing between pillars
    /// <summary>
    /// The section's top snap points sit at this height and its centre of mass at half of it. It
    /// equals PillarH, so a row of sections snaps level with the pillars' tops.
    /// </summary>
    internal const float PassHeight = 4f;
    internal const float Height = 6f;
    internal const float FrontFace = 0.5f;

    /// <summary>
    /// Width of the collider over the top of the section; it equals SectionW, so the collider spans
    /// the whole section.
    /// </summary>
    internal const float GateWidth = 2f;
    internal const float LeafDepth = 0.13f;
    /// <summary>
    /// Both the high leaf's starting height and its own height. The low leaf uses LowTop instead.
    /// </summary>
    internal const float LeafHeight = 2.02f;

    /// <summary>
    /// Depth offsets of the two leaves. With LeafDepth 0.13, the low leaf's collider spans z 0.19
    /// to 0.32 and the high one's 0.33 to 0.46, so the two leaves sit in separate planes 0.01
    /// apart.
    /// </summary>
    internal const float HighZ = 0.395f;
    internal const float LowZ = 0.25500003f;
    /// <summary>
    /// The numbers relate by plain arithmetic: HighRest equals LeafHeight, LowTravel equals
    /// RaisedBottom, and HighTravel is RaisedBottom minus HighRest (3.95 − 2.02 = 1.93).
    /// </summary>
    internal const float HighRest = LeafHeight;
    internal const float RaisedBottom = 3.9499998f;

    /// <summary>
    /// The low leaf's height. Its top at 2.014 stays 0.006 below the high leaf's base at LeafHeight
    /// 2.02.
    /// </summary>
    internal const float LowTop = 2.014f;

    internal const float LowTravel = RaisedBottom;
    internal const float HighTravel = RaisedBottom - HighRest;

    /// <summary>
    /// Lever height and its offset from the pillar's centre; the back lever uses −LeverZ.
    /// </summary>
    internal const float LeverY = 1.84f;
    internal const float LeverZ = 0.24000001f;

    /// <summary>
    /// Lever angles given to ValgrindLever.Turn. Both handles are built at LeverUp.
    /// </summary>
    internal const float LeverUp = -35f;
    internal const float LeverDown = 35f;
    internal const float PillarTone = 1f;

    internal const float BlockTone = 1f;
    /// <summary>
    /// Tones are passed as PieceLook's second argument when the leaf materials are made.
    /// </summary>
    internal const float LowTone = 0.9f;
    internal const float HighTone = 1.05f; // lighter, so the two read apart

    internal const float SlitW = 0.1f;
    internal const float SlitBack = 0.2f;

    // the game's own stone block (stone_wall_1x1), pulled once and reused for every block
    static Mesh? s_stoneMesh;
    /// <summary>
    /// Materials of the cached source renderer, one per submesh of s_stoneMesh.
    /// </summary>
    static Material[]? s_stoneMaterials;
    static Matrix4x4 s_stoneToRoot; // the source mesh's space to its prefab root

    internal static void Create()
    {
        // Order of building: pillar, then the lintel through SwagPieces, then the section. Each of
        // the three returns on its own if a game part is missing.
        Pillar();
        SwagPieces.ValgrindLintel();
        Gate();
    }

    // a new stone piece built at the Stonecutter. Returns null if the vanilla part is gone.
    static CustomPiece? Start(string name, string title, RequirementConfig[] cost, out GameObject prefab)
    {
        // Cloned from stone_wall_4x2 into the Hammer's Building tab, needing a Stonecutter. Name
        // and description are the translation keys with "$" in front.
        CustomPiece custom = new(name, "stone_wall_4x2", new()
        {
            Name = "$" + title,
            Description = "$" + title + "_description",
            PieceTable = "Hammer",
            Category = "Building",
            CraftingStation = "piece_stonecutter",
            Requirements = cost
        });
        prefab = custom.PiecePrefab;
        // If the game's wall is missing, a warning is logged and null is returned; Pillar and Gate
        // then return without adding their piece.
        if (!prefab)
        {
            Debug.LogWarning("[SolteDor] stone_wall_4x2 not found; no " + name + ".");
            return null;
        }

        // drop the wall's drawn shapes and colliders; the Piece component stays
        foreach (Transform child in prefab.transform.Cast<Transform>().ToList())
        {
            // The children are copied into a list first, because destroying them while walking the
            // transform would change the sequence being walked. DestroyImmediate removes them at
            // once, so nothing of the wall remains when the new children are added.
            Object.DestroyImmediate(child.gameObject);
        }
        foreach (Collider c in prefab.GetComponents<Collider>())
        {
            // The root's colliders go too; every collider this class adds lives on a child object.
            Object.DestroyImmediate(c);
        }
        Piece? piece = prefab.GetComponent<Piece>();
        if (piece)
        {
            // Comfort is zeroed whatever value the source wall carried.
            piece.m_comfort = 0;
        }
        // Every piece made through Start gets a ShipSteady component.
        prefab.AddComponent<ShipSteady>();

        return custom;
    }

    // the body every state of wear shows
    static GameObject Body(GameObject prefab, float height, WearNTear.MaterialType material = WearNTear.MaterialType.Iron)
    {
        // A single body named "New". WearNTear's new, worn and broken states all point at it, so
        // the look stays the same at any damage. No wet state is kept, and no fragment roots are
        // made. The centre of mass sits at half the given height.
        GameObject body = new("New") { layer = prefab.layer };
        body.transform.SetParent(prefab.transform, false);
        WearNTear? wnt = prefab.GetComponent<WearNTear>();
        if (wnt)
        {
            wnt.m_new = wnt.m_worn = wnt.m_broken = body;
            wnt.m_wet = null;
            wnt.m_fragmentRoots = null;
            wnt.m_autoCreateFragments = false;
            wnt.m_comOffset = new Vector3(0f, height / 2f, 0f);
            wnt.m_materialType = material;
        }
        return body;
    }

    static void Pillar()
    {
        // Costs 12 stone. If Start failed, nothing is built or added.
        CustomPiece? custom = Start(PillarName, "piece_soltedor_valgrind_pillar", new[] { new RequirementConfig("Stone", 12) }, out GameObject prefab);
        if (custom == null) { return; }
        GameObject body = Body(prefab, PillarH, WearNTear.MaterialType.Iron);
        // Centred at half height, so the collider spans from the floor to the pillar's top.
        Collider(body, new Vector3(0f, PillarH / 2f, 0f), new Vector3(PillarW, PillarH, PillarD));
        // Swag.PillarLook supplies the pillar's drawn shape on the body.
        Swag.PillarLook(body);

        // snap points on the pillar box's eight corners
        Box(prefab, PillarW, PillarH, PillarD, 0f);

        // a wall's snap points: its corners at floor and wall top
        Snap(prefab, Vector3.zero);
        // Together with the eight box corners, this makes 14 snap points. The four at x ±0.5, z 0
        // are the middles of the side faces; a section's edge snaps, at x ±1 and z 0, onto one of
        // these.
        Snap(prefab, new Vector3(0f, PillarH, 0f));
        foreach (float x in new float[] { -PillarW / 2f, PillarW / 2f })
        {
            Snap(prefab, new Vector3(x, 0f, 0f));
            Snap(prefab, new Vector3(x, PillarH, 0f));
        }

        // a lever on each face; either throws the whole row
        Handle(prefab, "handle");
        // The back lever is recognised by this exact name inside Handle.
        Handle(prefab, "handle_back");

        // The lever component goes on the pillar root, beside the two handles it turns.
        prefab.AddComponent<ValgrindLever>();
        Icon(prefab);
        PieceManager.Instance.AddPiece(custom);
    }

    static void Gate()
    {
        // Costs 6 fine wood and 3 iron.
        CustomPiece? custom = Start(Name, "piece_soltedor_valgrind",
            new[] { new RequirementConfig("FineWood", 6), new RequirementConfig("Iron", 3) }, out GameObject prefab);
        if (custom == null) { return; }
        Mesh? low = Assets.LoadMesh("valgrind_leaf_low");
        Mesh? high = Assets.LoadMesh("valgrind_leaf_high");
        // If either leaf mesh fails to load, the method returns before AddPiece, so no section is
        // registered.
        if (!low || !high) { return; }

        // Centre of mass at PassHeight / 2 = 2 m.
        GameObject body = Body(prefab, PassHeight);

        // the gate carries nothing built on it
        WearNTear? wnt = prefab.GetComponent<WearNTear>();
        if (wnt)
        {
            // With m_supports off, pieces built on the section get no support from it.
            wnt.m_supports = false;
        }

        // The body's only collider spans y 4.0 to 4.2 and z 0.175 to 0.475. That covers both leaf
        // planes (0.19 to 0.46) across the top of the section.
        Collider(body, new Vector3(0f, 4.1f, 0.32500002f), new Vector3(GateWidth, 0.2f, 0.3f));
        Material? leafMaterial = new PieceLook("valgrind_leaf_low", LowTone, -1f, "ironchest").Material;
        // The low leaf is matched by name inside Leaf, which puts it at y 0 with height LowTop.
        Leaf(prefab, "gate_low", LowZ, low, leafMaterial);
        Leaf(prefab, "gate_high", HighZ, high, new PieceLook("valgrind_leaf_high", HighTone, -1f, "ironchest").Material);

        // Snap points at both edges, at floor and at top: sections 2 m wide join edge to edge, and
        // their edges meet a pillar's side snaps.
        foreach (float x in new float[] { -SectionW / 2f, SectionW / 2f })
        {
            Snap(prefab, new Vector3(x, 0f, 0f));
            Snap(prefab, new Vector3(x, PassHeight, 0f));
        }

        Valgrind gate = prefab.AddComponent<Valgrind>();

        // The gate sounds are the game's own prefabs, looked up by name.
        gate.m_raiseSound = PrefabManager.Instance.GetPrefab("sfx_metalgate_open");
        gate.m_dropSound = PrefabManager.Instance.GetPrefab("sfx_metalgate_close");
        Icon(prefab);
        PieceManager.Instance.AddPiece(custom);
    }

    // one leaf: a kinematic body with its mesh scaled to the section and a box collider of the same size
    static void Leaf(GameObject prefab, string name, float z, Mesh mesh, Material material)
    {
        GameObject leaf = new(name) { layer = prefab.layer };
        leaf.transform.SetParent(prefab.transform, false);
        // Only the exact name "gate_low" stands at y 0; any other leaf starts at LeafHeight, on
        // top of it.
        leaf.transform.localPosition = new Vector3(0f, name == "gate_low" ? 0f : LeafHeight, z);

        // Kinematic and without gravity, so physics never moves the leaf; it moves only when its
        // transform is set from code.
        Rigidbody rb = leaf.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;

        Vector3 size = mesh.bounds.size;
        float height = name == "gate_low" ? LowTop : LeafHeight;
        // wide, tall, deep
        Vector3 scale = new(SectionW / Mathf.Max(0.01f, size.x), height / Mathf.Max(0.01f, mesh.bounds.max.y), LeafDepth / Mathf.Max(0.01f, size.z));
        Model(leaf, "model", mesh, material, Vector3.zero, scale);

        // The collider has the leaf's full size and is centred at half height, so it rises from
        // the leaf's base like the mesh.
        Collider(leaf, new Vector3(0f, height / 2f, 0f), new Vector3(SectionW, height, LeafDepth));
    }

    // a lever on one face of the pillar, with its model and a box collider to press
    static void Handle(GameObject prefab, string name)
    {
        bool back = name == "handle_back";
        GameObject handle = new(name) { layer = prefab.layer };
        handle.transform.SetParent(prefab.transform, false);
        // The back lever is mirrored through the pillar's centre.
        handle.transform.localPosition = new Vector3(0f, LeverY, back ? -LeverZ : LeverZ);
        // ValgrindLever.Turn gives the starting angle for the face the lever is on.
        handle.transform.localRotation = ValgrindLever.Turn(back, LeverUp);

        Mesh? mesh = Assets.LoadMesh("valgrind_lever");
        // Without the mesh, the handle object stays in place but has no model and no collider.
        if (!mesh) { return; }
        GameObject model = new("model") { layer = prefab.layer };
        model.transform.SetParent(handle.transform, false);
        // The model is a child of the handle, so turning the handle swings the model around the
        // handle's origin.
        model.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
        model.transform.localPosition = new Vector3(0f, -0.066f, 0.38f);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = new PieceLook("valgrind_lever", 1f, -1f, "ironchest").Material;
        // The collider's centre is raised 0.066, which cancels the model's −0.066 offset and puts
        // the pressable box at the handle's own height.
        BoxCollider lockCollider = model.AddComponent<BoxCollider>();
        lockCollider.center = new Vector3(0f, 0.066f, 0f);
        lockCollider.size = new Vector3(0.9f, 0.14f, 0.57f);
    }

    static Bounds Block(float x0, float y0, float z0, float x1, float y1, float z1)
    {
        // Builds bounds from two opposite corners, so a box is written as its min and max
        // coordinates.
        Bounds b = new();
        b.SetMinMax(new Vector3(x0, y0, z0), new Vector3(x1, y1, z1));
        return b;
    }

    // The game's own stone block, extracted once, scaled to each box, turned a little and built into one mesh,
    // so there is one mesh renderer per piece however many blocks it has. Returns false if the source has gone.
    static bool GameStone(GameObject body, Bounds[] boxes)
    {
        // Only the first successful call fills the cache. After a failure it stays empty, so a
        // later call tries again.
        if (s_stoneMesh == null)
        {
            GameObject? source = PrefabManager.Instance.GetPrefab("stone_wall_1x1");
            Transform? head = source ? source.transform.Find("New") : null;
            // Searches inactive children too, and takes the rendered mesh with the most vertices
            // under the wall's "New" object.
            MeshFilter? drawn = head ? head.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh && f.GetComponent<MeshRenderer>())
                .OrderByDescending(f => f.sharedMesh!.vertexCount)
                .FirstOrDefault() : null;
            if (drawn == null)
            {
                Plugin.Log.LogWarning("Valgrind: the game's stone_wall_1x1 block wasn't found; using the old stone models.");
                return false;
            }
            s_stoneMesh = drawn.sharedMesh;
            s_stoneMaterials = drawn.GetComponent<MeshRenderer>().sharedMaterials;
            // Maps the found mesh's own space into the wall prefab's root space, so copies can be
            // placed as if taken from the whole prefab.
            s_stoneToRoot = source!.transform.worldToLocalMatrix * drawn.transform.localToWorldMatrix;
            Plugin.Debug($"Valgrind stone: {s_stoneMesh!.name} ({s_stoneMesh.subMeshCount} parts, {s_stoneMaterials!.Length} materials)");
        }

        // The block is treated as a 1 m cube at the origin, so each scale is just the box size: a
        // 1 × 2 × 1 box gives scale (1, 2, 1).
        Bounds unit = new(Vector3.zero, Vector3.one);
        int parts = s_stoneMesh!.subMeshCount;
        CombineInstance[] blocks = new CombineInstance[parts];
        // For each submesh, all boxes are merged into one mesh first. The parts are then joined
        // without merging, so the final mesh keeps one submesh per source part, which lines up
        // with the materials.
        for (int part = 0; part < parts; part++)
        {
            CombineInstance[] instances = new CombineInstance[boxes.Length];
            for (int i = 0; i < boxes.Length; i++)
            {
                Vector3 s = boxes[i].size;
                Vector3 scale = new(
                    s.x / Mathf.Max(unit.size.x, 1e-3f),
                    s.y / Mathf.Max(unit.size.y, 1e-3f),
                    s.z / Mathf.Max(unit.size.z, 1e-3f));
                // The transforms apply from right to left: into root space, recentred, turned,
                // scaled, then moved to the box centre. Bit 0 of the index turns a box 180° about
                // Y and bit 1 turns it 180° about Z. Boxes 0 to 3 therefore get four different
                // facings, repeating from box 4.
                instances[i] = new CombineInstance
                {
                    mesh = s_stoneMesh!,
                    subMeshIndex = part,
                    transform = Matrix4x4.Translate(boxes[i].center)
                        * Matrix4x4.Scale(scale)
                        * Matrix4x4.Rotate(Quaternion.Euler(0f, (i & 1) * 180f, ((i >> 1) & 1) * 180f))
                        * Matrix4x4.Translate(-unit.center)
                        * s_stoneToRoot
                };
            }
            // 32-bit indices let a merged mesh go past 65,535 vertices.
            Mesh single = new() { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            single.CombineMeshes(instances, true, true);
            blocks[part] = new CombineInstance { mesh = single, transform = Matrix4x4.identity };
        }
        Mesh solid = new() { name = "soltedor_valgrind_stone", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        solid.CombineMeshes(blocks, false, false);
        solid.RecalculateBounds();

        GameObject model = new("stone") { layer = body.layer };
        model.transform.SetParent(body.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = solid;
        // Exactly as many materials as the mesh has submeshes.
        model.AddComponent<MeshRenderer>().sharedMaterials = s_stoneMaterials!.Take(parts).ToArray();
        return true;
    }

    // a mesh, placed and scaled under its parent
    static void Model(GameObject parent, string name, Mesh mesh, Material? material, Vector3 at, Vector3 scale)
    {
        GameObject model = new(name) { layer = parent.layer };
        model.transform.SetParent(parent.transform, false);
        model.transform.localPosition = at;
        model.transform.localScale = scale;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        // With no material, the renderer keeps its default one.
        if (material)
        {
            renderer.sharedMaterial = material;
        }
    }

    static void Collider(GameObject parent, Vector3 at, Vector3 size)
    {
        GameObject collider = new("collider") { layer = parent.layer };
        collider.transform.SetParent(parent.transform, false);
        collider.transform.localPosition = at;
        collider.AddComponent<BoxCollider>().size = size;
    }

    // a snap point on each of a box's eight corners
    static void Box(GameObject prefab, float w, float h, float d, float y0)
    {
        foreach (float x in new float[] { -w / 2f, w / 2f })
        {
            foreach (float y in new float[] { y0, y0 + h })
            {
                foreach (float z in new float[] { -d / 2f, d / 2f })
                {
                    Snap(prefab, new Vector3(x, y, z));
                }
            }
        }
    }

    static void Icon(GameObject prefab)
    {
        Piece? piece = prefab.GetComponent<Piece>();
        // Skipped on a headless server or for a prefab without a Piece.
        if (piece == null || GUIManager.IsHeadless()) { return; }
        // Renders the prefab at a fixed 10°, 30° angle. If no sprite comes back, the cloned wall's
        // icon stays in place.
        Sprite? icon = PieceIcons.FromRenderers(prefab.name, prefab, Quaternion.Euler(10f, 30f, 0f));
        if (icon) { piece.m_icon = icon; }
        Plugin.Debug($"Valgrind icon for {prefab.name} {(bool)icon}");
    }

    static void Snap(GameObject prefab, Vector3 at)
    {
        // The game treats objects tagged "snappoint" as snap points. They are left inactive, like
        // the game's own.
        GameObject snap = new("$hud_snappoint_corner");
        snap.transform.SetParent(prefab.transform, false);
        snap.transform.localPosition = at;
        snap.tag = "snappoint";
        snap.SetActive(false);
    }
}
