/*
 * The example host: it does the part of BepInEx and the game. It loads Plugin from the BaseCoverage
 * assembly by its [BepInPlugin] attribute, adds it to a GameObject, builds a small world from a
 * scene file and runs the game's frames through the engine stand-in, with key presses, the large
 * map and the pointer, printing what the plugin shows at each `show`. The scene commands are listed
 * in the README. The config folder is a fresh temporary one, so every run starts from the defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BaseCoverage;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    /// <summary>Ten frames a second: finer than every interval the plugin keeps.</summary>
    private const float FrameSeconds = 0.1f;

    /// <summary>
    /// Main checks every line's first word against this list before building anything, so a
    /// mistyped command stops the run before the plugin is loaded.
    /// </summary>
    private static readonly string[] Commands =
    {
        "language", "word", "terrain", "player", "indoors", "area", "bench", "map", "view", "pointer",
        "chat", "set", "remove", "press", "run", "show"
    };

    /// <summary>
    /// Maps each name given in the scene to the object made for it, with the player under "player";
    /// remove looks names up here.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Named = new Dictionary<string, GameObject>();
    private static Minimap _map;
    private static RawImage _image;
    private static GameObject _plugin;

    private static int Main(string[] args)
    {
        // Exit code 2 means a usage or scene error; 0 means the whole scene ran.
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            System.Console.Error.WriteLine(args.Length == 1 ? "scene file not found: " + args[0] : "usage: Example SCENE");
            return 2;
        }

        string[] lines = File.ReadAllLines(args[0]);
        // This first pass only checks command names, so a bad command is reported before Start
        // creates the world and the plugin.
        for (int i = 0; i < lines.Length; i++)
        {
            string[] w = Words(lines[i]);
            if (w.Length > 0 && !Commands.Contains(w[0]))
            {
                System.Console.Error.WriteLine(args[0] + ":" + (i + 1) + ": unknown command '" + w[0] + "'");
                return 2;
            }
        }

        Start();
        for (int i = 0; i < lines.Length; i++)
        {
            // These exception kinds are what a malformed line raises: a missing argument
            // (IndexOutOfRange), a bad number (Format), an unknown name (KeyNotFound), or a bad
            // enum value or collider kind (Argument). Each is reported with the scene line's
            // number, and the run stops with exit code 2.
            try
            {
                Do(Words(lines[i]));
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is ArgumentException)
            {
                System.Console.Error.WriteLine(args[0] + ":" + (i + 1) + ": " + e.Message);
                return 2;
            }
        }

        // The game quits: the plugin's object goes, and with it what it made.
        UnityEngine.Object.Destroy(_plugin);
        // Leftovers are counted after the plugin is gone: graphics other than the host's own
        // large-map image, the ground object, and textures other than the shared white one.
        System.Console.WriteLine("unloaded: layer " + Coverage.Current + ", map graphics " + UnityEngine.Object.FindObjectsOfType<MaskableGraphic>().Count(g => g != _image)
            + ", ground objects " + (GameObject.Find("BaseCoverageGround") == null ? 0 : 1)
            + ", textures " + UnityEngine.Object.FindObjectsOfType<Texture2D>().Count(t => t != Texture2D.whiteTexture));
        Directory.Delete(BaseUnityPlugin.ConfigFolder, true);
        return 0;
    }

    /// <summary>
    /// Text after # is a comment. Splitting on a null separator splits on any whitespace and drops
    /// empty entries, so "run 2  # wait" gives ["run", "2"], and a blank or comment-only line gives
    /// an empty array, which Do skips.
    /// </summary>
    private static string[] Words(string line)
    {
        int hash = line.IndexOf('#');
        return (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>What the game has before any world: its map, scene, chat and language, and the loaded plugin.</summary>
    private static void Start()
    {
        // Naming the folder by process id gives each concurrent run a folder of its own.
        BaseUnityPlugin.ConfigFolder = Path.Combine(Path.GetTempPath(), "BaseCoverage-example-" + Environment.ProcessId);
        // The language, scene, chat and map are made before the plugin's component is added below,
        // so they already exist when it is added.
        Localization.instance = new Localization();
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("Chat").AddComponent<Chat>();
        _map = new GameObject("_Minimap").AddComponent<Minimap>();
        _image = new GameObject("map_large", typeof(RectTransform)).AddComponent<RawImage>();
        // The large map image spans 1000 by 1000 pixels, with its local origin at its centre, and
        // that centre sits at screen point (960, 540).
        _image.rectTransform.rect = new Rect(-500f, -500f, 1000f, 1000f);
        _image.rectTransform.screenPosition = new Vector2(960f, 540f);
        _map.m_mapImageLarge = _image;

        // As BepInEx does: the class with the attribute, added to a GameObject of its own.
        Type type = Assembly.Load("BaseCoverage").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        _plugin = new GameObject("BepInEx_Manager");
        _plugin.AddComponent(type);
        System.Console.WriteLine("loaded " + type.GetCustomAttribute<BepInPlugin>().GUID + ", config "
            + _plugin.GetComponent<BaseUnityPlugin>().Config.ConfigFilePath);
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse the same on every machine locale. A bad number
    /// throws FormatException, which Main reports.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Turns "key=value" tokens from index from onward into a dictionary, splitting only at the
    /// first '='. A token without '=' maps to "", and a repeated key makes ToDictionary throw
    /// ArgumentException, which Main reports. Example: "size=4x2x6 rot=45" gives {size: "4x2x6",
    /// rot: "45"}.
    /// </summary>
    private static Dictionary<string, string> Options(string[] w, int from) =>
        w.Skip(from).Select(o => o.Split('=', 2)).ToDictionary(o => o[0], o => o.Length > 1 ? o[1] : "");

    /// <summary>
    /// "2" gives (2, 2, 2) and "4x2x6" gives (4, 2, 6). Two parts, as in "4x2", index past the
    /// array and throw.
    /// </summary>
    private static Vector3 Triple(string s)
    {
        float[] v = s.Split('x').Select(F).ToArray();
        return v.Length == 1 ? new Vector3(v[0], v[0], v[0]) : new Vector3(v[0], v[1], v[2]);
    }

    /// <summary>
    /// Ground height is read once, when an object is placed, so a terrain line must come before the
    /// objects meant to stand on it. Outside every tile the height is 0.
    /// </summary>
    private static float GroundAt(float x, float z)
    {
        Heightmap h = Heightmap.FindHeightmap(new Vector3(x, 0f, z));
        return h != null ? h.Height : 0f;
    }

    private static void Do(string[] w)
    {
        if (w.Length == 0)
            return;
        switch (w[0])
        {
            case "language":
                Localization.instance.Language = w[1];
                break;
            case "word":
                // Maps a token such as $piece_workbench to the rest of the line, rejoined with
                // single spaces.
                Localization.instance.Words[w[1]] = string.Join(" ", w.Skip(2));
                break;
            case "terrain":
            {
                GameObject go = new GameObject("Terrain");
                // terrain X Z SIZE HEIGHT: a flat square tile centred on X Z.
                go.transform.position = new Vector3(F(w[1]), 0f, F(w[2]));
                Heightmap h = go.AddComponent<Heightmap>();
                h.Size = F(w[3]);
                h.Height = F(w[4]);
                break;
            }
            case "player":
            {
                GameObject go = new GameObject("Player");
                // player X Z stands on the ground at X Z. Player.Awake makes this the local
                // player, so later indoors lines act on the most recent player.
                go.transform.position = new Vector3(F(w[1]), GroundAt(F(w[1]), F(w[2])), F(w[2]));
                go.AddComponent<Player>();
                Named["player"] = go;
                break;
            }
            case "indoors":
                // Only "on" sets indoors; any other word clears it.
                Player.m_localPlayer.Indoors = w[1] == "on";
                break;
            case "area":
                Area(w);
                break;
            case "bench":
            {
                GameObject go = new GameObject(w[1]);
                go.transform.position = new Vector3(F(w[2]), GroundAt(F(w[2]), F(w[3])), F(w[3]));
                CraftingStation s = go.AddComponent<CraftingStation>();
                // bench NAME X Z RANGE [station=$token]: without a station option the name token
                // is $piece_workbench.
                s.m_name = Options(w, 5).TryGetValue("station", out string station) ? station : "$piece_workbench";
                s.BuildRange = F(w[4]);
                Named[w[1]] = go;
                break;
            }
            case "map":
                // Only "open" shows the large map; any other word returns to the small map.
                _map.m_mode = w[1] == "open" ? Minimap.MapMode.Large : Minimap.MapMode.Small;
                break;
            case "view":
            {
                // The map shows SPAN metres across, centred on the world point X Z.
                float size = _map.m_textureSize * _map.m_pixelSize;
                float span = F(w[3]) / size;
                _image.uvRect = new Rect(F(w[1]) / size + 0.5f - span / 2f, F(w[2]) / size + 0.5f - span / 2f, span, span);
                break;
            }
            case "pointer":
                Pointer(w);
                break;
            case "chat":
                Chat.instance.Focused = w[1] == "on";
                break;
            case "set":
                Edit(w[1], w[2]);
                break;
            case "remove":
                // An unknown name throws KeyNotFoundException. Destroying the root takes its child
                // objects with it.
                UnityEngine.Object.Destroy(Named[w[1]]);
                Named.Remove(w[1]);
                break;
            case "press":
                // The key name must be a KeyCode member, or Enum.Parse throws ArgumentException.
                // The press is seen on the next frame only.
                ZInput.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1]));
                break;
            case "run":
                // run SECONDS steps ten frames per second. The 1e-4 margin stops rounding in the
                // float t from adding one frame too many, so "run 1" takes ten frames.
                for (float t = 0f; t < F(w[1]) - 1e-4f; t += FrameSeconds)
                    Frame.Step(FrameSeconds);
                break;
            case "show":
                Show();
                break;
        }
    }

    /// <summary>
    /// area NAME KIND X Z [options]: KIND is sphere, capsule, box, mesh (convex) or concave; the
    /// options are r, h, axis, size (AxBxC), rot (degrees about y), scale, type, and piece=$token
    /// or root=NAME for the object that owns the area.
    /// </summary>
    private static void Area(string[] w)
    {
        Dictionary<string, string> o = Options(w, 5);
        // root=NAME names the owning object outright; with piece= and no root= it is NAME(Clone);
        // otherwise it is NAME itself.
        string rootName = o.TryGetValue("root", out string r) ? r : o.ContainsKey("piece") ? w[1] + "(Clone)" : w[1];
        GameObject root = new GameObject(rootName);
        root.transform.position = new Vector3(F(w[3]), GroundAt(F(w[3]), F(w[4])), F(w[4]));
        if (o.TryGetValue("piece", out string token))
            root.AddComponent<Piece>().m_name = token;
        GameObject go = root;
        // The collider and area go on a child named PlayerBase whenever the root was renamed or is
        // a piece; otherwise they go on the root.
        if (root.name != w[1] || o.ContainsKey("piece"))
        {
            go = new GameObject("PlayerBase");
            // Passing false keeps the local transform, so the child sits exactly at the root's
            // position.
            go.transform.SetParent(root.transform, false);
        }
        go.layer = LayerMask.NameToLayer("character_trigger");
        // Rotation is only about the vertical axis. Size and scale default to 1×1×1, and the
        // radius defaults to 1.
        go.transform.localRotation = Quaternion.Euler(0f, o.TryGetValue("rot", out string rot) ? F(rot) : 0f, 0f);
        go.transform.localScale = o.TryGetValue("scale", out string scale) ? Triple(scale) : Vector3.one;
        Vector3 size = o.TryGetValue("size", out string s) ? Triple(s) : Vector3.one;
        float radius = o.TryGetValue("r", out string rs) ? F(rs) : 1f;
        switch (w[2])
        {
            case "sphere":
                go.AddComponent<SphereCollider>().radius = radius;
                break;
            case "capsule":
            {
                CapsuleCollider c = go.AddComponent<CapsuleCollider>();
                c.radius = radius;
                // A capsule needs h=; without it the dictionary lookup throws
                // KeyNotFoundException. axis follows Unity's CapsuleCollider direction, where 0 is
                // x, 1 is y and 2 is z.
                c.height = F(o["h"]);
                c.direction = o.TryGetValue("axis", out string axis) ? int.Parse(axis) : 1;
                break;
            }
            case "box":
                go.AddComponent<BoxCollider>().size = size;
                break;
            case "mesh":
            case "concave":
            {
                MeshCollider m = go.AddComponent<MeshCollider>();
                m.size = size;
                // "mesh" makes a convex mesh collider and "concave" a non-convex one.
                m.convex = w[2] == "mesh";
                break;
            }
            default:
                throw new ArgumentException("unknown collider kind '" + w[2] + "'");
        }
        // The type is an EffectArea.Type name and defaults to PlayerBase. Since Enum.Parse accepts
        // comma-separated names, type=Heat,Fire combines flags.
        go.AddComponent<EffectArea>().m_type = (EffectArea.Type)Enum.Parse(typeof(EffectArea.Type), o.TryGetValue("type", out string t) ? t : "PlayerBase");
        // The root is stored, not the child, so remove takes away the whole object.
        Named[w[1]] = root;
    }

    /// <summary>pointer X Z puts the pointer over a world point of the large map; pointer panel over the panel.</summary>
    private static void Pointer(string[] w)
    {
        if (w[1] == "panel")
        {
            // The panel is the first Box drawn in the last frame. GUI rects count y from the top
            // while the pointer counts from the bottom, hence Screen.height − y − height/2 for the
            // panel's centre.
            GUI.Drawing panel = GUI.Drawn.First(d => d.Kind == "Box");
            ZInput.pointerPosition = new Vector3(panel.Rect.x + panel.Rect.width / 2f, Screen.height - panel.Rect.y - panel.Rect.height / 2f, 0f);
            return;
        }
        // The world point becomes a position relative to the large map image, and adding the
        // image's screen position turns it into screen pixels.
        Vector2 local = new MapFrame(_map, _image, _image.rectTransform.rect).ToLocal(F(w[1]), F(w[2]));
        ZInput.pointerPosition = local + _image.rectTransform.screenPosition.Value;
    }

    /// <summary>set Section.Key VALUE rewrites that line of the .cfg file on disk, as a player's editor would.</summary>
    private static void Edit(string setting, string value)
    {
        string path = _plugin.GetComponent<BaseUnityPlugin>().Config.ConfigFilePath;
        // parts[0] is the section and parts[1] the key, as in "General.Enabled".
        string[] parts = setting.Split('.');
        string section = "";
        string[] lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++)
        {
            // Only a line starting with the key followed by " =" inside the matching section is
            // replaced; the ## and # comment lines never match.
            if (lines[i].StartsWith("["))
                section = lines[i].Trim('[', ']');
            else if (section == parts[0] && lines[i].StartsWith(parts[1] + " ="))
                lines[i] = parts[1] + " = " + value;
        }
        File.WriteAllLines(path, lines);
    }

    private static void Show()
    {
        System.Console.WriteLine("-- at " + Time.unscaledTime.ToString("0.0", CultureInfo.InvariantCulture) + " s");
        System.Console.WriteLine("layer: " + Coverage.Current);

        // Texture drawings and empty labels are skipped. If the last label equals the hover text,
        // it is the tooltip and is dropped, so the panel line lists only the panel's own labels.
        List<string> texts = GUI.Drawn.Where(d => d.Kind != "Texture" && !string.IsNullOrEmpty(d.Text)).Select(d => d.Text).ToList();
        if (Hover.Text != null && texts.Count > 0 && texts[^1] == Hover.Text)
            texts.RemoveAt(texts.Count - 1);
        System.Console.WriteLine("panel: " + (texts.Count == 0 ? "(not drawn)" : string.Join(" | ", texts)));
        System.Console.WriteLine("tooltip: " + (Hover.Text ?? "(none)"));

        GameObject fill = GameObject.Find("BaseCoverageFill");
        MaskableGraphic fillGraphic = fill?.GetComponent<MaskableGraphic>();
        // A fill that still uses the white texture counts as no fill. Covered texels are those
        // with nonzero alpha.
        if (fillGraphic != null && fillGraphic.mainTexture is Texture2D tex && tex != Texture2D.whiteTexture)
        {
            List<UIVertex> quad = fillGraphic.Mesh.Vertices;
            System.Console.WriteLine("map fill: " + tex.width + "x" + tex.height + " texels, " + tex.GetPixels32().Count(p => p.a > 0) + " covered, quad "
                + (quad.Count == 0 ? "(none)" : string.Join(" ", quad.Select(v => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0})", v.position.x, v.position.y)))));
        }
        else
        {
            System.Console.WriteLine("map fill: (none)");
        }
        GameObject lines = GameObject.Find("BaseCoverageLines");
        System.Console.WriteLine("map lines: " + (lines == null ? 0 : lines.GetComponent<MaskableGraphic>().Mesh.Vertices.Count) + " vertices");

        GameObject ground = GameObject.Find("BaseCoverageGround");
        Mesh mesh = ground?.GetComponent<MeshFilter>().sharedMesh;
        // Triangles are counted as the index count divided by three.
        System.Console.WriteLine("ground: " + (ground == null ? "(none)" : (ground.activeSelf ? "shown, " : "hidden, ")
            + mesh.vertices.Length + " vertices, " + mesh.triangles.Length / 3 + " triangles"));
    }
}
