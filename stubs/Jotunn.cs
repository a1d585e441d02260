// Stand-in for the Jotunn mod library, which can't be had here: a small working replacement of the
// members MyDirtyHoe calls. Its managers keep what is added, hand it to the game's stand-in and log it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogInfo(object data) => Debug.Log("[Info   :   Jotunn] " + data);

        public static void LogMessage(object data) => Debug.Log("[Message:   Jotunn] " + data);

        public static void LogError(object data) => Debug.Log("[Error  :   Jotunn] " + data);
    }

    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    // There is no server to compare versions with here.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
    }

    public class ItemConfig
    {
        public int Amount = 1;
        public string CraftingStation;
        public string RepairStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class PieceConfig
    {
        public string PieceTable;
        public string Category;
    }

    public class PieceTableConfig
    {
        public bool CanRemovePieces = true;
        public bool UseCategories = true;
        public bool UseCustomCategories;
        public string[] CustomCategories = new string[0];
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }

        public abstract void Run(string[] args);
    }

    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        /// <summary>
        /// The fixReference flag is ignored here; in Jotunn, true makes it swap mock references in
        /// the prefab for the game's real objects once they load.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemConfig Config { get; }

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            Config = itemConfig;
        }
    }

    public class CustomPieceTable
    {
        public PieceTable PieceTable { get; }
        public PieceTableConfig Config { get; }

        public CustomPieceTable(GameObject pieceTablePrefab, PieceTableConfig config)
        {
            PieceTable = pieceTablePrefab.GetComponent<PieceTable>();
            Config = config;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's own prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        public void AddPrefab(CustomPrefab customPrefab)
        {
            m_prefabs[customPrefab.Prefab.name] = customPrefab.Prefab;
            Logger.LogInfo("Added prefab " + customPrefab.Prefab.name);
        }

        public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

        // Called by the host once the game has made its prefabs, where Jotunn hooks the game's start.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Finds the game's own prefabs.</summary>
        public static class Cache
        {
            /// <summary>
            /// Only the prefabs ZNetScene has registered are searched here, so the name must be a
            /// network prefab; Jotunn's cache looks through every loaded object of type T.
            /// </summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object => ZNetScene.instance.GetPrefab(name) as T;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly Dictionary<string, PieceTable> m_pieceTables = new Dictionary<string, PieceTable>();
        private readonly Dictionary<string, Piece.PieceCategory> m_customCategories = new Dictionary<string, Piece.PieceCategory>();

        public void AddPieceTable(CustomPieceTable customPieceTable)
        {
            string name = customPieceTable.PieceTable.gameObject.name;
            m_pieceTables[name] = customPieceTable.PieceTable;
            Logger.LogInfo("Added piece table " + name);
        }

        /// <summary>
        /// Puts the piece into the piece table its config names. A vanilla category name keeps its
        /// value; any other gets a new value above the vanilla ones.
        /// </summary>
        public void AddPiece(CustomPiece customPiece)
        {
            string category = customPiece.Config.Category;
            if (!Enum.TryParse(category, out Piece.PieceCategory value) && !m_customCategories.TryGetValue(category, out value))
            {
                value = m_customCategories[category] = Piece.PieceCategory.Max + 1 + m_customCategories.Count;
            }
            customPiece.Piece.m_category = value;
            m_pieceTables[customPiece.Config.PieceTable].m_pieces.Add(customPiece.PiecePrefab);
            PrefabManager.Instance.m_prefabs[customPiece.PiecePrefab.name] = customPiece.PiecePrefab;
            string effects = string.Join(", ", customPiece.Piece.m_placeEffect?.m_effectPrefabs.Select(e => e.m_prefab?.name) ?? new string[0]);
            Logger.LogInfo($"Added piece {customPiece.PiecePrefab.name} to {customPiece.Config.PieceTable}, category {category} ({(int)value}), place effect {effects}");
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public void AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            // The effect goes straight into ObjectDB.instance, which must already exist at the
            // call; Jotunn holds added status effects and items and puts them into ObjectDB when
            // it starts.
            ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
            Logger.LogInfo("Added status effect " + customStatusEffect.StatusEffect.name);
        }

        public void AddItem(CustomItem customItem)
        {
            // No recipe is built from the config here, it is only logged; Jotunn also makes a
            // Recipe from the ItemConfig's requirements and station and registers it.
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ItemConfig config = customItem.Config;
            string requirements = string.Join(", ", config.Requirements.Select(r => r.Item + " " + r.Amount));
            Logger.LogInfo($"Added item {customItem.ItemPrefab.name}, recipe {requirements} at {config.CraftingStation} level {config.MinStationLevel}");
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            Console.instance.AddCommand(cmd.Name, () => cmd.Help, cmd.Run);
            Logger.LogInfo("Added console command " + cmd.Name);
        }
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>Loads the asset bundle embedded in the assembly under a resource name ending in bundleName.</summary>
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resource = resourceAssembly.GetManifestResourceNames().Single(name => name.EndsWith(bundleName));
            using Stream stream = resourceAssembly.GetManifestResourceStream(resource);
            return AssetBundle.LoadFromStream(stream);
        }
    }
}
