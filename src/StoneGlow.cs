/*
 * Makes carved stones glow: each stone gets an additive-material copy of its own model, pushed
 * slightly outward, and a point light beside it. Both take one hue that keeps cycling. Start
 * builds the shell and light once, and Update then recolours them every frame through Apply. The
 * shell's material, its mesh and the shader lookup are cached in statics, so every stone of the
 * same kind shares one base material and one mesh.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor
{
    // Self-lit carving: a slightly lifted copy of the stone's own model carrying an additive,
    // textured material. Its colour cycles through the hues, and a point light
    // next to the stone takes the same colour.
    internal sealed class StoneGlow : MonoBehaviour
    {
        public string Kind;
        /// <summary>
        /// Keyed by kind; a null value records a kind whose texture file is missing, so Shared
        /// returns null for it without logging again.
        /// </summary>
        private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Mesh> s_meshes = new Dictionary<string, Mesh>();
        private const float TurnSeconds = 12f; // one full hue turn
        private const float Strength = 1.6f;
        private static Shader s_shader; private static bool s_looked;
        private Material m_material; private Light m_light; private float m_phase;

        private const float Lift = 0.012f;

        private void Start()
        {
            // Without a Kind there is no texture to pick, and a headless process draws nothing, so
            // no shell or light is built.
            if (GUIManager.IsHeadless() || string.IsNullOrEmpty(Kind)) return;
            Transform model = transform.Find("New/model");
            MeshFilter src = model ? model.GetComponent<MeshFilter>() : null;
            Material shared = Shared(Kind);
            if (src == null || src.sharedMesh == null || shared == null) return;

            GameObject go = new GameObject("glow") { layer = model.gameObject.layer };
            go.transform.SetParent(model, false);
            // The lift is divided by the model's world Y scale so the world-space offset stays
            // near Lift, and Mathf.Max stops a division by zero. For example, a scale of 2 gives a
            // local lift of 0.006.
            go.AddComponent<MeshFilter>().sharedMesh = WhiteCopy(Kind, src.sharedMesh, Lift / Mathf.Max(.01f, model.lossyScale.y));
            Renderer rend = go.AddComponent<MeshRenderer>();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // The material is copied for each stone, so recolouring one stone in Apply leaves the
            // cached shared material and the other stones unchanged.
            m_material = new Material(shared); rend.sharedMaterial = m_material;

            Bounds b = src.sharedMesh.bounds;
            // The light sits at a fixed fraction of the mesh height; for kinds other than bifrost
            // it is also placed 0.15 beyond the mesh's front face on Z.
            Vector3 local = Kind == "bifrost" ? new Vector3(0, .7278948f * b.size.y, 0)
                                              : new Vector3(0, .6316623f * b.size.y, b.max.z + .15f);
            GameObject light = new GameObject("glow_light"); light.transform.SetParent(model, false);
            light.transform.localPosition = local;
            m_light = light.AddComponent<Light>();
            m_light.type = LightType.Point;
            m_light.range = Kind == "bifrost" ? 2.6f : 1.8f;
            m_light.intensity = .5f; m_light.shadows = LightShadows.None;
            // The phase comes from the world position, so nearby stones show different hues. For
            // example, x = 100 and z = 0 give 1.3, which wraps to 0.3.
            m_phase = Mathf.Repeat(transform.position.x * .013f + transform.position.z * .007f, 1f);
            Apply();
        }

        private void Update() { if (m_material != null) Apply(); }

        // The stone's own material copy goes with the stone.
        private void OnDestroy() { if (m_material != null) Destroy(m_material); }

        private void Apply()
        {
            // The hue moves through one full turn every 12 seconds, starting from this stone's
            // phase. At time 6 with phase 0 the hue is 0.5.
            Color c = Color.HSVToRGB(Mathf.Repeat(Time.time / TurnSeconds + m_phase, 1f), .55f, 1f);
            // Shaders name their tint property differently, so each known property is set only if
            // the shader has it, each at its own strength.
            if (m_material.HasProperty("_TintColor")) m_material.SetColor("_TintColor", c * .8f);
            if (m_material.HasProperty("_Color")) m_material.SetColor("_Color", c * Strength);
            if (m_light != null) m_light.color = c;
        }

        // Copy of the mesh, cached per kind, with every vertex pushed out along its averaged
        // normal by the given lift and all vertex colours set to white.
        private static Mesh WhiteCopy(string kind, Mesh source, float lift)
        {
            // Unity's null check also catches a cached mesh that has since been destroyed, and
            // such a mesh is rebuilt.
            if (s_meshes.TryGetValue(kind, out Mesh cached) && cached != null) return cached;
            Mesh m = Object.Instantiate(source); m.name = source.name + "_glow";
            Vector3[] v = m.vertices; Vector3[] n = m.normals;
            if (n != null && n.Length == v.Length)
            {
                // average the normals of vertices sharing a position so the shell stays closed
                var sum = new Dictionary<Vector3, Vector3>();
                for (int i = 0; i < v.Length; i++)
                {
                    sum.TryGetValue(v[i], out Vector3 s); sum[v[i]] = s + n[i];
                }
                for (int i = 0; i < v.Length; i++)
                {
                    // When the normals at a shared position cancel out, the vertex's own normal is
                    // used instead, so the vertex is still moved.
                    Vector3 d = sum[v[i]]; if (d.sqrMagnitude < 1e-8f) d = n[i];
                    v[i] += d.normalized * lift;
                }
                // The bounds are recalculated because the vertices moved outward.
                m.vertices = v; m.RecalculateBounds();
            }
            Color32[] white = new Color32[m.vertexCount];
            for (int i = 0; i < white.Length; i++) white[i] = new Color32(255, 255, 255, 255);
            m.colors32 = white;
            s_meshes[kind] = m; return m;
        }

        private static Material Shared(string kind)
        {
            if (s_materials.TryGetValue(kind, out Material cached)) return cached;
            Shader shader = Additive();
            if (shader == null) return null;
            string path = System.IO.Path.Combine(Assets.Dir, kind + "_g.png");
            if (!System.IO.File.Exists(path)) { Plugin.Log.LogWarning("Missing " + path); s_materials[kind] = null; return null; }
            // The 2×2 size is only a starting size, because LoadImage resizes the texture to fit
            // the image.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = kind + "_g", wrapMode = TextureWrapMode.Repeat };
            ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path), true); tex.filterMode = FilterMode.Bilinear;
            Material m = new Material(shader) { name = "potato_" + kind + "_glow" }; m.mainTexture = tex;
            // A very large _InvFade makes the soft-particle depth fade almost vanish, so the shell
            // does not dim where it lies close to the stone.
            if (m.HasProperty("_InvFade")) m.SetFloat("_InvFade", 100000f);
            s_materials[kind] = m; return m;
        }

        // Looks up an additive particle shader by name once and remembers the result.
        private static Shader Additive()
        {
            // The flag is set before searching, so a failed lookup is not tried again and null is
            // returned from then on.
            if (s_looked) return s_shader; s_looked = true;
            string[] names = { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive" };
            for (int i = 0; i < names.Length; i++) { s_shader = Shader.Find(names[i]); if (s_shader != null) break; }
            // None found by name: log the loaded particle shaders and take the first one with
            // "additive" in its name.
            if (s_shader == null)
            {
                List<string> loaded = new List<string>();
                foreach (Shader sh in Resources.FindObjectsOfTypeAll<Shader>())
                {
                    if (sh == null) continue;
                    string sn = sh.name.ToLowerInvariant();
                    if (sn.Contains("particle") || sn.Contains("add")) loaded.Add(sh.name);
                    if (s_shader == null && sn.Contains("additive")) s_shader = sh;
                }
                Plugin.Log.LogInfo("Stones: particle shaders loaded: " + string.Join(", ", loaded.ToArray()));
            }
            Plugin.Log.LogInfo("Stones: carving glow shader " + (s_shader != null ? s_shader.name : "none (no glow)"));
            return s_shader;
        }
    }
}
