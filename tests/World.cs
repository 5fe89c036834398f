/*
 * The tests' host: a small world built with the stand-ins (a 200 m terrain tile at height 5, the
 * player at the origin, the scene, the chat and the large map showing 200 m around the origin at
 * 5 px a metre), with Plugin loaded on a GameObject as BepInEx does and frames run through
 * Frame.Step. src/ keeps static state, so the tests run one at a time and each World first destroys
 * everything the last one left, which lets the plugin's own teardown reset it.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaseCoverage.Tests;

internal sealed class World : IDisposable
{
    internal const float Height = 5f;
    internal readonly StringWriter Log = new();
    private readonly TextWriter _out = System.Console.Out;
    internal readonly Minimap Map;
    internal readonly RawImage Image;
    internal readonly Player Player;
    internal GameObject PluginObject;

    internal World(float terrain = 200f)
    {
        Clear();
        System.Console.SetOut(Log);
        Console.Visible = TextInput.Visible = Menu.Visible = Minimap.TextInputOpen = false;
        Screen.width = 1920;
        Screen.height = 1080;
        BaseUnityPlugin.ConfigFolder = Directory.CreateTempSubdirectory().FullName;
        ((System.Collections.Generic.HashSet<string>)typeof(Plugin).Assembly.GetType("BaseCoverage.Sources")
            .GetField("LoggedKinds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        Localization.instance = new Localization();
        Localization.instance.Words["$piece_workbench"] = "Workbench";
        Localization.instance.Words["$piece_ward"] = "Ward";

        GameObject tile = new("Terrain");
        tile.AddComponent<Heightmap>().Size = terrain;
        tile.GetComponent<Heightmap>().Height = Height;
        Player = new GameObject("Player").AddComponent<Player>();
        Player.transform.position = new Vector3(0f, Height, 0f);
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("Chat").AddComponent<Chat>();
        Map = new GameObject("_Minimap").AddComponent<Minimap>();
        Image = new GameObject("map_large", typeof(RectTransform)).AddComponent<RawImage>();
        Image.rectTransform.rect = new Rect(-500f, -500f, 1000f, 1000f);
        Image.rectTransform.screenPosition = new Vector2(960f, 540f);
        Map.m_mapImageLarge = Image;
        View(0f, 0f, 200f);
        Load();
    }

    internal void Load()
    {
        PluginObject = new GameObject("BepInEx_Manager");
        PluginObject.AddComponent<Plugin>();
    }

    internal string ConfigPath => Path.Combine(BaseUnityPlugin.ConfigFolder, Plugin.Guid + ".cfg");

    internal GameObject Area<T>(float x, float z, Action<T> setup, string piece = "$piece_ward", string root = null,
        EffectArea.Type type = EffectArea.Type.PlayerBase) where T : Collider
    {
        GameObject top = new(root ?? "Piece(Clone)");
        top.transform.position = new Vector3(x, Height, z);
        if (root == null)
            top.AddComponent<Piece>().m_name = piece;
        GameObject go = new("PlayerBase") { layer = LayerMask.NameToLayer("character_trigger") };
        go.transform.SetParent(top.transform, false);
        setup(go.AddComponent<T>());
        go.AddComponent<EffectArea>().m_type = type;
        return go;
    }

    internal GameObject Sphere(float x, float z, float r, string piece = "$piece_ward", string root = null) =>
        Area<SphereCollider>(x, z, c => c.radius = r, piece, root);

    internal CraftingStation Bench(float x, float z, float range, string name = "$piece_workbench")
    {
        GameObject go = new("Bench");
        go.transform.position = new Vector3(x, Height, z);
        CraftingStation s = go.AddComponent<CraftingStation>();
        s.m_name = name;
        s.BuildRange = range;
        return s;
    }

    internal void Run(float seconds)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += 0.1f)
            Frame.Step(0.1f);
    }

    /// <summary>Presses a key for one frame, then lets the layer compute.</summary>
    internal void Press(KeyCode key = KeyCode.F7)
    {
        ZInput.Press(key);
        Run(0.3f);
    }

    internal void Switch(Layer layer)
    {
        for (int i = 0; i < 3 && Coverage.Current != layer; i++)
            Press();
    }

    /// <summary>The large map shows span metres across, centred on x z.</summary>
    internal void View(float x, float z, float span)
    {
        float size = Map.m_textureSize * Map.m_pixelSize;
        Image.uvRect = new Rect(x / size + 0.5f - span / size / 2f, z / size + 0.5f - span / size / 2f, span / size, span / size);
    }

    /// <summary>Puts the pointer over a world point of the large map.</summary>
    internal void PointAt(float x, float z)
    {
        Rect uv = Image.uvRect;
        Rect r = Image.rectTransform.rect;
        float u = (x / Map.m_pixelSize + Map.m_textureSize / 2f) / Map.m_textureSize;
        float v = (z / Map.m_pixelSize + Map.m_textureSize / 2f) / Map.m_textureSize;
        ZInput.pointerPosition = new Vector3(960f + r.xMin + (u - uv.xMin) / uv.width * r.width,
            540f + r.yMin + (v - uv.yMin) / uv.height * r.height, 0f);
    }

    /// <summary>Rewrites one "Key = value" line of the .cfg on disk, as a text editor would.</summary>
    internal void Edit(string key, string value)
    {
        string[] lines = File.ReadAllLines(ConfigPath);
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith(key + " ="))
                lines[i] = key + " = " + value;
        }
        File.WriteAllLines(ConfigPath, lines);
    }

    internal static MaskableGraphic Graphic(string name) => GameObject.Find(name)?.GetComponent<MaskableGraphic>();

    internal static Mesh Ground => GameObject.Find("BaseCoverageGround").GetComponent<MeshFilter>().sharedMesh;

    internal int Count(string text) => Log.ToString().Split(text).Length - 1;

    private static void Clear()
    {
        foreach (GameObject g in Object.FindObjectsOfType<GameObject>())
        {
            if (g && g.transform.parent == null)
                Object.Destroy(g);
        }
    }

    public void Dispose()
    {
        Clear();
        Directory.Delete(BaseUnityPlugin.ConfigFolder, true);
        System.Console.SetOut(_out);
    }
}
