// Stand-in for the game the plug-in patches: a plain single-player world (the local player owns
// everything) with the members the plug-in reads, calls and patches, and the game's own behaviour kept
// plain: vanilla hoe pieces only paint. Not the game: no network, renderer, physics or world file.
// World.Build() makes the world; the host sets where the player stands and aims, the selected piece,
// the stone it carries, held buttons, the camera, cheats, global keys, wards and no-build locations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class World
{
    public const string Stone = "$item_stone";

    // A 2×2 block of heightmaps over rolling ground, the two hoe pieces (Pathen free, Paved road one
    // stone) and the local player, with the camera at its eyes.
    public static Player Build()
    {
        Heightmap.s_heightmaps.Clear();
        PrivateArea.s_wards.Clear();
        Location.s_noBuild.Clear();
        ZoneSystem.instance = new ZoneSystem();
        for (int i = 0; i < 4; i++)
        {
            var map = new GameObject("Heightmap");
            map.transform.position = new Vector3(i % 2 * 64f - 32f, 0f, i / 2 * 64f - 32f);
            map.AddComponent<Heightmap>();
        }

        var stone = new ItemDrop();
        stone.m_itemData.m_shared.m_name = Stone;
        ObjectDB.instance = new ObjectDB();
        ObjectDB.instance.Add(HoePiece("path_v2", TerrainOp.PaintType.Dirt, null, ghostAtFeet: false));
        ObjectDB.instance.Add(HoePiece("paved_road_v2", TerrainOp.PaintType.Paved, stone, ghostAtFeet: true));

        GameCamera.instance = new GameObject("Camera").AddComponent<GameCamera>();
        Player player = new GameObject("Player").AddComponent<Player>();
        player.MoveTo(0f, 0f);
        return player;
    }

    internal static float Ground(float x, float z) => 2f * MathF.Sin(x * 0.15f) + 0.2f * z;

    internal static float FlatDistance(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    // A prefab: inactive, so its components wake only in the copies placed from it.
    private static GameObject HoePiece(string name, TerrainOp.PaintType paint, ItemDrop cost, bool ghostAtFeet)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        var piece = prefab.AddComponent<Piece>();
        piece.m_resources = cost == null ? new Piece.Requirement[0] : new[] { new Piece.Requirement { m_resItem = cost, m_amount = 1 } };
        piece.m_ghostAtFeet = ghostAtFeet;
        prefab.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings
        {
            m_paintCleared = true, m_paintType = paint, m_paintRadius = 2f, m_paintStrength = 1f,
        };
        return prefab;
    }
}

public class Player : MonoBehaviour
{
    public enum RequirementMode { CanBuild }

    public static Player m_localPlayer;

    public bool m_noPlacementCost;
    private GameObject m_placementGhost;
    private bool m_altPlace;
    private Piece m_buildPiece;
    private Vector3 m_aim;
    private readonly Dictionary<string, int> m_inventory = new Dictionary<string, int>();

    private void Awake() => m_localPlayer = this;

    // Walking brings the camera back to the eyes.
    public void MoveTo(float x, float z)
    {
        ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float y);
        transform.position = new Vector3(x, y, z);
        if (GameCamera.instance != null) GameCamera.instance.transform.position = GetEyePoint();
    }

    // The player turns toward where it aims.
    public void AimAt(float x, float z)
    {
        m_aim = new Vector3(x, 0f, z);
        var facing = new Vector3(x - transform.position.x, 0f, z - transform.position.z);
        if (facing.sqrMagnitude > 1e-6f) transform.forward = facing.normalized;
    }

    public void SetSelectedPiece(string prefabName) => m_buildPiece = ObjectDB.instance.GetPrefab(prefabName)?.GetComponent<Piece>();

    public void SetItemCount(string item, int count) => m_inventory[item] = count;

    public int CountItems(string item) => m_inventory.TryGetValue(item, out int count) ? count : 0;

    // What a click of the build tool does: the ghost follows the aim, then the piece is placed there.
    public bool Click()
    {
        m_altPlace = ZInput.GetButton("AltPlace");
        UpdatePlacementGhost(false);
        return TryPlacePiece(m_buildPiece);
    }

    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.8f;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");

    public bool NoCostCheat() => m_noPlacementCost;

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (var requirement in piece.m_resources)
            if (CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (var requirement in requirements)
        {
            string item = requirement.m_resItem.m_itemData.m_shared.m_name;
            m_inventory[item] = CountItems(item) - requirement.m_amount * multiplier;
        }
    }

    // The ghost of the selected piece sits on the ground where the player aims; a piece that floats at
    // the feet keeps the height of the feet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_buildPiece == null)
        {
            m_placementGhost?.SetActive(false);
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != m_buildPiece.gameObject.name)
            m_placementGhost = new GameObject(m_buildPiece.gameObject.name);
        m_placementGhost.SetActive(ZoneSystem.instance.GetGroundHeight(m_aim, out float ground));
        m_placementGhost.transform.position = new Vector3(m_aim.x, m_buildPiece.m_ghostAtFeet ? transform.position.y : ground, m_aim.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeSelf) return false;
        bool free = NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        if (!free && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        if (!free) ConsumeResources(piece.m_resources, 0, -1, 1);
        UnityEngine.Object.Instantiate(piece.gameObject, m_placementGhost.transform.position);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public bool m_ghostAtFeet;

    // The global key under which the world builds for free.
    public string FreeBuildKey() => "nobuildcost";

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }
}

