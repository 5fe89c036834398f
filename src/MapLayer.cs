/*
 * Draws the coverage layers onto the large map as two UI graphics parented to its RawImage.
 * MapFill paints covered grid cells as one textured quad, and MapLines adds outlines, workbench
 * markers and a hover circle. Both read the shared Coverage state and use MapFrame to turn world
 * x/z into the image's local pixels through its current uvRect, so panning and zooming only need a
 * new mesh. In LateUpdate each one watches Coverage.Version, uvRect and its own size, and MapLines
 * also watches the hovered workbench; any change marks the vertices dirty. MapLayer.Ensure creates
 * both graphics once per Minimap, and Destroy removes them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BaseCoverage;

/// <summary>Maps world coordinates onto the large map's UV rectangle.</summary>
internal readonly struct MapFrame
{
    /// <summary>
    /// Grid size of the map texture and world metres per texel, both read from the map.
    /// </summary>
    private readonly float _texSize;
    private readonly float _pixelSize;
    private readonly Rect _uv;
    private readonly Rect _rect;

    /// <summary>
    /// A snapshot whose values are copied when built, so each mesh rebuild makes a fresh frame.
    /// </summary>
    internal MapFrame(Minimap map, RawImage image, Rect rect)
    {
        _texSize = map.m_textureSize;
        _pixelSize = map.m_pixelSize;
        _uv = image.uvRect;
        _rect = rect;
    }

    internal Vector2 ToLocal(float x, float z)
    {
        // World coordinates centred on zero become texture UVs in 0..1, then the uvRect window is
        // stretched across rect. Example: texSize 100, pixelSize 2 and x = 0 give u = 0.5. With uv
        // xMin 0.4, uv width 0.2 and a 500-wide rect starting at −250, the result is −250 + 0.5 ×
        // 500 = 0.
        float u = (x / _pixelSize + _texSize * 0.5f) / _texSize;
        float v = (z / _pixelSize + _texSize * 0.5f) / _texSize;
        return new Vector2(
            _rect.xMin + (u - _uv.xMin) / _uv.width * _rect.width,
            _rect.yMin + (v - _uv.yMin) / _uv.height * _rect.height);
    }

    internal Vector2 ToWorld(Vector2 local)
    {
        // The exact inverse of ToLocal, through the same uvRect and rect.
        float u = _uv.xMin + (local.x - _rect.xMin) / _rect.width * _uv.width;
        float v = _uv.yMin + (local.y - _rect.yMin) / _rect.height * _uv.height;
        return new Vector2((u * _texSize - _texSize * 0.5f) * _pixelSize,
            (v * _texSize - _texSize * 0.5f) * _pixelSize);
    }

    /// <summary>Map pixels per world metre.</summary>
    internal float Scale => _rect.width / (_uv.width * _texSize * _pixelSize);
}

/// <summary>
/// Coverage rendered as one textured quad with one texel per grid cell.
/// Nothing is drawn while the layer is off.
/// </summary>
internal sealed class MapFill : MaskableGraphic
{
    /// <summary>
    /// Set by MapLayer.Ensure right after AddComponent; until then LateUpdate does nothing.
    /// </summary>
    internal Minimap Map;
    internal RawImage Image;

    private Texture2D _tex;
    private Rect _lastUv;
    private Vector2 _lastSize;
    /// <summary>
    /// Starts at −1 so the first LateUpdate always builds the texture.
    /// </summary>
    private int _version = -1;
    private Layer _layer;

    /// <summary>
    /// Falls back to the UI white texture until the first rebuild.
    /// </summary>
    public override Texture mainTexture => _tex != null ? _tex : s_WhiteTexture;

    private void LateUpdate()
    {
        if (Map == null || Image == null)
        {
            return;
        }

        Rect uv = Image.uvRect;
        Vector2 size = rectTransform.rect.size;
        // Nothing to do unless coverage changed, the map was panned or zoomed (uvRect), or the
        // graphic was resized.
        if (Coverage.Version == _version && uv == _lastUv && size == _lastSize)
        {
            return;
        }

        // Only a new Coverage.Version rebuilds the pixels; a pan or zoom just regenerates the four
        // vertices.
        if (Coverage.Version != _version)
        {
            _version = Coverage.Version;
            RebuildTexture();
        }

        _lastUv = uv;
        _lastSize = size;
        SetVerticesDirty();
    }

    /// <summary>
    /// One texel per cell; bilinear filtering softens the outside edge of the
    /// covered area at the smallest cost.
    /// </summary>
    private void RebuildTexture()
    {
        Field f = Coverage.Field;
        _layer = Coverage.Current;
        // Leaves the old texture in place; OnPopulateMesh draws nothing for an empty field or the
        // Apagado layer anyway.
        if (f.Empty || _layer == Layer.Apagado)
        {
            return;
        }

        // Reallocated only when the grid dimensions change; otherwise the texture is reused.
        if (_tex == null || _tex.width != f.W || _tex.height != f.H)
        {
            if (_tex != null)
            {
                Destroy(_tex);
            }

            _tex = new Texture2D(f.W, f.H, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "BaseCoverageFill",
            };
        }

        // The pixel buffer is also reused and resized only when the cell count changes. f.Values
        // must hold W × H values in the row-major order SetPixels32 expects, bottom row first.
        int n = f.W * f.H;
        if (_pixels.Length != n)
        {
            _pixels = new Color32[n];
        }

        Color32 fill = _layer == Layer.Proteccion ? Style.ProtectFill : Style.RangeFill;
        for (int i = 0; i < n; i++)
        {
            // Any positive value counts as covered and is opaque; the rest is transparent, so soft
            // edges come only from bilinear blending between neighbouring texels.
            _pixels[i] = f.Values[i] > 0f
                ? new Color32(fill.r, fill.g, fill.b, 255)
                : new Color32(fill.r, fill.g, fill.b, 0);
        }

        _tex.SetPixels32(_pixels);
        _tex.Apply(false);

        // The texture only masks the covered cells; the layer's opacity comes
        // from the vertex colour.
        color = new Color(1f, 1f, 1f,
            _layer == Layer.Proteccion ? Style.ProtectFill.a : Style.RangeFill.a);
        SetMaterialDirty();
    }

    private Color32[] _pixels = new Color32[0];

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Field f = Coverage.Field;
        // Also skips when the texture was sized for a different grid, which would stretch cells
        // onto the wrong positions.
        if (Map == null || Image == null || _tex == null || f.Empty
            || Coverage.Current == Layer.Apagado
            || _tex.width != f.W || _tex.height != f.H)
        {
            return;
        }

        Rect clip = rectTransform.rect;
        MapFrame frame = new(Map, Image, clip);
        // Cell centres sit at X0 + k × Step, so the grid's outer border starts half a step
        // earlier. Example: X0 = 10, Step = 4, W = 3 gives originX 8 and endX 20, with centres at
        // 10, 14 and 18.
        float originX = f.X0 - f.Step * 0.5f;
        float originZ = f.Z0 - f.Step * 0.5f;
        float endX = originX + f.W * f.Step;
        float endZ = originZ + f.H * f.Step;

        Vector2 origin = frame.ToLocal(originX, originZ);
        Vector2 end = frame.ToLocal(endX, endZ);

        // UVs are a linear function of the quad's screen position, so the
        // whole grid is one quad whose UV interpolation reproduces it.
        Vector2 Uv(Vector2 p) =>
            new((p.x - origin.x) / (end.x - origin.x),
                (p.y - origin.y) / (end.y - origin.y));

        // A quad that perfectly aligns with the grid, clipped to the map.
        Rect r = Rect.MinMaxRect(
            Mathf.Max(origin.x, clip.xMin), Mathf.Max(origin.y, clip.yMin),
            Mathf.Min(end.x, clip.xMax), Mathf.Min(end.y, clip.yMax));
        // The grid lies entirely outside the visible map.
        if (r.width <= 0f || r.height <= 0f)
        {
            return;
        }

        UIVertex v = UIVertex.simpleVert;
        // The vertex colour carries the layer opacity set in RebuildTexture.
        v.color = color;
        // The corners run around the rectangle, so triangles 0-1-2 and 2-3-0 cover it.
        Vector2[] corners = { r.min, new(r.xMin, r.yMax), r.max, new(r.xMax, r.yMin) };
        foreach (Vector2 c in corners)
        {
            v.position = c;
            v.uv0 = Uv(c);
            vh.AddVert(v);
        }

        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(2, 3, 0);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (_tex != null)
        {
            Destroy(_tex);
        }
    }
}

/// <summary>
/// Edge segments, the hover circle and the workbench diamonds. Edges come
/// precomputed from Field, interior edges already removed.
/// </summary>
internal sealed class MapLines : MaskableGraphic
{
    /// <summary>
    /// Each segment, circle piece and diamond adds four vertices. Once the next quad would pass
    /// this count, drawing stops for the rest of the rebuild.
    /// </summary>
    private const int MaxVerts = 65000;
    /// <summary>
    /// The hover circle is built from 72 pieces of 5 degrees each.
    /// </summary>
    private const int CircleSegments = 72;

    internal Minimap Map;
    internal RawImage Image;

    private int _version = -1;
    private Rect _lastUv;
    private Vector2 _lastSize;
    /// <summary>
    /// The hovered workbench at the last rebuild; a change redraws the radius circle and the larger
    /// marker.
    /// </summary>
    private Object _lastHover;
    /// <summary>
    /// Limits the overflow warning to one log line per instance.
    /// </summary>
    private bool _warned;
    /// <summary>
    /// The visible rectangle of the current rebuild, shared by AddEdges, AddCircle and AddDiamond.
    /// </summary>
    private Rect _clip;

    private void LateUpdate()
    {
        if (Map == null || Image == null)
        {
            return;
        }

        // uvRect and the size follow the panning and zooming that Valheim
        // does internally, and change every frame while it happens.
        Rect uv = Image.uvRect;
        Vector2 size = rectTransform.rect.size;
        Object hover = Hover.Workbench;
        // Unlike MapFill, every change here rebuilds all geometry, since it is built in local map
        // pixels.
        if (Coverage.Version == _version && uv == _lastUv && size == _lastSize && hover == _lastHover)
        {
            return;
        }

        _version = Coverage.Version;
        _lastUv = uv;
        _lastSize = size;
        _lastHover = hover;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Field f = Coverage.Field;
        if (Map == null || Image == null || Coverage.Current == Layer.Apagado)
        {
            return;
        }

        Rect clip = rectTransform.rect;
        // Stored before any Add call, since they all clip against it.
        _clip = clip;
        MapFrame frame = new(Map, Image, clip);

        if (Coverage.Current == Layer.Proteccion)
        {
            // Protection shows only a 2-pixel outline; its fill comes from MapFill.
            AddEdges(vh, f, frame, Style.ProtectEdgeWidth, Style.ProtectEdge);
            return;
        }

        // Range: a haloed outline, each workbench's marker and, when
        // hovered, its radius.
        AddEdges(vh, f, frame, 5.5f, Style.Halo);
        AddEdges(vh, f, frame, Style.RangeEdgeWidth, Style.RangeEdge);

        foreach (Shape shape in Coverage.Shapes)
        {
            // Shapes without an Owner get no marker.
            if (shape.Owner == null)
            {
                continue;
            }

            bool hover = shape.Owner == Hover.Workbench;
            Vector2 p = frame.ToLocal(shape.A.x, shape.A.z);
            if (hover)
            {
                // Radius in metres times map pixels per metre, drawn as a 6-pixel halo under a
                // 3-pixel ring.
                float r = shape.R * frame.Scale;
                AddCircle(vh, p, r, 6f, Style.Halo);
                AddCircle(vh, p, r, Style.HoverCircleWidth, Style.HoverCircle);
            }

            // Hovered markers are larger, and each marker has a halo diamond 1.5 pixels bigger
            // underneath.
            float size = hover ? Style.DiamondHover : Style.Diamond;
            AddDiamond(vh, p, size + Style.HaloWidth, Style.Halo);
            AddDiamond(vh, p, size, hover ? Style.HoverCircle : Style.RangeEdge);
        }
    }

    private void AddEdges(VertexHelper vh, Field f, MapFrame frame, float width, Color32 c)
    {
        List<Vector2> e = f.Edges;
        float half = width * 0.5f;
        // Edges is a flat list of point pairs, start then end, holding world x and z in x and y;
        // an unpaired last point is ignored.
        for (int i = 0; i + 1 < e.Count; i += 2)
        {
            Vector2 a = frame.ToLocal(e[i].x, e[i].y);
            Vector2 b = frame.ToLocal(e[i + 1].x, e[i + 1].y);
            if (!ClipSegment(ref a, ref b, _clip))
            {
                continue;
            }
            // A full mesh ends this call; AddSegment has already logged the warning.
            if (!AddSegment(vh, a, b, half, c))
            {
                return;
            }
        }
    }

    private void AddCircle(VertexHelper vh, Vector2 c, float r, float width, Color32 col)
    {
        float half = width * 0.5f;
        // Starts at angle 0, and the loop ends at i = 72, the full turn, which closes the ring.
        Vector2 prev = c + new Vector2(r, 0f);
        for (int i = 1; i <= CircleSegments; i++)
        {
            float a = i * Mathf.PI * 2f / CircleSegments;
            Vector2 next = c + new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            // Clip copies, so the next piece still starts on the circle.
            Vector2 from = prev;
            Vector2 to = next;
            prev = next;
            if (ClipSegment(ref from, ref to, _clip) && !AddSegment(vh, from, to, half, col))
            {
                return;
            }
        }
    }

    private void AddDiamond(VertexHelper vh, Vector2 c, float r, Color32 col)
    {
        // A tiny quad anyway: one test decides whether the marker is drawn.
        if (!_clip.Contains(c) || vh.currentVertCount + 4 > MaxVerts)
        {
            return;
        }

        // Indices start from the current count, since the helper already holds earlier geometry.
        int b = vh.currentVertCount;
        UIVertex v = UIVertex.simpleVert;
        v.color = col;
        v.position = c + new Vector2(0f, r);
        vh.AddVert(v);
        v.position = c + new Vector2(r, 0f);
        vh.AddVert(v);
        v.position = c + new Vector2(0f, -r);
        vh.AddVert(v);
        v.position = c + new Vector2(-r, 0f);
        vh.AddVert(v);
        vh.AddTriangle(b, b + 1, b + 2);
        vh.AddTriangle(b + 2, b + 3, b);
    }

    /// <summary>Adds one segment as two triangles (a quad); false when full.</summary>
    private bool AddSegment(VertexHelper vh, Vector2 a, Vector2 b, float half, Color32 c)
    {
        // Checked before adding, so the mesh never grows past MaxVerts.
        if (vh.currentVertCount + 4 > MaxVerts)
        {
            if (!_warned)
            {
                Plugin.Log.LogWarning("Too many edge segments on screen; some are not drawn.");
            }

            _warned = true;
            return false;
        }

        Vector2 d = b - a;
        float length = d.magnitude;
        // A zero-length piece falls back to a horizontal direction and becomes a width-by-width
        // square instead of dividing by zero.
        Vector2 dir = length > 1e-4f ? d / length : Vector2.right;
        Vector2 perp = new Vector2(-dir.y, dir.x) * half;

        // Extended by half a width at each end, so even vertical and
        // diagonal pieces leave no gaps.
        a -= dir * half;
        b += dir * half;

        // Example: with half 1, the piece (0, 0)–(10, 0) becomes a quad spanning x −1 to 11 and y
        // −1 to 1.
        int i = vh.currentVertCount;
        UIVertex v = UIVertex.simpleVert;
        v.color = c;
        v.position = a - perp;
        vh.AddVert(v);
        v.position = a + perp;
        vh.AddVert(v);
        v.position = b + perp;
        vh.AddVert(v);
        v.position = b - perp;
        vh.AddVert(v);
        vh.AddTriangle(i, i + 1, i + 2);
        vh.AddTriangle(i + 2, i + 3, i);
        return true;
    }

    /// <summary>
    /// Liang-Barsky clipping of a segment to the visible rectangle; false
    /// when the segment lies entirely outside it.
    /// </summary>
    private static bool ClipSegment(ref Vector2 a, ref Vector2 b, Rect r)
    {
        // t0 and t1 bound the kept fraction of the segment along d, starting with all of it.
        float t0 = 0f;
        float t1 = 1f;
        Vector2 d = b - a;
        if (!ClipEdge(-d.x, a.x - r.xMin, ref t0, ref t1)
            || !ClipEdge(d.x, r.xMax - a.x, ref t0, ref t1)
            || !ClipEdge(-d.y, a.y - r.yMin, ref t0, ref t1)
            || !ClipEdge(d.y, r.yMax - a.y, ref t0, ref t1))
        {
            return false;
        }

        // a is overwritten first, so the original start is kept for computing b. Example: (−10,
        // 0)–(10, 0) against x from −5 to 5 narrows t to 0.25..0.75, giving (−5, 0)–(5, 0).
        Vector2 origin = a;
        a = origin + t0 * d;
        b = origin + t1 * d;
        return true;
    }

    private static bool ClipEdge(float p, float q, ref float t0, ref float t1)
    {
        if (p == 0f)
        {
            return q >= 0f; // parallel: kept only when inside
        }

        // Negative p means the line enters across this edge, which raises t0; positive p means it
        // leaves, which lowers t1. Once t0 would pass t1, nothing remains.
        float r = q / p;
        if (p < 0f)
        {
            if (r > t1) return false;
            if (r > t0) t0 = r;
        }
        else
        {
            if (r < t0) return false;
            if (r < t1) t1 = r;
        }

        return true;
    }
}

/// <summary>
/// Keeps both layers parented to the map's image. Children sit under the
/// image's own node in the hierarchy, so Valheim's pins and player marker stay
/// on top, and the map's RenderTexture is never touched.
/// </summary>
internal static class MapLayer
{
    private static MapFill _fill;
    private static MapLines _lines;

    internal static void Ensure(Minimap map)
    {
        // Reused while bound to the same Minimap. Unity's null check also catches graphics
        // destroyed elsewhere, which forces a rebuild.
        if (_fill != null && _fill.Map == map)
        {
            return;
        }

        // Old graphics are removed before new ones are made, so at most one pair exists.
        Destroy();
        RawImage image = map.m_mapImageLarge;
        if (image == null)
        {
            return;
        }

        _lines = Create<MapLines>(image, "BaseCoverageLines");
        _lines.Map = map;
        _lines.Image = image;

        // Created after the lines and also moved to first sibling, so the fill ends up first and
        // draws beneath the lines.
        _fill = Create<MapFill>(image, "BaseCoverageFill");
        _fill.Map = map;
        _fill.Image = image;
    }

    private static T Create<T>(RawImage image, string name) where T : MaskableGraphic
    {
        GameObject go = new(name, typeof(RectTransform))
        {
            layer = image.gameObject.layer,
        };

        // Stretched to fill the image exactly, so rectTransform.rect equals the image's rect and
        // MapFrame maps onto the right area.
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(image.transform, false);
        rt.SetAsFirstSibling();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        T g = go.AddComponent<T>();
        // No raycasts, so pointer input still reaches the map.
        g.raycastTarget = false;
        // A neutral start colour; MapFill later replaces it with the layer's opacity.
        g.color = Color.white;
        return g;
    }

    internal static void Destroy()
    {
        if (_fill != null)
        {
            // Object.Destroy takes effect at the end of the frame. The fields are cleared now so
            // Ensure can build new graphics right away.
            Object.Destroy(_fill.gameObject);
        }

        if (_lines != null)
        {
            Object.Destroy(_lines.gameObject);
        }

        _fill = null;
        _lines = null;
    }
}
