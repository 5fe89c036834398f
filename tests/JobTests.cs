/*
 * One test for each job of the plugin, through Plugin as the host loads it: a world, key presses,
 * the map and the pointer, then what the plugin shows.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BaseCoverage.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test starts from its own World with a
/// freshly loaded plugin, and Dispose tears that World down afterwards.
/// </summary>
public sealed class JobTests : IDisposable
{
    private readonly World _w = new();

    public void Dispose() => _w.Dispose();

    /// <summary>
    /// Keeps the text of every drawn item except textures and empty strings, in draw order, so
    /// tests can compare the panel and tooltip wording as one exact sequence.
    /// </summary>
    internal static string[] Texts() =>
        GUI.Drawn.Where(d => d.Kind != "Texture" && d.Text != "").Select(d => d.Text).ToArray();

    /// <summary>Outline segments long enough to become a ribbon on the ground.</summary>
    internal static int Ribbons()
    {
        var e = Coverage.Field.Edges;
        // Edges stores the outline as consecutive point pairs, segment i running from e[2i] to
        // e[2i+1]; pairs shorter than 1e-4 are not counted, and tests multiply the result by the
        // four vertices each ribbon adds to the ground mesh.
        return Enumerable.Range(0, e.Count / 2).Count(i => (e[2 * i + 1] - e[2 * i]).magnitude >= 1e-4f);
    }

    private static void Near(float x, float y, Vector3 p)
    {
        Assert.Equal(x, p.x, 0.05f);
        Assert.Equal(y, p.y, 0.05f);
    }

    [Fact]
    public void Load_WritesTheEightSettingsAndAddsTheHud()
    {
        string cfg = File.ReadAllText(_w.ConfigPath);
        // Each string is matched anywhere in the file, so this proves the sections, defaults and
        // "From a to b" range lines exist, but not which key a range belongs to.
        foreach (string s in new[]
                 {
                     "[General]", "Key = F7", "RefreshSeconds = 1.5", "From 0.5 to 10", "GridStep = 1", "From 0.5 to 4",
                     "[Ground]", "Enabled = true", "Radius = 60", "From 10 to 120", "OnTop = true",
                     "[Map]", "PanelScale = 1", "From 0.5 to 2.5", "[Debug]", "SelfCheck = false"
                 })
            Assert.Contains(s, cfg);
        Assert.NotNull(_w.PluginObject.GetComponent<Hud>());
        // Count counts occurrences in the captured console output; zero means loading wrote no
        // error-level line.
        Assert.Equal(0, _w.Count("[Error"));
    }

    [Fact]
    public void Key_CyclesProtectionRangeOffAndOffClears()
    {
        // A ward and a workbench give both layers something to draw, so the Range step can show a
        // non-empty field.
        _w.Sphere(0, 0, 10);
        _w.Bench(0, 0, 20);
        _w.Press();
        Assert.Equal(Layer.Proteccion, Coverage.Current);
        _w.Press();
        Assert.Equal(Layer.Alcance, Coverage.Current);
        Assert.False(Coverage.Field.Empty);
        _w.Press();
        Assert.Equal(Layer.Apagado, Coverage.Current);
        // Switching to Off must clear the field and the shape list, not just hide them.
        Assert.True(Coverage.Field.Empty);
        Assert.Empty(Coverage.Shapes);
        // After rebinding to G, pressing G turns the layer on again from Off, so the key is read
        // from the setting's current value.
        Plugin.Key.Value = KeyCode.G;
        _w.Press(KeyCode.G);
        Assert.Equal(Layer.Proteccion, Coverage.Current);
    }

    [Fact]
    public void Protection_TurnsPlayerBaseAreasIntoShapesAndTracesTheField()
    {
        _w.Sphere(0, 0, 10);
        // The root "Hall(Clone) 2" has no Piece, and the shape's label is expected to be "Hall";
        // the box's Shown value of 5 is half its 10 m side.
        _w.Area<BoxCollider>(40, 0, c => c.size = new Vector3(10, 10, 10), root: "Hall(Clone) 2");
        _w.Area<MeshCollider>(0, 40, c => c.size = new Vector3(8, 8, 8), root: "Cave");
        // A Fire area is not a player-base area, so it must yield no shape and no log line.
        _w.Area<SphereCollider>(0, -40, c => c.radius = 5, type: EffectArea.Type.Fire);
        _w.Press();
        _w.Run(3f);
        // Exactly two shapes in this order: the ward sphere owned by its Piece, then the box; the
        // mesh collider and the fire area yield none.
        Assert.Collection(Coverage.Shapes,
            s => Assert.Equal((Shape.Kind.Sphere, "Ward", true), (s.Type, s.Label, s.Owner is Piece)),
            s => Assert.Equal((Shape.Kind.Collider, "Hall", 5f), (s.Type, s.Label, s.Shown)));
        Assert.Equal(1, _w.Count("MeshCollider on Cave: not drawn"));
        Assert.Equal(1, _w.Count("BoxCollider on Hall(Clone) 2: tested with Collider.ClosestPoint"));
        // The ward's margin at its centre is its 10 m radius, so the sampled value must exceed 9.
        Assert.True(Coverage.Field.Sample(0, 0) > 9f);
        Assert.NotEmpty(Coverage.Field.Edges);
        // Only the ward's circle lies within 20 m of the origin, since the box sits at x 40, so
        // those outline points must be 10 m out, within 0.2.
        foreach (Vector2 p in Coverage.Field.Edges.Where(p => p.magnitude < 20f))
            Assert.InRange(p.magnitude, 9.8f, 10.2f);
    }

    [Fact]
    public void Range_DrawsWorkbenchesAsCirclesOfTheirBuildRange()
    {
        CraftingStation bench = _w.Bench(10, 0, 20);
        // A station named "$piece_forge" is expected to produce no shape, so only the first bench
        // appears.
        _w.Bench(-30, 0, 15, "$piece_forge");
        _w.Switch(Layer.Alcance);
        Shape s = Assert.Single(Coverage.Shapes);
        Assert.Equal((Shape.Kind.Circle, 20f, "Workbench"), (s.Type, s.R, s.Label));
        Assert.Same(bench, s.Owner);
        // (25, 0) is 15 m from the bench at (10, 0), inside its 20 m range, so the field is
        // positive there.
        Assert.True(Coverage.Field.Sample(25, 0) > 0f);
    }

    [Fact]
    public void MapFill_IsOneTexelPerCellAlignedWithTheGridAndFollowsTheMap()
    {
        _w.Sphere(0, 0, 10);
        _w.Map.m_mode = Minimap.MapMode.Large;
        _w.Press();
        Field f = Coverage.Field;
        MaskableGraphic fill = World.Graphic("BaseCoverageFill");
        Texture2D tex = Assert.IsType<Texture2D>(fill.mainTexture);
        Assert.Equal((f.W, f.H), (tex.width, tex.height));
        // Values may hold more than W × H entries, so only the grid's cells are counted; every
        // covered cell must be an opaque texel and no other texel may be.
        Assert.Equal(f.Values.Take(f.W * f.H).Count(v => v > 0f), tex.GetPixels32().Count(p => p.a > 0));
        // The map shows 200 m over 1000 px, 5 px a metre, centred on the origin; vertex 0 is the
        // grid's lower-left corner, half a step before the first cell centre at X0, Z0, and with
        // the default 1 m step the grid spans W by H metres.
        Near((f.X0 - f.Step / 2) * 5, (f.Z0 - f.Step / 2) * 5, fill.Mesh.Vertices[0].position);
        Near((f.X0 - f.Step / 2 + f.W) * 5, (f.Z0 - f.Step / 2 + f.H) * 5, fill.Mesh.Vertices[2].position);

        // Panning 20 m east must shift the fill 20 × 5 = 100 px left while keeping the same
        // texture.
        _w.View(20, 0, 200);
        _w.Run(0.2f);
        Assert.Same(tex, fill.mainTexture);
        Near((f.X0 - f.Step / 2 - 20) * 5, (f.Z0 - f.Step / 2) * 5, fill.Mesh.Vertices[0].position);

        // At 10 m across, 100 px a metre, the grid of about 23 m is wider than the map, so its
        // corners are clamped to the image's ±500 px edges.
        _w.View(0, 0, 10);
        _w.Run(0.2f);
        Near(-500, -500, fill.Mesh.Vertices[0].position);
        Near(500, 500, fill.Mesh.Vertices[2].position);
    }

    [Fact]
    public void MapLines_OutlineProtectionAndRangeWithMarkersAndTheHoveredCircle()
    {
        _w.Sphere(0, 0, 10);
        _w.Bench(0, 0, 20);
        _w.Map.m_mode = Minimap.MapMode.Large;
        _w.PointAt(60, 60);
        _w.Press();
        VertexHelper lines = World.Graphic("BaseCoverageLines").Mesh;
        // In the Protection layer each outline segment becomes one quad of four vertices.
        Assert.Equal(Coverage.Field.Edges.Count / 2 * 4, lines.currentVertCount);

        _w.Press();
        int segments = Coverage.Field.Edges.Count / 2;
        lines = World.Graphic("BaseCoverageLines").Mesh;
        // In the Range layer each segment takes eight vertices and two more quads are added; the
        // last quad sits at y 5 while nothing is hovered.
        Assert.Equal(segments * 8 + 2 * 4, lines.currentVertCount);
        Assert.Equal(5f, lines.Vertices[^4].position.y, 0.01f);

        // Hovering the bench at the origin adds its circle, 72 segments of two quads each, and the
        // last quad moves to y 7.
        _w.PointAt(0, 0);
        _w.Run(0.2f);
        lines = World.Graphic("BaseCoverageLines").Mesh;
        Assert.Equal(segments * 8 + 2 * 72 * 4 + 2 * 4, lines.currentVertCount);
        Assert.Equal(7f, lines.Vertices[^4].position.y, 0.01f);
    }

    [Fact]
    public void Tooltip_NamesTheStrongestOwnersOrOpenGroundOrTheHoveredWorkbench()
    {
        Localization.instance.Words["$piece_hearth"] = "Hearth";
        _w.Sphere(0, 0, 10);
        // Three spheres share the origin; the third has a plain "Tower(Clone)" root and no Piece.
        _w.Sphere(0, 0, 8, "$piece_hearth");
        _w.Sphere(0, 0, 6, root: "Tower(Clone)");
        _w.Bench(30, 30, 20);
        _w.Map.m_mode = Minimap.MapMode.Large;
        _w.PointAt(0, 0);
        _w.Press();
        // Owners are listed by radius, largest first: the two largest are named and the third is
        // counted as "+1 more".
        Assert.Equal("Protected by: Ward (10 m) and Hearth (8 m) +1 more", Hover.Text);
        // (60, -60) is about 85 m from every ward, so the tooltip names open ground.
        _w.PointAt(60, -60);
        _w.Run(0.1f);
        Assert.Equal("Monsters can spawn here", Hover.Text);
        // (31, 30) is 1 m, 5 px, from the bench at (30, 30), and this press switches to Range, so
        // the bench's tooltip replaces the protection one.
        _w.PointAt(31, 30);
        _w.Press();
        Assert.Equal("Workbench · 20 m to build and repair", Hover.Text);
    }

    [Fact]
    public void Panel_ShowsKeyLayersLegendAndTooltipScaledByPanelScale()
    {
        _w.Map.m_mode = Minimap.MapMode.Large;
        _w.PointAt(50, 50);
        _w.Press();
        Assert.Equal(new[]
        {
            "F7", "switches layer", "Protection", "Range", "Off", "Protected: monsters do not spawn",
            "No color: monsters can spawn", "Monsters can spawn here"
        }, Texts());
        Assert.Equal(24f / 255f, GUI.Drawn.Single(d => d.Text == "Protection").Color.r, 0.001f);
        Assert.Equal(205f / 255f, GUI.Drawn.Single(d => d.Text == "Range").Color.r, 0.001f);
        // Drawn[0] is the panel; its width and its 32-unit margin from the screen's right edge are
        // both scaled by 1.08 when PanelScale is 1.
        Rect panel = GUI.Drawn[0].Rect;
        Assert.Equal(328f * 1.08f, panel.width, 0.01f);
        Assert.Equal(1920f - 32f * 1.08f, panel.xMax, 0.01f);
        // The pointer is at (1210, 790) from the bottom-left: the tooltip sits 16 and 14 units
        // right of and below it, with the grey accent bar inside.
        Assert.Equal((1227.28f, 305.12f), (MathF.Round(GUI.Drawn[^3].Rect.x, 2), MathF.Round(GUI.Drawn[^3].Rect.y, 2)));
        Assert.Equal(150f / 255f, GUI.Drawn[^2].Color.r, 0.001f);

        // Doubling PanelScale doubles the factor to 2.16; the two presses go through Range to Off,
        // where the legend and tooltip are no longer drawn.
        Plugin.PanelScale.Value = 2f;
        _w.Press();
        _w.Press();
        Assert.Equal(new[] { "F7", "switches layer", "Protection", "Range", "Off" }, Texts());
        Assert.Equal(328f * 2.16f, GUI.Drawn[0].Rect.width, 0.01f);
    }

    [Fact]
    public void Ground_DrawsCoveredCellsAndOutlineAroundThePlayerWithTheDepthSetting()
    {
        _w.Sphere(0, 0, 10);
        _w.Press();
        GameObject go = GameObject.Find("BaseCoverageGround");
        Assert.True(go.activeSelf);
        // Radius 60 at step 1 gives 2 × 60 + 1 = 121 cells a side, centred on the player.
        const int side = 2 * 60 + 1;
        Assert.Equal(side * side + 4 * Ribbons(), World.Ground.vertices.Length);
        // Index 60 × 121 + 60 is the centre cell under the player, inside the ward, so it has the
        // full alpha of 71, and it sits 0.12 above the terrain.
        Assert.Equal(71, World.Ground.colors32[60 * side + 60].a);
        Assert.Equal(World.Height + 0.12f, World.Ground.vertices[60 * side + 60].y, 0.001f);
        Material m = go.GetComponent<MeshRenderer>().sharedMaterial;
        // OnTop gives ZTest 8, CompareFunction.Always, and queue 3900, so the layer draws over
        // geometry.
        Assert.Equal((8, 3900), (m.GetInt("_ZTest"), m.renderQueue));

        // Turning OnTop off changes the same material within one frame to LessEqual (4) and queue
        // 3000.
        Plugin.GroundOnTop.Value = false;
        _w.Run(0.1f);
        Assert.Equal((4, 3000), (m.GetInt("_ZTest"), m.renderQueue));

        // The grid follows the player: at x 5 its first vertex is at 5 − 60 = −55.
        _w.Player.transform.position = new Vector3(5, World.Height, 0);
        _w.Run(0.1f);
        Assert.Equal(5f - 60f, World.Ground.vertices[0].x, 0.001f);
    }

    [Fact]
    public void Settings_EditedOnDiskAreReloadedWithinTwoSeconds()
    {
        _w.Sphere(0, 0, 10);
        _w.Press();
        _w.Edit("GridStep", "2");
        _w.Edit("Radius", "30");
        // Within 2.1 s the change must be seen and logged exactly once, although two keys changed.
        _w.Run(2.1f);
        Assert.Equal(1, _w.Count("Config reloaded"));
        Assert.Equal(2f, Coverage.Field.Step);
        // Radius 30 at step 2 gives 2 × 30 / 2 + 1 = 31 cells a side.
        Assert.Equal(31 * 31 + 4 * Ribbons(), World.Ground.vertices.Length);
    }

    [Fact]
    public void World_ChangesRecomputeWithinAQuarterSecondAndNothingComputesUnseen()
    {
        // A 10 s refresh means any recompute within 0.3 s comes from the world change itself.
        Plugin.RefreshSeconds.Value = 10f;
        _w.Sphere(0, 0, 10);
        _w.Press();
        GameObject added = _w.Sphere(30, 0, 5);
        _w.Run(0.3f);
        Assert.Equal(2, Coverage.Shapes.Count);
        Object.Destroy(added.transform.root.gameObject);
        _w.Run(0.3f);
        Assert.Single(Coverage.Shapes);
        int version = Coverage.Version;
        _w.Run(10f);
        // Ten idle seconds give exactly one more computation, the periodic refresh.
        Assert.Equal(version + 1, Coverage.Version);

        // With the ground layer off and the map never set to Large in this test, nothing shows the
        // layer, so neither a new ward nor 11 s of refreshes may compute.
        Plugin.GroundLayer.Value = false;
        version = Coverage.Version;
        _w.Sphere(-30, 0, 5);
        _w.Run(11f);
        Assert.Equal(version, Coverage.Version);
    }

    [Fact]
    public void SelfCheck_LogsMismatchesAndOneSummaryAfterFiveRefreshes()
    {
        _w.Sphere(0, 0, 10);
        // A player-base area off the trigger layer: the game's test counts it, the layer does not.
        _w.Area<BoxCollider>(0, 0, c => c.size = new Vector3(40, 10, 40), root: "Wall").layer = 0;
        // Refreshing every 0.5 s, the 4.3 s after the press hold more than five refreshes, yet the
        // summary must be logged once.
        Plugin.SelfCheck.Value = true;
        Plugin.RefreshSeconds.Value = 0.5f;
        _w.Press();
        _w.Run(4f);
        Assert.Equal(1, _w.Count("Self-check: "));
        // The wall gives at least one mismatch, and no more than ten are logged.
        Assert.InRange(_w.Count("Self-check mismatch"), 1, 10);
    }

    [Fact]
    public void Spanish_TranslatesThePanelAndTheTooltip()
    {
        Localization.instance.Language = "Spanish";
        _w.Map.m_mode = Minimap.MapMode.Large;
        _w.PointAt(50, 50);
        _w.Press();
        Assert.Equal(new[]
        {
            "F7", "cambia de capa", "Protección", "Alcance", "Apagado", "Protegido: no aparecen monstruos",
            "Sin color: pueden aparecer monstruos", "Aquí pueden aparecer monstruos"
        }, Texts());
    }

    [Fact]
    public void Leaving_ClearsWithoutAPlayerAndUnloadingRemovesEverything()
    {
        _w.Sphere(0, 0, 10);
        _w.Map.m_mode = Minimap.MapMode.Large;
        _w.Press();
        // With the map back to small, the ground layer stays shown and its textures remain.
        _w.Map.m_mode = Minimap.MapMode.Small;
        _w.Run(0.1f);
        Assert.True(GameObject.Find("BaseCoverageGround").activeSelf);
        Assert.True(Object.FindObjectsOfType<Texture2D>().Count > 3);
        Hover.Text = "stale";
        // Losing the player clears the field and tooltip and hides the ground, but the map
        // graphics remain.
        Object.Destroy(_w.Player.gameObject);
        _w.Run(0.1f);
        Assert.True(Coverage.Field.Empty);
        Assert.Null(Hover.Text);
        Assert.False(GameObject.Find("BaseCoverageGround").activeSelf);

        Assert.NotNull(GameObject.Find("BaseCoverageFill"));
        // Destroying the plugin's GameObject must remove all three objects and every texture it
        // made, leaving only Texture2D.whiteTexture, and reset the layer to Off.
        Object.Destroy(_w.PluginObject);
        Assert.Null(GameObject.Find("BaseCoverageFill"));
        Assert.Null(GameObject.Find("BaseCoverageLines"));
        Assert.Null(GameObject.Find("BaseCoverageGround"));
        Assert.Equal(new[] { Texture2D.whiteTexture }, Object.FindObjectsOfType<Texture2D>());
        Assert.Equal(Layer.Apagado, Coverage.Current);
    }
}