public class ItemDrop
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class TerrainOp : MonoBehaviour
{
    public enum PaintType { Dirt, Paved, Reset }

    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();

    // Vanilla: paints around itself on every heightmap it reaches, then is done.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.m_paintRadius, maps);
        foreach (var map in maps)
        {
            TerrainComp comp = map.GetAndCreateTerrainCompiler();
            comp.PaintCleared(transform.position, Vector3.zero, m_settings);
            comp.Save(false);
        }
        OnPlaced();
        Destroy(gameObject);
    }

    // The game plays its placement effects here; the stand-in has none.
    private void OnPlaced()
    {
    }

    public class Settings
    {
        public bool m_paintCleared;
        public PaintType m_paintType;
        public float m_paintRadius;
        public float m_paintStrength;
        public float m_paintExp;
        public AnimationCurve m_paintCurve;
        public bool m_paintHeightCheck;
        public float m_addMedianMax;
        public float m_centerMultiplicationFactor;
        public float m_pointMultiplicationFactor;
        public bool m_halfOffset;
    }
}

// One heightmap's edits: height deltas from the base ground and the paint mask.
public class TerrainComp : MonoBehaviour
{
    private ZNetView m_nview;
    private Heightmap m_hmap;
    private bool m_initialized;
    private int m_width;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private Color[] m_paintMask;
    private bool[] m_modifiedPaint;

    // The edits stay in memory; a save is only counted.
    public int Saves { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        m_width = m_hmap.m_width;
        int cells = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[cells];
        m_smoothDelta = new float[cells];
        m_modifiedHeight = new bool[cells];
        m_paintMask = new Color[cells];
        m_modifiedPaint = new bool[cells];
        m_initialized = true;
    }

    internal void Save(bool force) => Saves++;

    // Each vertex's level and smooth deltas go on top of the base height, within 8 m of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyToHeightmap(List<float> heights, float[] baseHeights)
    {
        for (int i = 0; i < heights.Count; i++)
            if (m_modifiedHeight[i])
                heights[i] = Mathf.Clamp(heights[i] + m_levelDelta[i] + m_smoothDelta[i], baseHeights[i] - 8f, baseHeights[i] + 8f);
    }

    // Paints the paint type into every mask cell whose centre lies within the paint radius.
    internal void PaintCleared(Vector3 worldPos, Vector3 offset, TerrainOp.Settings settings)
    {
        Color color = settings.m_paintType switch
        {
            TerrainOp.PaintType.Dirt => Heightmap.m_paintMaskDirt,
            TerrainOp.PaintType.Paved => Heightmap.m_paintMaskPaved,
            _ => default,
        };
        for (int i = 0; i < m_paintMask.Length; i++)
        {
            if (World.FlatDistance(CellCentre(i), worldPos) > settings.m_paintRadius) continue;
            m_paintMask[i] = color;
            m_modifiedPaint[i] = true;
        }
    }

    internal Color PaintAt(Vector3 point)
    {
        int half = (m_width + 1) / 2;
        Vector3 local = point - m_hmap.transform.position;
        int x = Math.Clamp(Mathf.FloorToInt(local.x / m_hmap.m_scale) + half, 0, m_width);
        int z = Math.Clamp(Mathf.FloorToInt(local.z / m_hmap.m_scale) + half, 0, m_width);
        return m_paintMask[z * (m_width + 1) + x];
    }

    // Mask cells sit half a cell further than the vertex of the same index.
    private Vector3 CellCentre(int i)
    {
        int size = m_width + 1, half = size / 2;
        return m_hmap.transform.position + new Vector3(i % size - half + 0.5f, 0f, i / size - half + 0.5f) * m_hmap.m_scale;
    }
}

public class Heightmap : MonoBehaviour
{
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    internal static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    // Asks for the paint to be drawn again; nothing draws here.
    public int m_doLateUpdate;
    private float[] m_baseHeights;
    private readonly List<float> m_heights = new List<float>();
    private TerrainComp m_terrainComp;

