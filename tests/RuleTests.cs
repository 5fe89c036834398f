/*
 * The rules the jobs rest on: the shapes' margins, how colliders become shapes, the grid and its
 * outline, the tooltip's text and placement, the map lines' clipping and limit, the ground layer's
 * fade and fallbacks, and the key and config checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BaseCoverage.Tests;

/// <summary>
/// As in the job tests, each test gets its own World, torn down by Dispose.
/// </summary>
public sealed class RuleTests : IDisposable
{
    private readonly World _w = new();

    public void Dispose() => _w.Dispose();

    /// <summary>
    /// Calls Sources.Collect directly for the Protection layer, so shapes are checked without
    /// pressing the key or running frames.
    /// </summary>
    private static List<Shape> Protection()
    {
        List<Shape> shapes = new();
        Sources.Collect(Layer.Proteccion, shapes);
        return shapes;
    }

    /// <summary>
    /// A bare circle with its bounding box set to centre ± r and no collider or owner, so Field can
    /// be tested alone.
    /// </summary>
    private static Shape Circle(float x, float z, float r) =>
        new() { Type = Shape.Kind.Circle, A = new Vector3(x, 0, z), R = r, MinX = x - r, MaxX = x + r, MinZ = z - r, MaxZ = z + r };

    /// <summary>
    /// Reads the cell nearest a world point: row round((z − Z0) / Step) times W plus column
    /// round((x − X0) / Step); with X0 = −11 and step 1, x = 0 is column 11. Points off the grid
    /// are not checked.
    /// </summary>
    private static float At(Field f, float x, float z) =>
        f.Values[Mathf.RoundToInt((z - f.Z0) / f.Step) * f.W + Mathf.RoundToInt((x - f.X0) / f.Step)];

    /// <summary>The map covers the whole 1920 x 1080 screen.</summary>
    private void FullScreenMap()
    {
        // Centred at the image's screen position (960, 540), this rect spans the full 1920 × 1080
        // screen.
        _w.Image.rectTransform.rect = new Rect(-960f, -540f, 1920f, 1080f);
        _w.Map.m_mode = Minimap.MapMode.Large;
    }

    [Theory]
    [InlineData("console")]
    [InlineData("text")]
    [InlineData("map")]
    [InlineData("menu")]
    [InlineData("chat")]
    [InlineData("none")]
    public void Key_DoesNothingWhileTypingOrWhenSetToNone(string why)
    {
        // Each case opens one input that takes typing, or unbinds the key, and the layer must stay
        // Off.
        Console.Visible = why == "console";
        TextInput.Visible = why == "text";
        Minimap.TextInputOpen = why == "map";
        Menu.Visible = why == "menu";
        Chat.instance.Focused = why == "chat";
        if (why == "none")
            Plugin.Key.Value = KeyCode.None;
        _w.Press(why == "none" ? KeyCode.None : KeyCode.F7);
        Assert.Equal(Layer.Apagado, Coverage.Current);
    }

    /// <summary>
    /// Kind 0 with R 10 puts (3, 0, 4) 5 m from A at the origin, so 10 − 5 = 5; kind 1 with R 1
    /// measures to the segment from A to B (0, 4, 0), and (0, 7, 0) is 3 m past B, so 1 − 3 = −2;
    /// kind 3 ignores height, so (3, 100, 4) is still 5 m away; kind 2 gives 0.5 inside the unit
    /// box, −0.5 outside it and −1 once its collider is destroyed.
    /// </summary>
    [Theory]
    [InlineData(0, 3f, 0f, 4f, false, 5f)]
    [InlineData(1, 0f, 7f, 0f, false, -2f)]
    [InlineData(3, 3f, 100f, 4f, false, 5f)]
    [InlineData(2, 0.2f, 0f, 0f, false, 0.5f)]
    [InlineData(2, 2f, 0f, 0f, false, -0.5f)]
    [InlineData(2, 0.2f, 0f, 0f, true, -1f)]
    public void ShapeValue_IsTheSignedMarginOfEachKind(int kind, float x, float y, float z, bool destroyed, float expected)
    {
        BoxCollider box = new GameObject("Box").AddComponent<BoxCollider>();
        if (destroyed)
            Object.Destroy(box);
        Shape s = new()
        {
            Type = (Shape.Kind)kind, B = new Vector3(0, 4, 0), R = kind == 1 ? 1f : 10f, Col = box
        };
        Assert.Equal(expected, s.Value(new Vector3(x, y, z)), 0.0001f);
    }

    /// <summary>
    /// A sphere's radius scales by its largest axis: 2 × 3 = 6. A capsule's radius scales by the
    /// larger cross axis and its height by its own axis, and A is the positive end, half the height
    /// less the radius out: along Y, 6 × 2 / 2 − 3 = 3; along Z, 12 − 1 = 11; along X, 6 − 1 = 5 at
    /// +x, which the 90° turn about Y carries to z = −5.
    /// </summary>
    [Theory]
    [InlineData(-1, 1f, 3f, 2f, 0f, 6f, 0f, 0f, 0f)]
    [InlineData(0, 2f, 1f, 1f, 90f, 1f, 0f, 0f, -5f)]
    [InlineData(1, 3f, 2f, 1f, 0f, 3f, 0f, 3f, 0f)]
    [InlineData(2, 1f, 1f, 4f, 0f, 1f, 0f, 0f, 11f)]
    public void Collect_ScalesAndTurnsSpheresAndCapsules(int direction, float sx, float sy, float sz, float turn,
        float r, float ax, float ay, float az)
    {
        GameObject go = direction < 0
            ? _w.Sphere(0, 0, 2)
            : _w.Area<CapsuleCollider>(0, 0, c => (c.radius, c.height, c.direction) = (1f, 6f, direction));
        go.transform.localScale = new Vector3(sx, sy, sz);
        go.transform.localRotation = Quaternion.Euler(0, turn, 0);
        Shape s = Assert.Single(Protection());
        Assert.Equal(r, s.R, 0.001f);
        Assert.Equal(new Vector3(ax, World.Height + ay, az).ToString(), s.A.ToString());
    }

    /// <summary>
    /// Each case breaks one condition: the collider disabled, the piece inactive, the object off
    /// the character_trigger layer, or an area type other than PlayerBase.
    /// </summary>
    [Theory]
    [InlineData("disabled")]
    [InlineData("inactive")]
    [InlineData("layer")]
    [InlineData("type")]
    public void Collect_SkipsAreasThatAreNotLivePlayerBaseTriggers(string why)
    {
        GameObject go = _w.Sphere(0, 0, 10);
        go.GetComponent<Collider>().enabled = why != "disabled";
        go.transform.root.gameObject.SetActive(why != "inactive");
        go.layer = why == "layer" ? 0 : go.layer;
        go.GetComponent<EffectArea>().m_type = why == "type" ? EffectArea.Type.Heat : EffectArea.Type.PlayerBase;
        Assert.Empty(Protection());
    }

    [Fact]
    public void Field_AtGroundSkipsCellsWithNoTerrainAndOffTheGroundTestsEachShapeAtItsHeight()
    {
        // The ward at x 95 reaches to x 105, past the edge of the 200 m terrain tile.
        _w.Sphere(95, 0, 10);
        _w.Area<BoxCollider>(-50, 0, b => b.size = new Vector3(8, 2, 8));
        Field f = new();
        // At ground, a cell with no terrain under it is Outside even inside the ward: x 98 is
        // covered, x 102 is not; off the ground x 102 counts.
        f.Compute(Protection(), 1f, true);
        Assert.True(At(f, 98, 0) > 0f);
        Assert.Equal(Field.Outside, At(f, 102, 0));
        f.Compute(Protection(), 1f, false);
        Assert.True(At(f, 102, 0) > 0f);
        // Off the ground a raised box is tested at its own height.
        Assert.True(At(f, -50, 0) > 0f);
    }

    /// <summary>
    /// Radius 10 at step 1 gives a grid from −11, one cell past the circle, 23 cells a side; radius
    /// 1000 at step 1 would be 2003 a side, so the step doubles to 2 and the grid is 2 × 1002 / 2 +
    /// 1 = 1003 a side.
    /// </summary>
    [Theory]
    [InlineData(10f, 1f, -11f, 23)]
    [InlineData(1000f, 2f, -1002f, 1003)]
    public void FieldCompute_SizesTheGridAndDoublesTheStepPastMaxCells(float r, float step, float x0, int w)
    {
        Field f = new();
        f.Compute(new List<Shape> { Circle(0, 0, r) }, 1f, false);
        Assert.Equal((step, x0, w, w), (f.Step, f.X0, f.W, f.H));
        // The corner cell lies outside the circle and holds Field.Outside, while the centre holds
        // the full radius.
        Assert.Equal(Field.Outside, f.Values[0]);
        Assert.Equal(r, At(f, 0, 0));
    }

    /// <summary>
    /// Circles on corners of the unit cell, step 1: r 0.5 on one corner cuts the two sides meeting
    /// there. With two diagonal corners covered, r 0.5 keeps them apart and cuts off each, while r
    /// 0.8 joins them across the centre, so the cuts wrap the two uncovered corners instead.
    /// </summary>
    [Theory]
    [InlineData("0,0", 0.5f, "bottom-left")]
    [InlineData("1,0", 0.5f, "bottom-right")]
    [InlineData("1,1", 0.5f, "right-top")]
    [InlineData("0,1", 0.5f, "left-top")]
    [InlineData("0,0 1,1", 0.5f, "bottom-left right-top")]
    [InlineData("0,0 1,1", 0.8f, "bottom-right left-top")]
    [InlineData("1,0 0,1", 0.5f, "bottom-right left-top")]
    [InlineData("1,0 0,1", 0.8f, "bottom-left right-top")]
    public void Trace_CutsSingleCornersAndBothSaddles(string centres, float r, string expected)
    {
        Field f = new();
        f.Compute(centres.Split(' ').Select(c => c.Split(',')).Select(c => Circle(float.Parse(c[0]), float.Parse(c[1]), r)).ToList(), 1f, false);
        // Checks x before y, so a point at a corner reads as left or right.
        string Side(Vector2 p) => p.x < 1e-4f ? "left" : p.x > 1 - 1e-4f ? "right" : p.y < 1e-4f ? "bottom" : "top";
        List<string> cut = new();
        // Keeps only segments whose midpoint lies strictly inside the unit square, writing each as
        // its two sides sorted so direction does not matter.
        for (int i = 0; i < f.Edges.Count; i += 2)
        {
            Vector2 m = (f.Edges[i] + f.Edges[i + 1]) / 2f;
            if (m.x > 0 && m.x < 1 && m.y > 0 && m.y < 1)
                cut.Add(string.Join("-", new[] { Side(f.Edges[i]), Side(f.Edges[i + 1]) }.OrderBy(s => s)));
        }
        Assert.Equal(expected, string.Join(" ", cut.OrderBy(s => s)));
    }

    /// <summary>
    /// (0.5, 0.5) averages the cells at (0,0), (1,0), (0,1) and (1,1): (10 + 9 + 9 + 8.5858) / 4 =
    /// 9.14645; x −11.5 is half a cell before the first column at −11, and z 11 is on the last row,
    /// and both give Outside.
    /// </summary>
    [Theory]
    [InlineData(0.5f, 0.5f, 9.14645f)]
    [InlineData(-11.5f, 0f, Field.Outside)]
    [InlineData(0f, 11f, Field.Outside)]
    public void Sample_InterpolatesFourCellsAndIsOutsidePastTheLastOnes(float x, float z, float expected)
    {
        Field f = new();
        f.Compute(new List<Shape> { Circle(0, 0, 10) }, 1f, false);
        Assert.Equal(expected, f.Sample(x, z), 0.001f);
    }

    [Fact]
    public void ProtectionAt_NamesEachOwnerOnceByItsStrongestShape()
    {
        // The second collider joins the same root with radius 12, so the owner is named once, with
        // its larger 12 m shape.
        GameObject first = _w.Sphere(0, 0, 10);
        GameObject second = new("PlayerBase") { layer = first.layer };
        second.transform.SetParent(first.transform.root, false);
        second.AddComponent<SphereCollider>().radius = 12;
        second.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        _w.Switch(Layer.Proteccion);
        Assert.Equal("Protected by: Ward (12 m)", Coverage.ProtectionAt(0, 0, out bool covered));
        Assert.True(covered);
    }

    /// <summary>
    /// At x 60 the ward lies beyond an active distance of 50; at x 150 it lies within 160 but past
    /// the terrain tile; both give null and covered false.
    /// </summary>
    [Theory]
    [InlineData(60f, 50f)]
    [InlineData(150f, 160f)]
    public void ProtectionAt_SaysNothingOutsideTheActiveAreaOrWithNoGround(float x, float active)
    {
        _w.Sphere(x, 0, 20);
        ZNetScene.instance.ActiveDistance = active;
        _w.Switch(Layer.Proteccion);
        Assert.Null(Coverage.ProtectionAt(x, 0, out bool covered));
        Assert.False(covered);
    }

    /// <summary>
    /// At 5 px a metre, 2.2 m is 11 px from the bench, within 12 px, and 2.6 m is 13 px, beyond it;
    /// the tooltip appears only when the bench is picked.
    /// </summary>
    [Theory]
    [InlineData(2.2f, true)]
    [InlineData(2.6f, false)]
    public void Hover_PicksAWorkbenchWithinTwelvePixels(float metres, bool picked)
    {
        CraftingStation bench = _w.Bench(0, 0, 20);
        _w.Map.m_mode = Minimap.MapMode.Large;
        _w.PointAt(metres, 0);
        _w.Switch(Layer.Alcance);
        Assert.Equal(picked, Hover.Workbench == bench);
        Assert.Equal(picked, Hover.Text != null);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Tooltip_IsNotShownOverThePanelOrWithTheMapClosed(bool overPanel)
    {
        _w.Sphere(0, 0, 10);
        FullScreenMap();
        _w.Press();
        Rect panel = GUI.Drawn[0].Rect;
        // Puts the pointer 10 px inside the panel's top-left corner, turning the panel's top-down
        // y into pointer y from the bottom.
        ZInput.pointerPosition = new Vector3(panel.x + 10f, 1080f - panel.y - 10f, 0f);
        _w.Map.m_mode = overPanel ? Minimap.MapMode.Large : Minimap.MapMode.Small;
        _w.Run(0.2f);
        Assert.Null(Hover.Text);
    }

    /// <summary>
    /// x 1900 is near the right edge, so the box flips left of the pointer; pointer y 20 from the
    /// bottom is GUI y 1060, so it flips above; the centre does neither.
    /// </summary>
    [Theory]
    [InlineData(1900f, 540f, true, false)]
    [InlineData(960f, 20f, false, true)]
    [InlineData(960f, 540f, false, false)]
    public void Tooltip_FlipsAtTheScreenEdges(float x, float y, bool left, bool above)
    {
        FullScreenMap();
        ZInput.pointerPosition = new Vector3(x, y, 0f);
        _w.Press();
        Rect box = GUI.Drawn[^3].Rect;
        Assert.Equal((left, above), (box.x < x, box.y < 1080f - y));
    }

    [Fact]
    public void MapLines_AreClippedToTheMap()
    {
        _w.Sphere(0, 0, 10);
        _w.Map.m_mode = Minimap.MapMode.Large;
        // 100 px a metre: the map shows x 5..15 and z -5..5, which the edge at x = 10 crosses.
        _w.View(10, 0, 10);
        _w.Press();
        List<UnityEngine.UI.UIVertex> verts = World.Graphic("BaseCoverageLines").Mesh.Vertices;
        // At least one quad survives clipping, and at least one is dropped.
        Assert.InRange(verts.Count, 4, Coverage.Field.Edges.Count / 2 * 4 - 4);
        // Every vertex stays within the ±500 px image, allowing 1.5 px.
        Assert.All(verts, v => Assert.True(Mathf.Abs(v.position.x) < 501.5f && Mathf.Abs(v.position.y) < 501.5f));
    }

    [Fact]
    public void MapLines_PastTheVertexLimitDropTheRestWithOneWarning()
    {
        Plugin.GridStep.Value = 0.5f;
        Plugin.GroundLayer.Value = false;
        // Nine benches of 60 m range, 130 m apart in a 3 × 3 block, with step 0.5 give a dense
        // outline.
        for (int i = -1; i <= 1; i++)
        {
            for (int j = -1; j <= 1; j++)
                _w.Bench(i * 130, j * 130, 60);
        }
        _w.Map.m_mode = Minimap.MapMode.Large;
        _w.View(0, 0, 400);
        _w.Switch(Layer.Alcance);
        // Widening the view after the switch builds the lines again, so the warning must stay at
        // one across both builds.
        _w.View(0, 0, 420);
        _w.Run(0.2f);
        // The count stops at most three vertices below 65000 and never above it.
        Assert.InRange(World.Graphic("BaseCoverageLines").Mesh.currentVertCount, 64997, 65000);
        Assert.Equal(1, _w.Count("Too many edge segments"));
    }

    [Theory]
    [InlineData("indoors")]
    [InlineData("off")]
    [InlineData("disabled")]
    [InlineData("map")]
    public void Ground_IsHiddenIndoorsOffDisabledOrUnderTheLargeMap(string why)
    {
        // Each case removes one condition for showing the ground, which must then hide within one
        // frame.
        _w.Sphere(0, 0, 10);
        _w.Press();
        Assert.True(GameObject.Find("BaseCoverageGround").activeSelf);
        _w.Player.Indoors = why == "indoors";
        Plugin.GroundLayer.Value = why != "disabled";
        _w.Map.m_mode = why == "map" ? Minimap.MapMode.Large : Minimap.MapMode.Small;
        if (why == "off")
            _w.Switch(Layer.Apagado);
        _w.Run(0.1f);
        Assert.False(GameObject.Find("BaseCoverageGround").activeSelf);
    }

    [Fact]
    public void Ground_FadesOverTheLastSixMetresOfTheRadius()
    {
        // A 100 m ward covers the whole 20 m ground radius, so only the fade changes alpha.
        _w.Sphere(0, 0, 100);
        Plugin.GroundRadius.Value = 20f;
        _w.Press();
        Color32[] colors = World.Ground.colors32;
        // With side 2 × 20 + 1 = 41, centre + 10, + 17 and + 20 are the cells 10, 17 and 20 m east
        // of the player; the fade runs from 14 to 20 m, so 17 m is halfway, 35 of 71, and 20 m is
        // 0.
        const int centre = 20 * 41 + 20;
        Assert.Equal((71, 35, 0), (colors[centre + 10].a, colors[centre + 17].a, colors[centre + 20].a));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Ground_FallsBackToSpritesOrLogsAndTurnsOffWithNoShader(bool sprites)
    {
        // Shader.Installed is static, so a copy is kept and restored in finally for the tests that
        // follow.
        Dictionary<string, string[]> saved = new(Shader.Installed);
        Shader.Installed.Remove("Hidden/Internal-Colored");
        // With no shader left, the error is logged and the ground setting itself is turned off.
        if (!sprites)
            Shader.Installed.Clear();
        try
        {
            _w.Sphere(0, 0, 10);
            _w.Press();
            Assert.Equal(sprites, Plugin.GroundLayer.Value);
            Assert.Equal(sprites ? 0 : 1, _w.Count("[Error  :BaseCoverage] No shader for the ground layer"));
            if (sprites)
            {
                Material m = GameObject.Find("BaseCoverageGround").GetComponent<MeshRenderer>().sharedMaterial;
                // The fallback draws with Sprites/Default, ZTest 0 and queue 3900.
                Assert.Equal(("Sprites/Default", 0, 3900), (m.shader.name, m.GetInt("_ZTest"), m.renderQueue));
            }
        }
        finally
        {
            foreach (KeyValuePair<string, string[]> kv in saved)
                Shader.Installed[kv.Key] = kv.Value;
        }
    }

    [Fact]
    public void Config_ReloadsOnAnyChangedWriteTimeEvenAnOlderOne()
    {
        // 4.1 s with no change on disk must not reload.
        _w.Run(4.1f);
        Assert.Equal(0, _w.Count("Config reloaded"));
        // Moving the write time an hour back still triggers a reload within 2.1 s, so an older
        // time counts as a change.
        File.SetLastWriteTimeUtc(_w.ConfigPath, File.GetLastWriteTimeUtc(_w.ConfigPath).AddHours(-1));
        _w.Run(2.1f);
        Assert.Equal(1, _w.Count("Config reloaded"));
    }
}
