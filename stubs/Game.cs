/*
 * Stand-in for the game's own classes, in the global namespace as the game has them, so the
 * plugin can build and run without the game. Not the real game: only the members src/ calls, plus
 * the fields a host sets to build a world (a station's range, a tile's size and height, the active
 * distance, indoors, the language and its words, the input flags and key presses). Areas, stations,
 * heightmaps, the player, the map and the scene register themselves in Awake and leave in
 * OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4
    }

    private static readonly List<EffectArea> AllAreas = new List<EffectArea>();

    public Type m_type;

    private void Awake() => AllAreas.Add(this);

    private void OnDestroy() => AllAreas.Remove(this);

    public static List<EffectArea> GetAllAreas() => AllAreas;

    /// <summary>The sphere's radius, else half the larger horizontal side of the collider's bounds.</summary>
    public float GetRadius()
    {
        Collider col = GetComponent<Collider>();
        if (col is SphereCollider sphere)
            return sphere.radius;
        Bounds b = col.bounds;
        return Mathf.Max(b.max.x - b.min.x, b.max.z - b.min.z) * 0.5f;
    }

    /// <summary>The first live, enabled area of the type whose collider holds the point, else null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type)
    {
        foreach (EffectArea a in AllAreas)
        {
            Collider col = a.GetComponent<Collider>();
            if ((a.m_type & type) != 0 && col != null && col.enabled && a.gameObject.activeInHierarchy
                && (col.ClosestPoint(point) - point).sqrMagnitude < 1e-6f)
                return a;
        }
        return null;
    }
}

public class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";

    /// <summary>Host side: how far the station lets a player build.</summary>
    public float BuildRange = 20f;

    private void Awake() => m_allStations.Add(this);

    private void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => BuildRange;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>Host side: Language and Words are set by the host.</summary>
public class Localization
{
    public static Localization instance;

    public string Language = "English";
    public readonly Dictionary<string, string> Words = new Dictionary<string, string>();

    public string GetSelectedLanguage() => Language;

    /// <summary>Replaces each "$token" the table knows; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$\w+", m => Words.TryGetValue(m.Value, out string w) ? w : m.Value);
}

/// <summary>Host side: a square tile of Size metres centred on its transform, flat at Height.</summary>
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> Tiles = new List<Heightmap>();

    public float Size = 64f;
    public float Height;

    private void Awake() => Tiles.Add(this);

    private void OnDestroy() => Tiles.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => Tiles.Find(t => t.IsPointInside(point, 0f));

    /// <summary>Inside the tile, at least radius metres from its edge.</summary>
    public bool IsPointInside(Vector3 point, float radius)
    {
        Vector3 c = transform.position;
        float half = Size * 0.5f - radius;
        return Mathf.Abs(point.x - c.x) <= half && Mathf.Abs(point.z - c.z) <= half;
    }

    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = Height;
        return IsPointInside(point, 0f);
    }
}

/// <summary>Host side: ActiveDistance is how far from the player along x or z the world is loaded.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public float ActiveDistance = 160f;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    public bool OutsideActiveArea(Vector3 point)
    {
        if (Player.m_localPlayer == null)
            return true;
        Vector3 p = Player.m_localPlayer.transform.position;
        return Mathf.Abs(point.x - p.x) > ActiveDistance || Mathf.Abs(point.z - p.z) > ActiveDistance;
    }
}

/// <summary>Host side: TextInputOpen is the map's pin-name input.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        Small = 1,
        Large
    }

    public static Minimap instance;
    public static bool TextInputOpen;

    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageLarge;
    public int m_textureSize = 1024;
    public float m_pixelSize = 4f;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    public static bool InTextInput() => TextInputOpen;
}

/// <summary>Host side: Indoors says whether the player is inside a building.</summary>
public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public bool Indoors;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public bool InInterior() => Indoors;
}

/// <summary>Host side: Press makes a key down for the next frame only; pointerPosition is set by the host.</summary>
public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> Down = new Dictionary<KeyCode, int>();

    /// <summary>In screen pixels from the bottom-left.</summary>
    public static Vector3 pointerPosition;

    public static void Press(KeyCode key) => Down[key] = Time.frameCount + 1;

    public static bool GetKeyDown(KeyCode key) => Down.TryGetValue(key, out int frame) && frame == Time.frameCount;
}

public static class Console
{
    public static bool Visible;

    public static bool IsVisible() => Visible;
}

public static class TextInput
{
    public static bool Visible;

    public static bool IsVisible() => Visible;
}

public static class Menu
{
    public static bool Visible;

    public static bool IsVisible() => Visible;
}

/// <summary>Host side: Focused says whether the chat's input has the keyboard.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool Focused;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    public bool HasFocus() => Focused;
}