    private void Awake()
    {
        s_heightmaps.Add(this);
        int size = m_width + 1;
        Vector3 origin = transform.position;
        m_baseHeights = new float[size * size];
        for (int i = 0; i < m_baseHeights.Length; i++)
            m_baseHeights[i] = World.Ground(origin.x + (i % size - m_width / 2) * m_scale, origin.z + (i / size - m_width / 2) * m_scale) - origin.y;
        Poke(0, false);
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var map in s_heightmaps)
            if (map.IsPointInside(point, 0f)) return map;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (var map in s_heightmaps)
            if (map.IsPointInside(point, radius)) heightmaps.Add(map);
    }

    // Whether the point lies within this heightmap's square grown by the radius.
    public bool IsPointInside(Vector3 point, float radius)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 centre = transform.position;
        return Math.Abs(point.x - centre.x) <= half && Math.Abs(point.z - centre.z) <= half;
    }

    // The nearest vertex; it may lie outside 0..width for a point off this heightmap.
    public void WorldToVertex(Vector3 point, out int x, out int z)
    {
        Vector3 local = point - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        z = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    public float GetHeight(int x, int z) => m_heights[z * (m_width + 1) + x];

    public Color GetPaint(Vector3 point) => m_terrainComp == null ? default : m_terrainComp.PaintAt(point);

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainComp != null) return m_terrainComp;
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        return m_terrainComp = go.AddComponent<TerrainComp>();
    }

    // Rebuilds the heights at once: the base heights, then the terrain comp's edits on top.
    public void Poke(int priority, bool delayed)
    {
        m_heights.Clear();
        m_heights.AddRange(m_baseHeights);
        if (m_terrainComp != null) m_terrainComp.ApplyToHeightmap(m_heights, m_baseHeights);
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Action<long, object>> m_rpcs = new Dictionary<string, Action<long, object>>();

    // Single player: every object is valid and owned by the local player.
    public bool IsValid() => true;

    public bool IsOwner() => true;

    public void Register<T>(string name, Action<long, T> handler) => m_rpcs[name] = (sender, arg) => handler(sender, (T)arg);

    // Hands the owner's handler (here, on this same view) a copy of the package, read from its start.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_rpcs.TryGetValue(method, out var handler))
            handler(0L, new ZPackage(((ZPackage)parameters[0]).GetArray()));
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);

    public void Write(Vector3 value)
    {
        Write(value.x);
        Write(value.y);
        Write(value.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    // The height of the heightmap under the point, between the four vertices around it.
    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = 0f;
        Heightmap map = Heightmap.FindHeightmap(point);
        if (map == null) return false;
        Vector3 origin = map.transform.position;
        float fx = (point.x - origin.x) / map.m_scale + map.m_width / 2, fz = (point.z - origin.z) / map.m_scale + map.m_width / 2;
        int x = Math.Clamp(Mathf.FloorToInt(fx), 0, map.m_width - 1), z = Math.Clamp(Mathf.FloorToInt(fz), 0, map.m_width - 1);
        float near = Mathf.Lerp(map.GetHeight(x, z), map.GetHeight(x + 1, z), fx - x);
        float far = Mathf.Lerp(map.GetHeight(x, z + 1), map.GetHeight(x + 1, z + 1), fx - x);
        height = origin.y + Mathf.Lerp(near, far, fz - z);
        return true;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    private readonly Dictionary<int, GameObject> m_prefabs = new Dictionary<int, GameObject>();

    public void Add(GameObject prefab) => m_prefabs[prefab.name.GetStableHashCode()] = prefab;

    public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name.GetStableHashCode(), out var prefab) ? prefab : null;

    public bool TryGetTerrainOp(int prefabHash, out TerrainOp op)
    {
        op = m_prefabs.TryGetValue(prefabHash, out var prefab) ? prefab.GetComponent<TerrainOp>() : null;
        return op != null;
    }
}

// Grass is drawn by the renderer, which the stand-in has not, so there is no instance.
public class ClutterSystem
{
    public static ClutterSystem instance;

    public void ResetGrass(Vector3 center, float radius)
    {
    }
}

// Wards the host adds; none of them lets the local player in.
public static class PrivateArea
{
    internal static readonly List<(Vector3 centre, float radius)> s_wards = new List<(Vector3, float)>();

    public static void AddWard(Vector3 centre, float radius) => s_wards.Add((centre, radius));

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        foreach (var ward in s_wards)
            if (World.FlatDistance(point, ward.centre) < ward.radius + radius) return false;
        return true;
    }
}

public static class Location
{
    internal static readonly List<(Vector3 centre, float radius)> s_noBuild = new List<(Vector3, float)>();

    public static void AddNoBuild(Vector3 centre, float radius) => s_noBuild.Add((centre, radius));

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (var area in s_noBuild)
            if (World.FlatDistance(point, area.centre) < area.radius) return true;
        return false;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string> { [World.Stone] = "Stone" };

    public string Localize(string text) => m_words.TryGetValue(text, out string word) ? word : text;
}

// Buttons the host holds down; there is no gamepad.
public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();

    public static void SetButton(string name, bool held)
    {
        if (held) s_held.Add(name);
        else s_held.Remove(name);
    }

    public static bool GetButton(string name) => s_held.Contains(name);

    public static bool IsNonClassicFunctionality() => false;

    public static bool IsGamepadActive() => false;
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.EndsWith("(Clone)") ? go.name.Substring(0, go.name.Length - 7) : go.name;
}

public static class StringExtensionMethods
{
    // Any hash works as long as every peer computes the same one for the same name.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}
