// Stand-in for the game and its BepInEx chainloader: makes the world, loads each [BepInPlugin]
// class found in the DLLs of a folder as the mod loader does, then runs one frame for each line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class GameHost
{
    private readonly List<BaseUnityPlugin> m_plugins = new List<BaseUnityPlugin>();

    /// <summary>Makes the world and loads the plug-ins in pluginDirectory; returns what was printed.</summary>
    public string Start(string pluginDirectory) => Capture(() =>
    {
        MakeWorld();
        // Only DLLs directly in the folder are loaded, in the order the file system lists them,
        // with no dependency ordering or duplicate-GUID check; BepInEx's chainloader also searches
        // subfolders and sorts plug-ins by their dependencies.
        foreach (string path in Directory.GetFiles(pluginDirectory, "*.dll"))
        {
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(path).GetTypes().Where(type => type.IsDefined(typeof(BepInPlugin))).ToArray();
            }
            catch (Exception e) when (e is BadImageFormatException || e is ReflectionTypeLoadException || e is FileLoadException || e is FileNotFoundException)
            {
                continue;
            }
            foreach (Type type in types)
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                Debug.Log($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                // Each plug-in gets its own object named after its GUID here; BepInEx's
                // chainloader adds every plug-in component to one shared manager object.
                m_plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
            }
        }
        PrefabManager.RaiseVanillaPrefabsAvailable();
    });

    /// <summary>Applies the line, then sends Update to every live component; returns what was printed.</summary>
    public string Frame(string line) => Capture(() =>
    {
        try
        {
            Apply(line.Trim());
        }
        catch (Exception e)
        {
            Debug.Log("error: " + e.Message);
        }
        foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
        {
            if (go)
            {
                go.SendMessage("Update");
            }
        }
        Input.keysDown.Clear();
        Input.mouseScrollDelta = default;
    });

    private static string Capture(Action action)
    {
        StringWriter output = new StringWriter();
        TextWriter previous = Debug.Out;
        Debug.Out = output;
        try
        {
            action();
        }
        finally
        {
            Debug.Out = previous;
        }
        return output.ToString();
    }

    private static void MakeWorld()
    {
        GameObject main = new GameObject("_GameMain");
        Game.instance = main.AddComponent<Game>();
        ObjectDB.instance = main.AddComponent<ObjectDB>();
        ZNetScene.instance = main.AddComponent<ZNetScene>();
        Console.instance = main.AddComponent<Console>();
        ClutterSystem.instance = main.AddComponent<ClutterSystem>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        for (int x = -1; x <= 1; x++)
        {
            for (int z = -1; z <= 1; z++)
            {
                GameObject terrain = new GameObject("Terrain");
                terrain.transform.position = new Vector3(x * Heightmap.Size, 0f, z * Heightmap.Size);
                terrain.AddComponent<Heightmap>();
                terrain.AddComponent<TerrainComp>();
            }
        }

        Prefab("tree", typeof(TreeBase));
        Prefab("bush", typeof(Destructible)).GetComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
        Prefab("rock", typeof(Destructible));
        Prefab("minerock", typeof(Destructible)).GetComponent<Destructible>().m_destructibleType = DestructibleType.None;
        Prefab("berries", typeof(Pickable));
        Prefab("wall", typeof(Piece)).GetComponent<Piece>().m_category = Piece.PieceCategory.Building;
        Prefab("sign", typeof(Piece));
        Prefab("terrain_modifier", typeof(TerrainModifier));
        Prefab("piece_workbench", typeof(Piece)).GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
        Prefab("sfx_build_hoe");
        Prefab("sfx_build_cultivator");
        Prefab("sfx_build_hammer_stone");
        ObjectDB.instance.m_items.Add(Prefab("Wood", typeof(ItemDrop)));
        ObjectDB.instance.m_items.Add(Prefab("Stone", typeof(ItemDrop)));
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        GameObject prefab = new GameObject(name, false);
        foreach (Type type in components.Append(typeof(ZNetView)))
        {
            prefab.AddComponent(type);
        }
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private void Apply(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = words.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
        Player player = Player.m_localPlayer;
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "spawn":
                GameObject spawned = Object.Instantiate(ZNetScene.instance.GetPrefab(words[1]), new Vector3(Number(words[2]), 0f, Number(words[3])));
                if (words.Length > 4)
                {
                    long creator = long.Parse(words[4], CultureInfo.InvariantCulture);
                    spawned.GetComponent<Piece>()?.SetCreator(creator);
                    spawned.GetComponent<ZNetView>().m_owner = creator;
                }
                Debug.Log("spawned " + spawned.name + " at " + spawned.transform.position);
                break;
            case "key":
                Input.keysDown.Add(rest.ToLowerInvariant());
                break;
            case "hold":
                Input.keysDown.Add(rest.ToLowerInvariant());
                Input.keysHeld.Add(rest.ToLowerInvariant());
                break;
            case "release":
                Input.keysHeld.Remove(rest.ToLowerInvariant());
                break;
            case "scroll":
                Input.mouseScrollDelta = new Vector2(0f, Number(rest));
                break;
            case "equip":
                player.EquipItem(ObjectDB.instance.GetItemPrefab(rest).GetComponent<ItemDrop>());
                break;
            case "unequip":
                player.UnequipItem();
                break;
            case "select":
                player.SetSelectedPiece(rest);
                break;
            case "place":
                player.PlacePiece(new Vector3(Number(words[1]), words.Length > 3 ? Number(words[3]) : 0f, Number(words[2])));
                break;
            case "set":
                string[] setting = rest.Split('=', 2);
                ConfigEntryBase entry = m_plugins.SelectMany(plugin => plugin.Config.Entries).First(e => e.Key == setting[0].Trim());
                entry.SetSerializedValue(setting[1].Trim());
                Debug.Log(entry.Key + " = " + entry.GetSerializedValue());
                break;
            case "status":
                Status();
                break;
            default:
                Console.instance.TryRunCommand(line);
                break;
        }
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static void Status()
    {
        foreach (ZNetView view in Object.FindObjectsOfType<ZNetView>())
        {
            Debug.Log("object " + view.gameObject.name + " at " + view.transform.position);
        }
        GameObject ghost = Player.m_localPlayer.GetPlacementGhost();
        if (ghost)
        {
            Debug.Log("ghost " + ghost.name + ", _GhostOnly scale " + ghost.transform.Find("_GhostOnly").localScale);
        }
        int heights = 0, painted = 0;
        float lowest = float.MaxValue, highest = float.MinValue;
        foreach (TerrainComp compiler in Object.FindObjectsOfType<TerrainComp>())
        {
            compiler.CountEdits(ref heights, ref painted, ref lowest, ref highest);
        }
        string levels = heights > 0 ? string.Format(CultureInfo.InvariantCulture, ", level {0:0.##} to {1:0.##}", lowest, highest) : "";
        Debug.Log($"terrain: {heights} heights modified, {painted} cells painted{levels}");
    }
}
