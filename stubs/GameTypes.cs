// Stand-in for the survival game's own types (global namespace), which can't be had here: the
// members that MyDirtyHoe and the stubs/Game host call, doing the least that lets them run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    /// <summary>
    /// Every profile reports the fixed id 1 here; the game returns the character's own id. So a
    /// ZNetView left at its default owner of 1 counts as owned by the local player.
    /// </summary>
    public long GetPlayerID() => 1;
}

public class Hud
{
    // The host has no piece menu.
    public static bool IsPieceSelectionVisible() => false;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Chat : MonoBehaviour
{
    // The host has no chat, so this stays null.
    public static Chat instance;

    public bool HasFocus() => false;
}

/// <summary>The game's console: F5 opens or closes it; typed lines run its commands.</summary>
public class Console : MonoBehaviour
{
    public static Console instance;
    private bool m_visible;
    private readonly SortedDictionary<string, (Func<string> help, Action<string[]> run)> m_commands = new SortedDictionary<string, (Func<string>, Action<string[]>)>();

    public static bool IsVisible() => instance && instance.m_visible;

    public void Print(string text) => Debug.Log(text);

    public void AddCommand(string name, Func<string> help, Action<string[]> run) => m_commands[name] = (help, run);

    public void TryRunCommand(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Print("> " + line);
        if (words[0] == "help")
        {
            foreach (var command in m_commands)
            {
                Print(command.Key + " - " + command.Value.help());
            }
        }
        else if (m_commands.TryGetValue(words[0], out var command))
        {
            command.run(words.Skip(1).ToArray());
        }
        else
        {
            Print("Unknown command: " + words[0]);
        }
    }

    private void Update()
    {
        if (Input.GetKeyDown("f5"))
        {
            m_visible = !m_visible;
            Print(m_visible ? "console opened" : "console closed");
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
}

public class ZNetView : MonoBehaviour
{
    // The id of the player whose client owns the object.
    public long m_owner = 1;

    /// <summary>
    /// Any living component counts as valid here; the game also requires the view to have its
    /// network object.
    /// </summary>
    public bool IsValid() => this;

    /// <summary>
    /// Ownership is compared with the player id here; the game compares the object's owner with the
    /// client's session id.
    /// </summary>
    public bool IsOwner() => m_owner == Game.instance.GetPlayerProfile().GetPlayerID();

    public void Destroy()
    {
        Debug.Log("destroyed " + gameObject.name + " at " + transform.position);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;

    public bool InPlaceMode() => m_buildPieces;

    public GameObject GetPlacementGhost() => m_placementGhost;

    /// <summary>
    /// Messages only go to the log here; the game shows them on its message hud.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Debug.Log("[" + type + "] " + msg);

    public void EquipItem(ItemDrop item)
    {
        m_buildPieces = item.m_itemData.m_shared.m_buildPieces;
        Debug.Log("equipped " + item.gameObject.name);
        // The equip status effect is only reported here; the game starts it on the player.
        if (item.m_itemData.m_shared.m_equipStatusEffect)
        {
            Debug.Log("status effect " + item.m_itemData.m_shared.m_equipStatusEffect.name + " started");
        }
    }

    public void UnequipItem()
    {
        m_buildPieces = null;
        UnityEngine.Object.Destroy(m_placementGhost);
        Debug.Log("unequipped");
    }

    public void SetSelectedPiece(string name)
    {
        UnityEngine.Object.Destroy(m_placementGhost);
        m_placementGhost = UnityEngine.Object.Instantiate(m_buildPieces.SetSelected(name).gameObject, transform.position, false);
    }

    public void PlacePiece(Vector3 position)
    {
        Piece piece = m_buildPieces.GetSelectedPiece();
        UnityEngine.Object.Instantiate(piece.gameObject, position).GetComponent<Piece>()?.SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
        piece.m_placeEffect?.Create(position);
    }
}

public class StatusEffect : ScriptableObject { }

public class SE_Stats : StatusEffect { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
        }
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }

    public void Create(Vector3 position)
    {
        foreach (EffectData effect in m_effectPrefabs)
        {
            // Each effect is only logged here, with an empty name where its prefab is null; the
            // game instantiates each prefab at the position.
            Debug.Log("effect " + effect.m_prefab?.name + " played at " + position);
        }
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Max }

    public PieceCategory m_category;
    public EffectList m_placeEffect;
    private long m_creator;

    public bool IsCreator() => m_creator == Game.instance.GetPlayerProfile().GetPlayerID();

    public void SetCreator(long uid) => m_creator = uid;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(FindObjectsOfType<Piece>().Where(piece => Vector3.Distance(piece.transform.position, p) < radius));
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private GameObject m_selected;

    public Piece SetSelected(string name) => (m_selected = m_pieces.First(piece => piece.name == name)).GetComponent<Piece>();

    public Piece GetSelectedPiece() => m_selected?.GetComponent<Piece>();
}

public class TreeBase : MonoBehaviour { }

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
}

public class Pickable : MonoBehaviour { }

public class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    /// <summary>
    /// This only logs; the game regenerates the grass near the point.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) => Debug.Log("grass reset within " + radius + " m of " + center);
}

/// <summary>An old-style terrain edit: an object of its own.</summary>
public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }

    public static List<TerrainModifier> GetAllInstances() => FindObjectsOfType<TerrainModifier>().ToList();
}

