/*
 * Draws the current coverage field as a single mesh on the terrain around the player.
 * Ground.Height supplies terrain heights to both Field and the mesh and reuses the last heightmap
 * it found. Ground3D.Tick runs each frame: it hides the object when there is nothing to show and
 * creates the material, mesh and object on first use through Ensure. It rebuilds the mesh from
 * Coverage.Field when the version changes, after Invalidate, or once the player has moved far
 * enough. Build lays out a grid of squares snapped to the field's cells, and AddEdges appends the
 * outline ribbons to the same vertex, colour and index lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BaseCoverage
{
    internal static class Ground
    {
        /// <summary>
        /// Heightmap from the last lookup; it is replaced, possibly by null, whenever a point falls
        /// outside it.
        /// </summary>
        private static Heightmap _last;

        /// <summary>Terrain height at a point, reusing the last heightmap found while the point is inside it.</summary>
        internal static bool Height(float x, float z, out float h)
        {
            Vector3 p = new Vector3(x, 0f, z);
            // Consecutive grid cells usually fall in the same heightmap, so FindHeightmap is
            // called only when a point leaves it.
            if (_last != null && _last.IsPointInside(p, 0f) && _last.GetWorldHeight(p, out h))
                return true;
            _last = Heightmap.FindHeightmap(p);
            if (_last != null && _last.GetWorldHeight(p, out h))
                return true;
            // With no terrain, callers treat false as "no ground" and do not use h.
            h = 0f;
            return false;
        }
    }

    /// <summary>
    /// The coverage drawn on the ground as a single vertex-coloured mesh.
    ///
    /// The field is computed once per layout and this only cuts it into a circle around the player: the cells
    /// with coverage, each at its lifted ground height, two triangles to a square, plus the outline as ribbons.
    ///
    /// The material is unlit and transparent. The colour lives in the mesh and not in the material, so the
    /// whole mode comes and goes by enabling the object.
    /// </summary>
    internal static class Ground3D
    {
        /// <summary>Lifted from the ground so it is not buried under the terrain mesh.</summary>
        private const float Lift = 0.12f;

        /// <summary>Width of the fade at the rim of the drawn radius, in metres.</summary>
        private const float FadeMetres = 6f;

        /// <summary>The mesh is rebuilt when the player moves more than this.</summary>
        private const float RebuildDistance = 4f;

        /// <summary>Widths of the edge lines, in metres.</summary>
        private const float ProtectEdgeMetres = 0.25f;

        private const float RangeEdgeMetres = 0.3f;

        /// <summary>Width of the glow drawn under the range edge.</summary>
        private const float HaloMetres = 0.8f;

        private static GameObject _go;
        private static Mesh _mesh;
        private static Material _material;
        private static readonly List<Vector3> Verts = new List<Vector3>();
        private static readonly List<Color32> Colors = new List<Color32>();
        private static readonly List<int> Tris = new List<int>();
        /// <summary>
        /// Coverage.Version the mesh was last built for; -1 forces a build.
        /// </summary>
        private static int _version = -1;
        private static bool _invalid = true;
        /// <summary>
        /// Player position at the last build; movement is measured from here.
        /// </summary>
        private static Vector3 _center;

        internal static void Invalidate()
        {
            // Only marks the mesh as stale; the rebuild happens in the next Tick that draws.
            _invalid = true;
        }

        internal static void Hide()
        {
            if (_go != null && _go.activeSelf)
                _go.SetActive(false);
        }

        /// <summary>
        /// Called every frame while there is a local player: keeps the object created, enabled only while there is
        /// something to show, and rebuilds it when the layout changes or the player moves.
        /// </summary>
        internal static void Tick(Player player, bool visible)
        {
            // Any of these hides the object without clearing the mesh, so showing it again reuses
            // the last build unless a check below asks for a rebuild.
            if (!visible || !Plugin.GroundLayer.Value || Coverage.Current == Layer.Apagado ||
                Coverage.Field.Empty || player.InInterior())
            {
                Hide();
                return;
            }

            if (!Ensure())
                return;

            Vector3 pos = player.transform.position;
            float dx = pos.x - _center.x;
            float dz = pos.z - _center.z;
            // Squared distances avoid a square root: moving more than 4 m, that is over 16 in
            // squared metres, rebuilds the mesh.
            if (_invalid || _version != Coverage.Version || dx * dx + dz * dz > RebuildDistance * RebuildDistance)
            {
                _invalid = false;
                _version = Coverage.Version;
                _center = pos;
                // Depth settings are applied again on every rebuild, so a change to GroundOnTop
                // takes effect at the next rebuild, not at once.
                ApplyDepth();
                Build(pos);
            }

            if (!_go.activeSelf)
                _go.SetActive(true);
        }

        private static bool Ensure()
        {
            if (_material == null)
            {
                // Internal-Colored is Unity's built-in unlit vertex-colour shader with settable blending and
                // depth test; Sprites/Default is the fallback.
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                bool hasZTest = shader != null;
                if (!hasZTest)
                    shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    Plugin.Log.LogError("No shader for the ground layer (Hidden/Internal-Colored, " +
                        "Sprites/Default); it is not drawn.");
                    // Turning the setting off makes Tick hide and return early, so the failed
                    // shader lookup is not repeated every frame.
                    Plugin.GroundLayer.Value = false;
                    return false;
                }

                _material = new Material(shader)
                {
                    name = "BaseCoverageGround",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // These properties are set only on Internal-Colored; the other shader keeps its
                // own blending.
                if (hasZTest)
                {
                    _material.SetInt("_SrcBlend", (int) UnityEngine.Rendering.BlendMode.SrcAlpha);
                    _material.SetInt("_DstBlend", (int) UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    _material.SetInt("_Cull", (int) UnityEngine.Rendering.CullMode.Off);
                    // Transparent: no depth writes.
                    _material.SetInt("_ZWrite", 0);
                }

                Plugin.Log.LogInfo("Ground layer shader: " + shader.name);
            }

            if (_mesh == null)
            {
                _mesh = new Mesh
                {
                    name = "BaseCoverageGround",
                    indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _mesh.MarkDynamic();
            }

            if (_go == null)
            {
                _go = new GameObject("BaseCoverageGround");
                _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
                MeshRenderer r = _go.AddComponent<MeshRenderer>();
                r.sharedMaterial = _material;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // A new object has no geometry yet, so this forces a rebuild in the same Tick.
                _invalid = true;
            }

            return true;
        }

        private static void ApplyDepth()
        {
            if (_material == null)
                return;
            // Drawn over everything only when asked.
            bool top = Plugin.GroundOnTop.Value;
            // Only a shader that exposes _ZTest can be switched to draw through terrain; otherwise
            // only the queue changes.
            if (_material.HasProperty("_ZTest"))
                _material.SetInt("_ZTest", top ? (int) UnityEngine.Rendering.CompareFunction.Always : (int) UnityEngine.Rendering.CompareFunction.LessEqual);
            // 3000 is Unity's transparent queue; the higher queue draws after it.
            _material.renderQueue = top ? 3900 : 3000;
        }

        /// <summary>
        /// Squares kept around the player, as a grid snapped to the field's own cells: the player's square is
        /// in the middle and each vertex takes the field's ground height there.
        /// </summary>
        private static void Build(Vector3 pos)
        {
            Verts.Clear();
            Colors.Clear();
            Tris.Clear();

            Field f = Coverage.Field;
            bool protect = Coverage.Current == Layer.Proteccion;
            float radius = Plugin.GroundRadius.Value;
            float step = f.Step;
            Color32 fill = protect ? Style.ProtectFill : Style.RangeFill;
            float peak = protect ? Style.ProtectFillWorld : Style.RangeFillWorld;

            // The field column and row nearest the player, so the square grid shares the field's
            // cell corners and reads Values and heights directly by index.
            int cc = Mathf.RoundToInt((pos.x - f.X0) / step);
            int cr = Mathf.RoundToInt((pos.z - f.Z0) / step);
            // n cells in each direction cover the radius; e.g. radius 30 at step 2 gives n 15 and
            // a 31 by 31 vertex grid.
            int n = Mathf.CeilToInt(radius / step);
            int side = 2 * n + 1;

            for (int r = -n; r <= n; r++)
            {
                for (int c = -n; c <= n; c++)
                {
                    int i = cc + c;
                    int j = cr + r;
                    float x = f.X0 + i * step;
                    float z = f.Z0 + j * step;
                    bool inField = i >= 0 && j >= 0 && i < f.W && j < f.H;
                    // Vertices beyond the field get Outside and stay fully transparent.
                    float v = inField ? f.Values[j * f.W + i] : Field.Outside;
                    float h = inField ? f.HeightAt(i, j) : float.NaN;
                    if (float.IsNaN(h) || float.IsInfinity(h))
                        h = Ground.Height(x, z, out float gh) ? gh : pos.y;
                    // Alpha is the layer's peak times the rim fade; e.g. peak 0.28 with fade 0.5
                    // gives 35.7, which truncates to byte 35.
                    float a = v > 0f ? peak * Fade(x, z, pos, radius) : 0f;
                    Verts.Add(new Vector3(x, h + Lift, z));
                    Colors.Add(new Color32(fill.r, fill.g, fill.b, (byte)(a * 255f)));
                }
            }

            for (int r = 0; r < side - 1; r++)
            {
                for (int c = 0; c < side - 1; c++)
                {
                    // Index of the square's near-left corner in the row-major grid, side vertices
                    // per row.
                    int i = r * side + c;
                    // Squares with nothing to show are skipped: a quad with all its corners transparent draws
                    // nothing, and the far edge of the radius is transparent.
                    if (Colors[i].a == 0 && Colors[i + 1].a == 0 && Colors[i + side].a == 0 &&
                        Colors[i + side + 1].a == 0)
                        continue;
                    // Two triangles per square; Internal-Colored has culling set off, so their
                    // winding hides neither face.
                    Tris.Add(i);
                    Tris.Add(i + side);
                    Tris.Add(i + side + 1);
                    Tris.Add(i + side + 1);
                    Tris.Add(i + 1);
                    Tris.Add(i);
                }
            }

            if (protect)
                AddEdges(f, pos, radius, ProtectEdgeMetres, Style.ProtectEdge);
            else
            {
                // The wide halo is added first and the narrower edge after it in the same mesh, so
                // the edge blends over the halo.
                AddEdges(f, pos, radius, HaloMetres, Style.Halo);
                AddEdges(f, pos, radius, RangeEdgeMetres, Style.RangeEdge);
            }

            // Clearing first removes the old triangles before the new vertex list can be shorter
            // than their indices expect.
            _mesh.Clear();
            _mesh.SetVertices(Verts);
            _mesh.SetColors(Colors);
            _mesh.SetTriangles(Tris, 0, true);
        }

        /// <summary>
        /// The field's outline as ribbons: one quad per segment, of the given width, each end at the ground
        /// height under it and lifted a little more than the squares.
        /// </summary>
        private static void AddEdges(Field f, Vector3 pos, float radius, float width, Color32 c)
        {
            List<Vector2> e = f.Edges;
            float half = width * 0.5f;
            // Edges holds pairs, so k steps by two; a trailing odd point is ignored.
            for (int k = 0; k + 1 < e.Count; k += 2)
            {
                Vector2 a = e[k];
                Vector2 b = e[k + 1];
                Vector2 m = (a + b) * 0.5f;
                // One fade per segment, taken at its midpoint; segments entirely past the radius
                // are dropped.
                float fade = Fade(m.x, m.y, pos, radius);
                if (fade <= 0f)
                    continue;
                Vector2 d = b - a;
                float len = d.magnitude;
                // A segment of near-zero length has no direction to build a ribbon from.
                if (len < 1e-4f)
                    continue;
                d /= len;
                // Each end is pushed out by half the width so neighbouring ribbons overlap at
                // their joints instead of leaving gaps.
                a -= d * half;
                b += d * half;
                // Perpendicular in the XZ plane and half the width long; the four corners are each
                // end plus or minus this vector.
                Vector2 nn = new Vector2(-d.y, d.x) * half;
                float ya = Ground.Height(a.x, a.y, out float ha) ? ha : pos.y;
                float yb = Ground.Height(b.x, b.y, out float hb) ? hb : pos.y;
                int at = Verts.Count;
                // The extra 0.06 m keeps the ribbons above the squares' surface.
                Verts.Add(new Vector3(a.x - nn.x, ya + Lift + 0.06f, a.y - nn.y));
                Verts.Add(new Vector3(a.x + nn.x, ya + Lift + 0.06f, a.y + nn.y));
                Verts.Add(new Vector3(b.x + nn.x, yb + Lift + 0.06f, b.y + nn.y));
                Verts.Add(new Vector3(b.x - nn.x, yb + Lift + 0.06f, b.y - nn.y));
                // The alpha is the line's alpha times the same distance fade the squares get.
                Color32 fade32 = new Color32(c.r, c.g, c.b, (byte)(c.a * fade));
                for (int v = 0; v < 4; v++)
                    Colors.Add(fade32);
                Tris.Add(at);
                Tris.Add(at + 1);
                Tris.Add(at + 2);
                Tris.Add(at + 2);
                Tris.Add(at + 3);
                Tris.Add(at);
            }
        }

        private static float Fade(float x, float z, Vector3 pos, float radius)
        {
            float dx = x - pos.x;
            float dz = z - pos.z;
            // Gives 1 up to 6 m inside the radius and falls linearly to 0 at the radius; e.g.
            // radius 50 and a point 47 m away give 0.5.
            return Mathf.Clamp01((radius - Mathf.Sqrt(dx * dx + dz * dz)) / FadeMetres);
        }

        internal static void Destroy()
        {
            // Resetting the version and the flag makes the next Tick recreate everything and
            // rebuild.
            if (_go != null) Object.Destroy(_go);
            if (_mesh != null) Object.Destroy(_mesh);
            if (_material != null) Object.Destroy(_material);
            _go = null;
            _mesh = null;
            _material = null;
            _version = -1;
            _invalid = true;
        }
    }
}
