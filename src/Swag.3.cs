// Swag: a chain or a rope anchored by both of its ends.
//
// The curve is a sag between the piece's origin and the stored far end. Rope
// is drawn as mesh tubes, chains as flat lines or as link meshes with a flat
// line for the far LOD.
//
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor
{
    public sealed class Swag : MonoBehaviour, IPlaced
    {
        /// <summary>
        /// m_kind also indexes SwagPieces.FlatChain and LinkMetal, and kind 3 gets spiked links.
        /// </summary>
        public int m_kind = 0;          // 0 is rope
        public bool m_links = false;    // draw the chain as link meshes

        /// <summary>
        /// These are the ZDO keys for the far end, in the piece's local space, and for the sag.
        /// </summary>
        internal static readonly int EndKey = "SolteDor_swagEnd".GetStableHashCode();
        internal static readonly int SagKey = "SolteDor_swagSag".GetStableHashCode();
        private static int s_holdMask = 0;

        // Left here by the placement for OnPlaced.
        internal static bool s_pending = false;
        internal static Vector3 s_pendingEnd;
        internal static float s_pendingSag;

        private ZNetView m_nview;
        private WearNTear m_wear;
        private GameObject m_visual;
        private Vector3 m_end;
        private float m_sag = -1f;
        private int m_misses = 0;
        private float m_start;

        private Transform m_lastParent;
        private bool m_parentKnown = false;

        internal Vector3 End { get { return m_end; } }
        internal float Sag { get { return m_sag; } }
        /// <summary>
        /// m_sag starts at -1, which marks that no shape has been built yet.
        /// </summary>
        internal bool Placed { get { return m_nview != null && m_nview.IsValid() && m_sag >= 0f; } }

        private const float LinkLength = 0.12f;
        private const float LinkWidth = 0.07f;
        private const float LinkWire = 0.013f;
        internal const float ChainWidth = 0.12f;      // width of the flat chain line

        // rope: one tube with a twisted radius and the same sag
        private const float RopeRadius = 0.028f;              // 56 mm across
        private const float Twist = 0.14f;
        private const float Spacing = 0.02f;            // 2 cm between ring centres
        private const int RopeSides = 12;
        private const int FarSides = 6;
        private const float FarSpacing = 0.25f;
        internal const float SectionLength = 8f;

        private const float PreviewFull = 16f;        // preview proposal above this distance: the plain line

        private const float SpikeLength = 0.0242f;    // spikes, length 24.2mm, base 6.6mm
        private const float SpikeBase = 0.0066f;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_wear = GetComponent<WearNTear>();
            m_start = Time.time;
            // 0 marks that the mask has not been built yet; it is built once and shared.
            if (s_holdMask == 0)
            {
                s_holdMask = LayerMask.GetMask(
                    "piece", "Default", "static_solid", "Default_small", "terrain", "vehicle");
            }
            ZDO zdo = (m_nview != null) ? m_nview.GetZDO() : null;
            if (zdo == null)
            {
                // Without a ZDO the piece draws a straight 0.3 m drop with no sag until Preview
                // redraws it.
                Preview(new Vector3(0, -0.3f, 0), 0f);
                return;
            }
            Vector3 end = zdo.GetVec3(EndKey, Vector3.zero);
            // A zero vector means no end was stored, so an end at the piece's own origin cannot be
            // kept. 0.15 is the sag used when none was stored.
            if (end != Vector3.zero)
            {
                Build(end, zdo.GetFloat(SagKey, 0.15f), true);
            }
            // The random first delay of 3 to 6 s spreads the checks of many pieces apart. The
            // timer runs even before a shape exists; CheckEnds skips while m_sag is still -1.
            InvokeRepeating("CheckEnds", Random.Range(3f, 6f), 3f);
        }

        public void OnPlaced()
        {
            if (!s_pending || m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            // The flag is cleared first so only one piece takes the stored proposal. The ZDO is
            // written before Build so that Awake can rebuild the same shape from it later.
            s_pending = false;
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(EndKey, s_pendingEnd);
            zdo.Set(SagKey, s_pendingSag);
            Build(s_pendingEnd, s_pendingSag, true);
            Plugin.Debug("Swag " + name + " placed at " + transform.position
                + ", length " + s_pendingEnd.magnitude.ToString("0.00")
                + " m, sag " + s_pendingSag.ToString("0.00"));
        }

        // the same shape, redrawn through the actual proposal
        internal void Preview(Vector3 end, float sag)
        {
            // Rebuild only when the end moved 1 cm or more (0.0001 is 1 cm squared) or the sag
            // changed by 0.001. The first call always builds, since m_visual is still null.
            if (m_visual != null
                && (end - m_end).sqrMagnitude < 0.0001f
                && Mathf.Abs(sag - m_sag) < 0.001f)
            {
                return;
            }
            Build(end, sag, false);
        }

        private void Build(Vector3 end, float sag, bool placed)
        {
            m_end = end;
            m_sag = sag;
            if (m_visual != null)
            {
                Destroy(m_visual);
            }
            m_visual = new GameObject("swag");
            m_visual.transform.SetParent(transform, false);
            // This is set before any child is made, since Section, Line and TubeObject copy the
            // parent's layer. A preview stays on the default layer.
            if (placed)
            {
                m_visual.layer = gameObject.layer;
            }

            Vector3 down = Vector3.down;
            // The coarse curve has two points per metre, 8 to 130, so 10 m gives 20. The fine
            // curves below use eight per metre, 16 to 520, so 10 m gives 80.
            List<Vector3> coarse = Points(Vector3.zero, end, down, sag, Mathf.Clamp(Mathf.CeilToInt(end.magnitude * 2f), 8, 130));
            // A long preview is drawn with the plain line only
            bool far = !placed && end.magnitude > PreviewFull;

            // The headless server builds no visual.
            if (!GUIManager.IsHeadless() && far)
            {
                if (m_kind == 0)
                {
                    TubeObject(m_visual, "rope_far", Tube(Resample(coarse, FarSpacing), FarSides, false, RopeRadius));
                }
                else
                {
                    Line(m_visual, coarse, SwagPieces.FlatChain[m_kind], ChainWidth);
                }
            }
            else if (!GUIManager.IsHeadless())
            {
                if (m_kind == 0)
                {
                    // Rope: mesh tubes with a fine and a coarse LOD per section.
                    RopeWithPlainFar(m_visual,
                        Points(Vector3.zero, end, down, sag, Mathf.Clamp(Mathf.CeilToInt(end.magnitude * 8f), 16, 520)));
                }
                else if (!m_links)
                {
                    // One flat line that runs end to end
                    Line(m_visual, coarse, SwagPieces.FlatChain[m_kind], ChainWidth);
                }
                else
                {
                    // Link meshes near, a flat line far
                    LinksWithFlatFar(m_visual,
                        Points(Vector3.zero, end, down, sag, Mathf.Clamp(Mathf.CeilToInt(end.magnitude * 8f), 16, 520)),
                        coarse);
                }
            }
            // The new renderers carry no red block, so the flag is reset. Otherwise
            // SetInvalid(true) would return early and leave the fresh preview uncoloured.
            m_invalid = false;

            if (placed)
            {
                // This runs outside the headless check, so a server still gets colliders. Their
                // layer, piece_nonsolid, is not in s_holdMask, so the swag cannot count as holding
                // its own ends.
                Colliders(m_visual, coarse);

                // A hidden snap point at the far end.
                GameObject end2 = new GameObject("$hud_snappoint_end2");
                end2.transform.SetParent(transform, false);
                // end is in the piece's local space, so the snap point sits on the far anchor.
                end2.transform.localPosition = end;
                end2.tag = "snappoint";
                end2.SetActive(false);
            }
        }

        // The preview turns red while the placement is invalid
        private bool m_invalid = false;
        private static MaterialPropertyBlock s_red;

        internal void SetInvalid(bool invalid)
        {
            if (invalid == m_invalid || m_visual == null)
            {
                return;
            }
            m_invalid = invalid;
            // One block serves every swag. Passing null in the loop clears it, which brings back
            // the material colours.
            if (s_red == null)
            {
                s_red = new MaterialPropertyBlock();
                s_red.SetColor("_Color", Color.red);
                s_red.SetColor("_EmissionColor", Color.red * 0.7f);
            }
            // Passing true includes inactive renderers, so both LODs get tinted.
            Renderer[] renderers = m_visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].SetPropertyBlock(invalid ? s_red : null);
            }
        }

        internal static List<Vector3> Points(Vector3 a, Vector3 b, Vector3 down, float sag, int count)
        {
            List<Vector3> points = new List<Vector3>(count);
            // parabola is 0 at both ends and 1 in the middle, so the midpoint hangs half the chord
            // times sag: a 10 m span with sag 0.15 drops 0.75 m.
            float drop = Vector3.Distance(a, b) * 0.5f;
            for (int i = 0; i < count; i++)
            {
                // count must be at least 2, or count - 1 is zero; the callers clamp it to 8 or 16
                // and up.
                float t = (float)i / (count - 1);
                float parabola = Mathf.Abs(0.5f - t) * 2f;
                parabola = 1f - parabola * parabola;

                points.Add(Vector3.Lerp(a, b, t) + down * drop * sag * parabola);
            }
            return points;
        }

        internal static LineRenderer Line(GameObject parent, List<Vector3> points, Material material, float width)
        {
            GameObject go = new GameObject("line");
            go.transform.SetParent(parent.transform, false);
            go.layer = parent.layer;
            LineRenderer line = go.AddComponent<LineRenderer>();
            // The positions are local to the line's object, which sits at the piece's origin, so
            // the curve moves with the piece.
            line.useWorldSpace = false;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Tile;
            line.numCapVertices = 0;
            line.numCornerVertices = 0;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            line.receiveShadows = true;
            if (material)
            {
                line.sharedMaterial = material;
            }
            line.positionCount = points.Count;
            line.SetPositions(points.ToArray());
            return line;
        }

        // rope: plain mesh tube only. No per-link rings or mid LODs.
        private static void RopeWithPlainFar(GameObject parent, List<Vector3> curve)
        {
            List<Vector3> fine = Resample(curve, Spacing);
            // Short spans still need one tile (Mathf.Max avoids 0 tiles).
            List<Vector3> coarse = Resample(curve, FarSpacing);
            // There is one section per 8 m or part of it, each with its own LODGroup and bounds,
            // so a 20 m span gives 3 sections.
            int sections = Mathf.Max(1, Mathf.CeilToInt(Length(curve) / SectionLength));

            for (int s = 0; s < sections; s++)
            {
                GameObject host = Section(parent, s);
                Renderer near = TubeObject(host, "rope", TubeRange(fine, Cut(fine, s, sections), Cut(fine, s + 1, sections), RopeSides, true, RopeRadius));
                Renderer far = TubeObject(host, "rope_far", TubeRange(coarse, Cut(coarse, s, sections), Cut(coarse, s + 1, sections), FarSides, false, RopeRadius));
                LODGroup lod = host.AddComponent<LODGroup>();
                // LOD 0 is used down to 4% of screen height and LOD 1 down to 0.4%; below that the
                // section is culled.
                lod.SetLODs(new LOD[] { new LOD(0.04f, new Renderer[] { near }), new LOD(0.004f, new Renderer[] { far }) });
                lod.RecalculateBounds();
            }
        }

        private static GameObject Section(GameObject parent, int index)
        {
            GameObject host = new GameObject("section_" + index);
            host.transform.SetParent(parent.transform, false);
            host.layer = parent.layer;
            return host;
        }

        // The sample cut of tile s out of n over the whole sample: two tiles share one sample
        private static int Cut(List<Vector3> points, int c, int n)
        {
            // For 501 samples in 2 sections the cuts are 0, 250 and 500. Each section ends on the
            // sample the next one starts on, so the tubes meet without a gap.
            return Mathf.RoundToInt(c * (float)(points.Count - 1) / n);
        }

        private static float Length(List<Vector3> points)
        {
            float length = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                length += Vector3.Distance(points[i - 1], points[i]);
            }
            return length;
        }

        private static Renderer TubeObject(GameObject parent, string name, Mesh mesh)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.layer = parent.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            if (SwagPieces.Rope)
            {
                r.sharedMaterial = SwagPieces.Rope;
            }
            return r;
        }

        internal static List<Vector3> Resample(List<Vector3> points, float spacing)
        {
            float length = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                length += Vector3.Distance(points[i - 1], points[i]);
            }
            // count is samples, one more than segments: 10 m at 2 cm gives 501. The 3300 cap means
            // spans beyond 66 m get wider spacing, and even a tiny length gets 2 segments.
            int count = Mathf.Clamp(Mathf.CeilToInt(length / spacing), 2, 3300) + 1;

            List<Vector3> uniform = new List<Vector3>(count);
            int seg = 1;
            float before = 0f;
            // The input needs at least two points.
            float segment = Vector3.Distance(points[0], points[1]);
            for (int i = 0; i < count; i++)
            {
                float wanted = length * i / (count - 1);
                // seg only moves forward, which works because wanted rises with i. A zero length
                // segment leaves the point at its start.
                while (seg < points.Count - 1 && wanted > before + segment)
                {
                    before += segment;
                    seg++;
                    segment = Vector3.Distance(points[seg - 1], points[seg]);
                }
                uniform.Add(Vector3.Lerp(points[seg - 1], points[seg], segment > 0f ? Mathf.Clamp01((wanted - before) / segment) : 0f));
            }
            return uniform;
        }

        internal static Mesh Tube(List<Vector3> points, int sides, bool strands, float radius = RopeRadius)
        {
            return TubeRange(points, 0, points.Count - 1, sides, strands, radius);
        }

        internal static Mesh TubeRange(List<Vector3> all, int from, int to, int sides, bool strands, float radius)
        {
            int rings = to - from + 1;
            // Each ring has sides + 1 vertices because the seam vertex is doubled, so u runs from
            // 0 to 1 without wrapping.
            Vector3[] v = new Vector3[rings * (sides + 1)];
            Vector3[] n = new Vector3[v.Length];
            Vector2[] uv = new Vector2[v.Length];
            int[] tri = new int[(rings - 1) * sides * 6];
            float along = 0f;
            // along starts at the arc length up to from, so the twist phase and the v coordinate
            // carry on across section seams instead of restarting at zero.
            for (int i = 1; i <= from; i++)
            {
                along += Vector3.Distance(all[i], all[i - 1]);
            }

            for (int r = 0; r < rings; r++)
            {
                int i = from + r;
                Vector3 dir = (i < all.Count - 1 ? all[i + 1] - all[i] : all[i] - all[i - 1]).normalized;
                if (r > 0)
                {
                    along += Vector3.Distance(all[i], all[i - 1]);
                }
                Vector3 axis = dir;
                // For a near vertical axis the cross product with up would vanish, so right is
                // used as the seed instead.
                Vector3 seed = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up;
                Vector3 side = Vector3.Cross(axis, seed).normalized;
                Vector3 up = Vector3.Cross(dir, side);
                for (int j = 0; j <= sides; j++)
                {
                    float angle = j * Mathf.PI * 2f / sides;
                    Vector3 out_ = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                    int k = r * (sides + 1) + j;

                    // Three strands twisting along the rope
                    float scale = 1f;
                    if (strands)
                    {
                        // 3 * j / sides gives three lobes around the ring, and along / Twist turns
                        // them once every 0.14 m. The radius swings between 0.84 and 1.0 of
                        // radius, 23.5 to 28 mm; the far ring's 0.92 is the middle of that swing.
                        float phase = 3f * j / sides - along / Twist;
                        scale = 0.84f + 0.16f * Mathf.Cos(phase * Mathf.PI * 2f);
                    }
                    else
                    {
                        // a plain ring, at the far LOD
                        scale = 0.92f;
                    }
                    v[k] = all[i] + out_ * (radius * scale);
                    n[k] = out_;
                    uv[k] = new Vector2((float)j / sides, along / Twist);
                }
            }

            int t = 0;
            for (int r = 0; r < rings - 1; r++)
            {
                for (int j = 0; j < sides; j++)
                {
                    int a = r * (sides + 1) + j;
                    int b = a + 1;
                    int c = a + sides + 1;
                    int d = c + 1;
                    tri[t++] = a;
                    tri[t++] = c;
                    tri[t++] = b;
                    tri[t++] = b;
                    tri[t++] = c;
                    tri[t++] = d;
                }
            }

            Mesh m = new Mesh { name = "soltedor_rope" };
            // 16 bit indices reach only 65535, so larger meshes need 32 bit indices.
            if (v.Length > 65000)
            {
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            m.vertices = v;
            m.normals = n;
            m.uv = uv;
            m.triangles = tri;
            m.RecalculateBounds();
            return m;
        }

        private void LinksWithFlatFar(GameObject parent, List<Vector3> fine, List<Vector3> coarse)
        {
            int links = LinkCount(fine);
            int sections = Mathf.Max(1, Mathf.CeilToInt(Length(fine) / SectionLength));

            for (int s = 0; s < sections; s++)
            {
                GameObject host = Section(parent, s);
                GameObject near = new GameObject("links");
                near.transform.SetParent(host.transform, false);
                near.layer = host.layer;
                // Sections split links 0..links, links + 1 in all, without overlap: 100 links in 2
                // sections give 0..49 and 50..100. Unlike the rope rings, no link is shared.
                int from = Mathf.RoundToInt(s * (links + 1f) / sections);
                int to = Mathf.RoundToInt((s + 1) * (links + 1f) / sections) - 1;
                near.AddComponent<MeshFilter>().sharedMesh = LinkMesh(fine, m_kind == 3, from, to);
                MeshRenderer r = near.AddComponent<MeshRenderer>();
                if (SwagPieces.LinkMetal[m_kind])
                {
                    r.sharedMaterial = SwagPieces.LinkMetal[m_kind];
                }

                LineRenderer far = Line(host, coarse.GetRange(Cut(coarse, s, sections), Cut(coarse, s + 1, sections) - Cut(coarse, s, sections) + 1), SwagPieces.FlatChain[m_kind], ChainWidth);
                LODGroup lod = host.AddComponent<LODGroup>();
                lod.SetLODs(new LOD[] { new LOD(0.04f, new Renderer[] { r }), new LOD(0.004f, new Renderer[] { far }) });
                lod.RecalculateBounds();
            }
        }

        private static int LinkCount(List<Vector3> path)
        {
            // 0.094 m is the link pitch used in LinkMesh. There is at least one link even on a
            // very short span.
            return Mathf.Max(1, Mathf.FloorToInt(Length(path) / 0.094f));
        }

        internal static Mesh LinkMesh(List<Vector3> path, bool spikes)
        {
            // Passing LinkCount as last draws links 0 to LinkCount inclusive, one more than the
            // count.
            return LinkMesh(path, spikes, 0, LinkCount(path));
        }

        internal static Mesh LinkMesh(List<Vector3> path, bool spikes, int first, int last)
        {
            float pitch = 0.094f;
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();

            List<float> stations = new List<float> { 0f };
            float total = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                total += Vector3.Distance(path[i - 1], path[i]);
                stations.Add(total);
            }

            float w2 = 0.05f;   // the segment's corners are arcs, not corners
            float h2 = 0.022f;

            int seg = 0;
            for (int i = first; i <= last; i++)
            {
                // This clamp keeps the last link on the path end. The seg search only moves
                // forward, so first..last must be walked in rising order.
                float s = Mathf.Min(i * pitch, total);
                while (seg < stations.Count - 2 && stations[seg + 1] < s)
                {
                    seg++;
                }
                float u = stations[seg + 1] - stations[seg] > 1e-5f ? (s - stations[seg]) / (stations[seg + 1] - stations[seg]) : 0f;
                Vector3 paralel = Vector3.Lerp(path[seg], path[seg + 1], u);
                Vector3 dir = (path[seg + 1] - path[seg]).normalized;
                Vector3 gap = Vector3.Cross(Vector3.up, dir);
                // A near vertical dir makes the cross product with up vanish, so forward is used
                // then.
                if (gap.sqrMagnitude < 1e-4f)
                {
                    gap = Vector3.Cross(Vector3.forward, dir);
                }
                gap.Normalize();
                Vector3 axis = Vector3.Cross(dir, gap);
                // Every odd link is turned a quarter turn about dir by swapping gap and axis, so
                // neighbouring links stand at right angles.
                if ((i & 1) == 1)
                {
                    Vector3 twisted = gap;
                    gap = axis;
                    axis = -twisted;
                }

                // Taken before the wire vertices are added. The spike vertices come after the 40
                // wire vertices, so the ring + t * 4 + c indices below still land on the wire.
                int ring = verts.Count;
                // The link's centre line is a stadium in the plane of dir and gap;
                // a thin wire of four sides runs around it.
                for (int t = 0; t < 10; t++)
                {
                    float p = t / 10f * Mathf.PI * 2f;
                    // The centre line is a circle of radius h2 pulled apart along dir by w2. It
                    // runs from -0.047 to +0.047 along dir, so each link spans 0.094 m, exactly
                    // the pitch, and 0.044 m across gap.
                    float pl = Mathf.Cos(p) * h2 + Mathf.Sign(Mathf.Cos(p)) * w2 * 0.5f;
                    float pc = Mathf.Sin(p) * h2;
                    Vector3 center = paralel + dir * pl + gap * pc;
                    Vector3 radial = (dir * Mathf.Cos(p) + gap * Mathf.Sin(p)).normalized;
                    for (int c = 0; c < 4; c++)
                    {
                        float u2 = c / 4f * Mathf.PI * 2f;
                        Vector3 around = radial * Mathf.Cos(u2) + axis * Mathf.Sin(u2);
                        verts.Add(center + around * LinkWire);
                        norms.Add(around);
                        uvs.Add(new Vector2(t / 10f, c / 4f));
                    }
                }

                if (spikes)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // There are two spikes per link, one on each side along gap. The base sits
                        // 29.8 mm from the centre (h2 + 7.8 mm), inside the wire, whose outer edge
                        // is at 35 mm.
                        Spike(verts, norms, uvs, tris,
                            paralel + gap * side * (h2 + 0.0078f),
                            gap * side, dir, axis);
                    }
                }

                for (int t = 0; t < 10; t++)
                {
                    int t2 = (t + 1) % 10;
                    for (int c = 0; c < 4; c++)
                    {
                        int c2 = (c + 1) % 4;
                        int a0 = ring + t * 4 + c;
                        int b0 = ring + t2 * 4 + c;
                        int b1 = ring + t2 * 4 + c2;
                        int a1 = ring + t * 4 + c2;
                        tris.Add(a0); tris.Add(b0); tris.Add(b1);
                        tris.Add(a0); tris.Add(b1); tris.Add(a1);
                    }
                }
            }

            Mesh m = new Mesh { name = "soltedor_links" };
            if (verts.Count > 65000)
            {
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            m.RecalculateTangents();
            return m;
        }

        // A four sided pyramid: four triangles to the tip

        private static void Spike(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tri,
            Vector3 basePoint, Vector3 outward, Vector3 a, Vector3 b)
        {
            Vector3 tip = basePoint + outward * SpikeLength;
            Vector3[] corner = new Vector3[]
            {
                basePoint + a * SpikeBase + b * SpikeBase,
                basePoint - a * SpikeBase + b * SpikeBase,
                basePoint - a * SpikeBase - b * SpikeBase,
                basePoint + a * SpikeBase - b * SpikeBase
            };
            for (int f = 0; f < 4; f++)
            {
                Vector3 p0 = corner[f];
                Vector3 p1 = corner[(f + 1) % 4];
                Vector3 normal = Vector3.Cross(p1 - p0, tip - p0).normalized;
                // Each face points outward
                if (Vector3.Dot(normal, (p0 + p1) * 0.5f - basePoint) < 0f)
                {
                    normal = -normal;
                    Vector3 swap = p0;
                    p0 = p1;
                    p1 = swap;
                }
                // Each face gets its own three vertices so its normal stays flat. The base is left
                // open.
                int i0 = v.Count;
                v.Add(p0); v.Add(p1); v.Add(tip);
                n.Add(normal); n.Add(normal); n.Add(normal);
                uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.up);
                tri.Add(i0); tri.Add(i0 + 2); tri.Add(i0 + 1);
            }
        }

        // Box colliders along the curve, about one metre each

        private static void Colliders(GameObject parent, List<Vector3> points)
        {
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            int from = 0;
            for (int i = 1; i < points.Count; i++)
            {
                // Points are merged until they are 1 m apart. The last point always closes a box,
                // so the final box may be shorter.
                if (i != points.Count - 1 && Vector3.Distance(points[from], points[i]) < 1f)
                {
                    continue;
                }
                Vector3 a = points[from];
                Vector3 b = points[i];
                GameObject go = new GameObject("collider") { layer = layer };
                go.transform.SetParent(parent.transform, false);
                go.transform.localPosition = (a + b) / 2f;
                go.transform.localRotation = Quaternion.LookRotation(b - a);
                go.AddComponent<BoxCollider>().size = new Vector3(0.15f, 0.15f, Vector3.Distance(a, b));
                from = i;
            }
        }
        private void CheckEnds()
        {
            // Only the owner checks, so a single client decides the removal. The first 10 s after
            // start or after a parent change are a grace period.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_sag < 0f
                || Time.time - m_start < 10f)
            {
                return;
            }
            // Only the active zone is simulated: a piece outside the active area is not evaluated
            if (ZNetScene.instance == null || ZNetScene.instance.OutsideActiveArea(transform.position))
            {
                return;
            }
            // While this global key is set, the ends are not checked
            if (ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.DisableMistlands))
            {
                return;
            }
            // When the parent changes the grace period starts again, and this sweep is not counted
            if (!m_parentKnown || transform.parent != m_lastParent)
            {
                m_parentKnown = true;
                m_lastParent = transform.parent;
                m_start = Time.time;
                m_misses = 0;
                Ship landed = GetComponentInParent<Ship>();
                if (landed != null)
                {
                    Plugin.Debug("Swag " + name + " rides the ship " + landed.name
                        + " at " + landed.transform.InverseTransformPoint(transform.position));
                }
                return;
            }
            Ship ship = GetComponentInParent<Ship>();
            // While the zdo says this belongs in a ship, and the parent has not arrived yet, nothing is tested.
            if (ship == null && !string.IsNullOrEmpty(m_nview.GetZDO().GetString(ShipParentKey, "")))
            {
                return;
            }
            if (ship != null)
            {
                // The colliders of a moving ship must be current
                Physics.SyncTransforms();
            }
            Vector3 b0 = transform.position;
            Vector3 b1 = transform.TransformPoint(m_end);
            bool at0 = Held(b0);
            bool at1 = Held(b1);
            if (at0 && at1)
            {
                m_misses = 0;
                return;
            }
            m_misses++;
            // When at0 holds, end B is the one that failed; if both fail, A is named.
            Plugin.Debug("Swag " + name + ": end " + (at0 ? "B" : "A") + " holds nothing (" + m_misses + ")");
            // Two failed sweeps in a row, about 3 s apart, are needed before removal; any sweep
            // with both ends held resets the count.
            if (m_misses >= 2 && m_wear != null)
            {
                Plugin.Debug("Swag " + name + " falls: an end lost what it hung from.");
                m_wear.Remove(false);
            }
        }

        /// <summary>
        /// This buffer is shared. Only whether the hit count is above zero matters, so eight slots
        /// are enough.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[8];

        private static bool Held(Vector3 point)
        {
            // Anything solid near the end holds it; an area that is not loaded yet counts as held.
            if (Physics.OverlapSphereNonAlloc(point, 0.15f, s_hits, s_holdMask, QueryTriggerInteraction.Ignore) > 0)
            {
                return true;
            }
            return !ZNetScene.instance.IsAreaReady(point);
        }
        private static readonly int ShipParentKey = "ShipBuild_ParentUUID".GetStableHashCode();
    }
}