/// <summary>A 64 x 64 m tile of ground with a vertex each metre, centred on its position.</summary>
public class Heightmap : MonoBehaviour
{
    public const int Size = 64;

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) =>
        heightmaps.AddRange(FindObjectsOfType<Heightmap>().Where(h => h.DistanceTo(point) <= radius));

    private float DistanceTo(Vector3 point)
    {
        float dx = Mathf.Max(Mathf.Abs(point.x - transform.position.x) - Size / 2, 0f);
        float dz = Mathf.Max(Mathf.Abs(point.z - transform.position.z) - Size / 2, 0f);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public bool TerrainVSModifier(TerrainModifier modifier) => DistanceTo(modifier.transform.position) == 0f;

    // The game rebuilds the mesh here; nothing is drawn in the host.
    public void Poke(bool delayed) { }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        x = Mathf.RoundToInt(worldPos.x - transform.position.x + Size / 2);
        y = Mathf.RoundToInt(worldPos.z - transform.position.z + Size / 2);
    }
}

/// <summary>
/// Holds the edits of the heightmap on its object, relative to the original ground: a level and a
/// smooth delta per vertex and a paint colour per cell.
/// </summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly Color[] s_paintColors = { new Color(1f, 0f, 0f, 1f), new Color(0f, 1f, 0f, 1f), new Color(0f, 0f, 1f, 1f), new Color(0f, 0f, 0f, 1f) };
#pragma warning disable CS0414 // read by the plug-in through reflection
    private bool m_initialized = true;
#pragma warning restore CS0414
    private int m_width = Heightmap.Size;
    private bool[] m_modifiedHeight = new bool[(Heightmap.Size + 1) * (Heightmap.Size + 1)];
    private float[] m_levelDelta = new float[(Heightmap.Size + 1) * (Heightmap.Size + 1)];
    private float[] m_smoothDelta = new float[(Heightmap.Size + 1) * (Heightmap.Size + 1)];
    private bool[] m_modifiedPaint = new bool[Heightmap.Size * Heightmap.Size];
    private Color[] m_paintMask = new Color[Heightmap.Size * Heightmap.Size];

    public static TerrainComp FindTerrainCompiler(Vector3 point) =>
        FindObjectsOfType<TerrainComp>().FirstOrDefault(c => c.transform.position.x == point.x && c.transform.position.z == point.z);

    public void ApplyOperation(TerrainOp op)
    {
        TerrainOp.Settings s = op.m_settings;
        Vector3 center = op.transform.position;
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            Vector3 vertex = Corner(i % (m_width + 1), i / (m_width + 1), 0f);
            if (s.m_level && Inside(vertex, center, s.m_levelRadius, s.m_square))
            {
                LevelTerrain(i, center.y);
            }
            if (s.m_raise && Inside(vertex, center, s.m_raiseRadius, s.m_square))
            {
                RaiseTerrain(i, s.m_raiseDelta);
            }
            if (s.m_smooth && Inside(vertex, center, s.m_smoothRadius, s.m_square))
            {
                m_smoothDelta[i] += (center.y - m_levelDelta[i] - m_smoothDelta[i]) * s.m_smoothPower;
                m_modifiedHeight[i] = true;
            }
        }
        for (int i = 0; i < m_paintMask.Length && s.m_paintCleared; i++)
        {
            if (Inside(Corner(i % m_width, i / m_width, 0.5f), center, s.m_paintRadius, s.m_square))
            {
                m_modifiedPaint[i] = true;
                m_paintMask[i] = s_paintColors[(int)s.m_paintType];
            }
        }
        Save();
    }

    /// <summary>Adds this compiler's modified heights, painted cells and lowest and highest level to the counts.</summary>
    public void CountEdits(ref int heights, ref int painted, ref float lowest, ref float highest)
    {
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            if (m_modifiedHeight[i])
            {
                heights++;
                lowest = Math.Min(lowest, m_levelDelta[i] + m_smoothDelta[i]);
                highest = Math.Max(highest, m_levelDelta[i] + m_smoothDelta[i]);
            }
        }
        painted += m_modifiedPaint.Count(p => p);
    }

    private Vector3 Corner(int x, int y, float offset) =>
        new Vector3(transform.position.x - m_width / 2 + x + offset, 0f, transform.position.z - m_width / 2 + y + offset);

    private static bool Inside(Vector3 point, Vector3 center, float radius, bool square) => square
        ? Mathf.Abs(point.x - center.x) <= radius && Mathf.Abs(point.z - center.z) <= radius
        : Utils.DistanceXZ(point, center) <= radius;

    // The game's limit: a level or raise stays within 8 m of the original ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LevelTerrain(int index, float height)
    {
        m_levelDelta[index] = Mathf.Clamp(height, -8f, 8f);
        m_smoothDelta[index] = 0f;
        m_modifiedHeight[index] = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RaiseTerrain(int index, float delta)
    {
        m_levelDelta[index] = Mathf.Clamp(m_levelDelta[index] + delta, -8f, 8f);
        m_modifiedHeight[index] = true;
    }

    // The game writes the edits into the world's save here; the host keeps them in the fields.
    private void Save() { }
}

public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    [Serializable]
    public class Settings
    {
        public bool m_square;
        public bool m_level;
        public float m_levelRadius;
        public bool m_raise;
        public float m_raiseRadius;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius;
        public float m_smoothPower;
        public bool m_paintCleared;
        public float m_paintRadius;
        public TerrainModifier.PaintType m_paintType;
    }

    /// <summary>Applies the settings to each compiler whose heightmap the op reaches, then removes the op.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Settings s = m_settings;
        List<Heightmap> heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, Mathf.Max(Mathf.Max(s.m_levelRadius, s.m_raiseRadius), Mathf.Max(s.m_smoothRadius, s.m_paintRadius)), heightmaps);
        foreach (Heightmap heightmap in heightmaps)
        {
            heightmap.GetComponent<TerrainComp>()?.ApplyOperation(this);
            heightmap.Poke(false);
        }
        Destroy(gameObject);
    }
}
