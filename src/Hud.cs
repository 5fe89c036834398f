/*
 * Draws a small screen panel over the large map with Unity's immediate-mode GUI. The panel holds a
 * key badge and three layer segments, plus a two-row legend unless the layer is Layer.Apagado. A
 * tooltip follows the pointer while Hover.Text is set. OnGUI works only in Layout and Repaint
 * events: it builds the styles and generated textures once, then draws everything under one
 * scaling GUI matrix. Each pass records the panel's screen rectangle in static fields, so
 * PanelContains can test pointer positions from outside the GUI pass. Generated textures are kept
 * in a list and destroyed with the component.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BaseCoverage;

/// <summary>
/// The minimap overlay. GUI.Box paints a rounded fill and border in a single
/// call, and the textures are generated in code.
/// </summary>
internal sealed class Hud : MonoBehaviour
{
    /// <summary>
    /// Panel width in unscaled layout units. On a 1080-pixel-high screen with PanelScale at 1,
    /// UiScale is 1.08 and the panel is about 354 pixels wide.
    /// </summary>
    private const float PanelW = 328f;
    private const float Margin = 32f;
    private const float Pad = 14f;

    /// <summary>
    /// Every texture built by Rounded and Diamond, so OnDestroy can release them; the shared white
    /// texture is never added.
    /// </summary>
    private readonly List<Texture2D> _textures = new();

    private GUIStyle _panel, _keycap, _keyText, _hint, _segOn, _segOff, _legend, _tip, _tipBox;
    private Texture2D _white, _diamond;
    /// <summary>
    /// Static so the static PanelContains can read them. The rectangle is in screen pixels with a
    /// bottom-left origin, not in GUI units.
    /// </summary>
    private static Rect _panelScreen;
    private static bool _panelShown;

    /// <summary>
    /// True only while the last OnGUI pass drew the panel and the point, in screen pixels measured
    /// from the bottom-left, falls inside it.
    /// </summary>
    internal static bool PanelContains(Vector2 screen)
    {
        return _panelShown && _panelScreen.Contains(screen);
    }

    /// <summary>
    /// Grows with screen height so the panel keeps its proportion: a height of 1000 with PanelScale
    /// 1 gives exactly 1.
    /// </summary>
    private static float UiScale => Plugin.PanelScale.Value * Screen.height / 1000f;

    private void OnGUI()
    {
        // Cleared first on every call, so PanelContains turns false as soon as the map closes or
        // the local player is gone.
        _panelShown = false;
        Minimap map = Minimap.instance;
        if (Player.m_localPlayer == null || map == null || map.m_mode != Minimap.MapMode.Large)
        {
            return;
        }

        EventType type = Event.current.type;
        if (type != EventType.Repaint && type != EventType.Layout)
        {
            return;
        }

        // Styles are built here inside OnGUI because GUI.skin is only available during a GUI pass.
        EnsureStyles();
        // Lay out in unscaled units and let the GUI matrix scale everything once.
        float s = UiScale;
        Matrix4x4 previous = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
        // Screen size in unscaled units, so right-aligned and edge-clamped rectangles land
        // correctly once the matrix scales them.
        float screenW = Screen.width / s;
        float screenH = Screen.height / s;

        DrawPanel(screenW, s);
        DrawTooltip(screenW, screenH, s);
        // Restored so GUI code drawing after this component is not scaled.
        GUI.matrix = previous;
    }

    private void DrawPanel(float screenW, float s)
    {
        Layer layer = Coverage.Current;
        bool off = layer == Layer.Apagado;
        // 84 units hold the badge and segment rows. 142 adds the two legend rows at 84 and 110
        // plus bottom padding.
        float h = off ? 84f : 142f;
        Rect r = new(screenW - Margin - PanelW, Margin, PanelW, h);
        _panelShown = true;
        // GUI rectangles grow downward from the top while screen pointer positions grow upward, so
        // the bottom edge is flipped through Screen.height and every value is multiplied by s.
        _panelScreen = new Rect(r.x * s, Screen.height - (r.y + r.height) * s, r.width * s, r.height * s);

        GUI.Box(r, GUIContent.none, _panel);

        // Key badge and switching hint.
        string key = KeyName(Plugin.Key.Value);
        // The badge is at least 26 units wide; otherwise it grows with the key name plus 10 units
        // of side padding.
        float keyW = Mathf.Max(26f, _keyText.CalcSize(new GUIContent(key)).x + 10f);
        Rect badge = new(r.x + Pad, r.y + 10f, keyW, 26f);
        GUI.Box(badge, GUIContent.none, _keycap);
        GUI.Label(badge, key, _keyText);
        GUI.Label(new Rect(badge.xMax + 10f, badge.y, 200f, 26f),
            Lang.T("switches layer", "cambia de capa"), _hint);

        // Three segments: Protection / Range / Off.
        float segW = (PanelW - 2 * Pad - 4f) / 3f;
        // The order must match Layer's numeric values, since segment i is highlighted when
        // (int)layer equals i. With PanelW 328, each segment is (328 − 28 − 4) / 3 ≈ 98.7 units
        // wide, leaving two 2-unit gaps.
        string[] names =
        {
            Lang.T("Protection", "Protección"),
            Lang.T("Range", "Alcance"),
            Lang.T("Off", "Apagado"),
        };
        Rect segY = new(r.x + Pad, r.y + 44f, segW, 27f);
        for (int i = 0; i < 3; i++)
        {
            GUI.Box(new Rect(r.x + Pad + i * (segW + 2f), segY.y, segW, segY.height),
                names[i], (int)layer == i ? _segOn : _segOff);
        }

        // With the layer off, the panel is short and no legend is drawn.
        if (off)
        {
            return;
        }

        // Legend.
        Rect line1 = new(r.x + Pad, r.y + 84f, PanelW - 2 * Pad, 24f);
        Rect line2 = new(line1.x, line1.y + 26f, line1.width, 24f);
        if (layer == Layer.Proteccion)
        {
            Swatch(line1, Style.ProtectEdge, WithAlpha(Style.ProtectFill, 0.45f));
            GUI.Label(Text(line1), Lang.T("Protected: monsters do not spawn",
                "Protegido: no aparecen monstruos"), _legend);
            // A grey border around a transparent centre stands for uncovered ground.
            Swatch(line2, Style.OpenAccent, new Color(0, 0, 0, 0));
            GUI.Label(Text(line2), Lang.T("No color: monsters can spawn",
                "Sin color: pueden aparecer monstruos"), _legend);
        }
        else
        {
            Swatch(line1, Style.RangeEdge, WithAlpha(Style.RangeFill, 0.30f));
            GUI.Label(Text(line1), Lang.T("Range to build and repair",
                "Alcance para construir y reparar"), _legend);
            // The diamond texture is white, so GUI.color sets the marker's colour. The previous
            // colour is restored so later labels are not tinted.
            Color saved = GUI.color;
            GUI.color = Style.RangeEdge;
            GUI.DrawTexture(new Rect(line2.x + 1f, line2.y + (line2.height - 16f) / 2f, 16f, 16f),
                _diamond);
            GUI.color = saved;
            GUI.Label(Text(line2), Sources.Localize(Sources.WorkbenchName), _legend);
        }
    }

    /// <summary>
    /// The text column starts 28 units in, leaving room at the row's left for the 18-unit swatch or
    /// the 16-unit diamond.
    /// </summary>
    private static Rect Text(Rect row)
    {
        return new Rect(row.x + 28f, row.y, row.width - 28f, row.height);
    }

    /// <summary>
    /// Draws an 18-unit square centred vertically: the border colour over the whole square, then a
    /// 2-unit inset painted with the panel background before the fill. This way a translucent fill
    /// blends with the panel, not with the border colour beneath it.
    /// </summary>
    private void Swatch(Rect row, Color border, Color fill)
    {
        Rect sw = new(row.x, row.y + (row.height - 18f) / 2f, 18f, 18f);
        Fill(sw, border);
        Rect inner = new(sw.x + 2f, sw.y + 2f, sw.width - 4f, sw.height - 4f);
        Fill(inner, Style.PanelBg);
        Fill(inner, fill);
    }

    /// <summary>
    /// Tints the white texture with c; GUI.color is restored afterwards.
    /// </summary>
    private void Fill(Rect r, Color c)
    {
        Color saved = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, _white);
        GUI.color = saved;
    }

    private void DrawTooltip(float screenW, float screenH, float s)
    {
        if (string.IsNullOrEmpty(Hover.Text))
        {
            return;
        }

        // The pointer position is in screen pixels from the bottom-left; it is flipped and divided
        // by s to match the scaled GUI space.
        Vector3 p = ZInput.pointerPosition;
        Vector2 m = new(p.x / s, (Screen.height - p.y) / s);
        GUIContent content = new(Hover.Text);
        Vector2 size = _tip.CalcSize(content);
        // Placed 16 units right of and 14 below the pointer, and flipped left or above when it
        // would pass the screen edge minus 4. Example: pointer x 1700, layout width 1777, tooltip
        // width 150 gives xMax 1866, so x becomes 1700 − 12 − 150 = 1538.
        Rect r = new(m.x + 16f, m.y + Pad, size.x + 22f, size.y + 10f);
        if (r.xMax > screenW - 4f)
        {
            r.x = m.x - 12f - r.width;
        }
        if (r.yMax > screenH - 4f)
        {
            r.y = m.y - 10f - r.height;
        }

        GUI.Box(r, GUIContent.none, _tipBox);
        // A 3-unit bar in Hover.Accent runs down the tooltip's inner left edge.
        Fill(new Rect(r.x + 3f, r.y + 4f, 3f, r.height - 8f), Hover.Accent);
        GUI.Label(new Rect(r.x + Pad, r.y + 5f, size.x, size.y), content, _tip);
    }

    /// <summary>
    /// Alpha0 to Alpha9 show as bare digits (Alpha3 becomes "3"), None shows a dash, and any other
    /// key shows its enum name.
    /// </summary>
    private static string KeyName(KeyCode key)
    {
        return key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9
            ? (key - KeyCode.Alpha0).ToString()
            : key == KeyCode.None ? "—" : key.ToString();
    }

    private static Color WithAlpha(Color c, float a)
    {
        return new Color(c.r, c.g, c.b, a);
    }

    private void EnsureStyles()
    {
        // All styles are built together, so a set _panel means the rest exist too.
        if (_panel != null)
        {
            return;
        }

        _white = Texture2D.whiteTexture;
        _diamond = Diamond(32);

        _panel = Box(Rounded(8, Style.PanelBg, new Color32(72, 72, 76, 230)), 8);
        _keycap = Box(Rounded(4, new Color32(68, 68, 72, 255), new Color32(150, 150, 155, 255)), 4);
        _tipBox = Box(Rounded(4, new Color32(28, 28, 30, 240), new Color32(70, 70, 74, 240)), 4);

        _segOn = Box(Rounded(4, new Color32(232, 232, 232, 255), new Color32(232, 232, 232, 255)), 4);
        _segOff = Box(Rounded(4, new Color32(56, 56, 60, 255), new Color32(96, 96, 100, 255)), 4);
        _segOn.normal.textColor = new Color32(24, 24, 26, 255);
        _segOn.fontStyle = FontStyle.Bold;
        _segOff.normal.textColor = new Color32(205, 205, 208, 255);
        // The segment styles share centred 13-point text; only colour and weight differ.
        foreach (GUIStyle s in new[] { _segOn, _segOff })
        {
            s.alignment = TextAnchor.MiddleCenter;
            s.fontSize = 13;
        }

        _keyText = Label(13, new Color32(240, 240, 240, 255), FontStyle.Bold, TextAnchor.MiddleCenter);
        _hint = Label(13, new Color32(200, 200, 204, 255), FontStyle.Normal, TextAnchor.MiddleLeft);
        _legend = Label(14, new Color32(236, 236, 238, 255), FontStyle.Normal, TextAnchor.MiddleLeft);
        _tip = Label(14, new Color32(246, 246, 246, 255), FontStyle.Bold, TextAnchor.UpperLeft);
    }

    private static GUIStyle Label(int size, Color color, FontStyle style, TextAnchor anchor)
    {
        // Starts from the skin's label and removes padding, margin, wrapping and rich text, so
        // CalcSize returns exactly the drawn size used for the badge and tooltip.
        return new GUIStyle(GUI.skin.label)
        {
            fontSize = size,
            fontStyle = style,
            alignment = anchor,
            wordWrap = false,
            richText = false,
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0),
            normal = { textColor = color },
        };
    }

    private static GUIStyle Box(Texture2D tex, int r)
    {
        // A fresh style with only a background. A border of r + 1 on each side makes it
        // nine-sliced, so the rounded corners keep their size and only the middle stretches.
        return new GUIStyle
        {
            normal = { background = tex },
            border = new RectOffset(r + 1, r + 1, r + 1, r + 1),
            padding = new RectOffset(0, 0, 0, 0),
        };
    }

    /// <summary>Rounded rectangle with a thin border, anti-aliased edges.</summary>
    private Texture2D Rounded(int r, Color fill, Color border)
    {
        // Just big enough for two corners plus a few middle pixels: r = 8 gives 20 × 20, leaving 2
        // stretchable pixels inside the r + 1 borders.
        int size = 2 * r + 4;
        Texture2D tex = new(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        Color[] px = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Clamping the pixel centre into the inner square finds its nearest point, so d is
                // the signed distance to the rounded outline: negative inside, positive outside.
                float cx = Mathf.Clamp(x + 0.5f, r, size - r);
                float cy = Mathf.Clamp(y + 0.5f, r, size - r);
                float d = new Vector2(x + 0.5f - cx, y + 0.5f - cy).magnitude - r;
                // edge fades alpha over one pixel around the outline, and inside shifts the colour
                // from fill to border between d = −1.5 and d = −0.5. Example with r = 8: pixel (0,
                // 10) has d = 7.5 − 8 = −0.5, an opaque border pixel; pixel (1, 10) has d = −1.5,
                // pure fill.
                float edge = Mathf.Clamp01(0.5f - d);
                float inside = Mathf.Clamp01(d + 1.5f);
                Color c = Color.Lerp(fill, border, inside);
                c.a *= edge;
                px[y * size + x] = c;
            }
        }

        tex.SetPixels(px);
        tex.Apply(false);
        _textures.Add(tex);
        return tex;
    }

    private Texture2D Diamond(int size)
    {
        Texture2D tex = new(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        Color[] px = new Color[size * size];
        float c = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Manhattan distance from the centre gives a diamond whose tips stop 2 pixels
                // short of the edges. For size 32 the half-diagonal is 14, and alpha fades across
                // one pixel at the outline. The colour is white so GUI.color can tint it.
                float d = Mathf.Abs(x + 0.5f - c) + Mathf.Abs(y + 0.5f - c) - (c - 2f);
                px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - d));
            }
        }

        tex.SetPixels(px);
        tex.Apply(false);
        _textures.Add(tex);
        return tex;
    }

    private void OnDestroy()
    {
        // Also clears the shared flag, so PanelContains stops reporting hits once the overlay is
        // gone.
        _panelShown = false;
        foreach (Texture2D t in _textures)
        {
            // The null check also skips textures Unity has already destroyed.
            if (t != null)
            {
                Destroy(t);
            }
        }

        _textures.Clear();
    }
}
