/*
 * Adds a terrain hoe tool to the game through BepInEx and Jotunn. Awake binds the settings, loads
 * the embedded asset bundle, the optional stamina status effect, the piece table and the tool
 * item, and then waits for the game's prefabs before building the sound effect lists and the
 * terrain pieces that use them. Each frame, Update lets the player grow or shrink the selected
 * terrain piece's radius and reset nearby terrain with a hotkey. SetRadius records a radius change
 * in three static fields, and a Harmony prefix on TerrainOp.Awake adds that change to each new
 * terrain operation. ResetTerrain removes owned terrain modifiers and clears the height and paint
 * edits stored in nearby terrain compilers, and a transpiler swaps the game's fixed height limits
 * for the configured ones.
 */
using BepInEx;
using BepInEx.Configuration;

using HarmonyLib;
using MyDirtyHoe.ConsoleCommands;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

using UnityEngine;
using UnityEngine.Rendering;

using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn;

namespace MyDirtyHoe
{
    /// <summary>
    /// Jotunn loads before this plugin because of the dependency, and the compatibility attribute
    /// makes Jotunn compare plugin versions between peers with only the major part required to
    /// match.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Major)]
    internal class MyDirtyHoeMod : BaseUnityPlugin
    {
        internal const string PluginName = "MyDirtyHoe";
        internal const string PluginVersion = "1.0.8";
        internal const string Author = "CyvaNix";
        /// <summary>
        /// The plugin id joins the author constant and the plugin name with a dot, and it also
        /// serves as the Harmony id.
        /// </summary>
        private const string PluginGUID = Author + "." + PluginName;
        /// <summary>
        /// Awake replaces this instance with the one that CreateAndPatchAll returns under the same
        /// id.
        /// </summary>
        private Harmony harmony = new Harmony(PluginGUID);
        
        
        public const string modLink = "https://community.example/invite";
        
        //Assets
        public static MyDirtyHoeMod context;
        /// <summary>
        /// LoadAssets fills this bundle, and LoadStatusEffect, LoadTable, LoadHoeTool and every Add
        /// method load their assets from it, so LoadAssets must run first.
        /// </summary>
        public AssetBundle magicBundle;
        private GameObject effectNoise;
        /// <summary>
        /// This is a scratch reference that every loader overwrites, so it holds only the object
        /// from the most recent load.
        /// </summary>
        private GameObject _gameObject;
        /// <summary>
        /// Each loader overwrites this, so it holds only the most recent item.
        /// </summary>
        private CustomItem _customItem;
        /// <summary>
        /// Each Add method overwrites this before registering its piece, so it holds only the most
        /// recent piece.
        /// </summary>
        private CustomPiece _customPiece;
        /// <summary>
        /// LoadTable sets this once and registers it with PieceManager.
        /// </summary>
        private CustomPieceTable _customPieceTable;
        /// <summary>
        /// This is set only when the status effect is enabled, and LoadHoeTool reads it under the
        /// same check.
        /// </summary>
        private CustomStatusEffect _hoeStamina;

        //SFX
        public EffectList buildHoe;
        /// <summary>
        /// These effect lists stay null until LoadSFX runs, and the Add methods copy whichever list
        /// reference is current into each piece.
        /// </summary>
        public EffectList buildCultivater;
        public EffectList buildStone;
        
        /// <summary>
        /// The config entries compare against Toggle.On, so any other stored value acts as off.
        /// </summary>
        internal enum Toggle
        {
            On = 1,
            Off = 0
        }

        /// <summary>
        /// SettingChanged and the flatten Add methods map Square to TerrainOp m_square = true and
        /// Circle to false.
        /// </summary>
        internal enum Shape
        {
            Circle = 0,
            Square = 1
        }

        //Configs
        public static ConfigEntry<Toggle> modEnabled;
        /// <summary>
        /// This entry is read only in Awake and LoadHoeTool, so a change takes effect only after a
        /// restart.
        /// </summary>
        public static ConfigEntry<Toggle> enableSE;
        public static ConfigEntry<Shape> toolShape;

        /// <summary>
        /// Update reads the scroll and hotkey entries below on every frame while the player is in
        /// placement mode.
        /// </summary>
        public static ConfigEntry<bool> useScrollWheel;
        public static ConfigEntry<string> scrollModKey;
        public static ConfigEntry<string> increaseHotKey;
        public static ConfigEntry<string> decreaseHotKey;
        /// <summary>
        /// The scroll delta is multiplied by this, so one notch up with 0.2 adds 0.2 to the radius.
        /// </summary>
        public static ConfigEntry<float> scrollWheelScale;
        /// <summary>
        /// Each press of the increase or decrease hotkey adds or subtracts this amount.
        /// </summary>
        public static ConfigEntry<float> hotkeyScale;

        /// <summary>
        /// This is the reset radius for the hotkey reset in Update, kept between 0.1 and 150.
        /// </summary>
        public static ConfigEntry<float> hotKeyRadius;
        /// <summary>
        /// When this is 0, TerrainOp_Reset_Patch uses the placed operation's own level radius
        /// instead.
        /// </summary>
        public static ConfigEntry<float> toolRadius;
        public static ConfigEntry<string> hotKey;
        public static ConfigEntry<string> modKey;
        public static ConfigEntry<string> consoleCommand;
        /// <summary>
        /// ShowResetMessage passes this to string.Format with the edit count as argument {0}.
        /// </summary>
        public static ConfigEntry<string> resetMessage;

        /// <summary>
        /// The transpiled TerrainComp methods read this and MinHeight through Max() and Min() in
        /// place of the game's 8 and -8 limits.
        /// </summary>
        public static ConfigEntry<float> MaxHeight;
        public static ConfigEntry<float> MinHeight;

        public static ConfigEntry<float> forestRadius;
        public static ConfigEntry<float> pieceRadius;

        /// <summary>
        /// This returns a negative value, because the range of MinHeight is -200 to -1.
        /// </summary>
        public static float Min() => MinHeight.Value;
        /// <summary>
        /// This gives the size of the dig limit, so -200 becomes 200.
        /// </summary>
        public static float MinAbs() => Math.Abs(MinHeight.Value);
        public static float Max() => MaxHeight.Value;

        /// <summary>
        /// InitConfig must run first, because every later step reads config entries, and when the
        /// plugin is disabled no assets, pieces, commands or patches are set up.
        /// </summary>
        private void Awake()
        {
            InitConfig();
            if (modEnabled.Value == Toggle.On)
            {
                LoadAssets();
                // The status effect loads before LoadTable, because LoadTable calls LoadHoeTool,
                // and LoadHoeTool attaches _hoeStamina to the tool.
                if (enableSE.Value == Toggle.On) { LoadStatusEffect(); }
                LoadTable();
                // Multicast delegates run in subscription order, so LoadSFX fills the effect lists
                // before LoadPrefabs assigns them to pieces, and both handlers unsubscribe after
                // their first run.
                PrefabManager.OnVanillaPrefabsAvailable += LoadSFX;
                PrefabManager.OnVanillaPrefabsAvailable += LoadPrefabs;
                AddCommands();
                // Each setting change is written to the config file right away.
                Config.SaveOnConfigSet = true;
                // This handler runs for every changed setting, not only the shape, and
                // SettingChanged only reapplies the flatten shape.
                Config.SettingChanged += (object sender, SettingChangedEventArgs args) =>
                {
                    SettingChanged(Config, args);
                };
                // CreateAndPatchAll applies every [HarmonyPatch] class in the assembly, including
                // the three nested patch classes below.
                harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), PluginGUID);
            }
        }

        /// <summary>
        /// Only the reset hotkey below checks modEnabled, so the radius handling runs whenever a
        /// local player is placing.
        /// </summary>
        private void Update()
        {
            // When the player leaves placement mode or opens the piece menu, the tracked radii are
            // cleared so new terrain operations get no extra radius. SetRadius(0) then takes a
            // fresh baseline from any terrain piece that is still selected and sets the ghost
            // scale back to 1.
            if (!Player.m_localPlayer || !Player.m_localPlayer.InPlaceMode() || Hud.IsPieceSelectionVisible())
            {
                if (lastOriginalRadius != 0f)
                {
                    lastOriginalRadius = 0;
                    lastModdedRadius = 0;
                    lastTotalDelta = 0;
                    SetRadius(0);
                }
                return;
            }


            // The scroll wheel needs its modifier key held and is checked before the hotkeys, so
            // at most one radius change is made per frame.
            if (useScrollWheel.Value &&
                KeyUtils.CheckKeyHeld(scrollModKey.Value) &&
                Input.mouseScrollDelta.y != 0)
            {
                SetRadius(Input.mouseScrollDelta.y * scrollWheelScale.Value);
            }
            else if (KeyUtils.CheckKeyDown(increaseHotKey.Value))
            {
                SetRadius(hotkeyScale.Value);
            }
            else if (KeyUtils.CheckKeyDown(decreaseHotKey.Value))
            {
                SetRadius(-hotkeyScale.Value);
            }

            // The reset is centred on the player's current position and uses the hotkey radius,
            // and the number of edits removed goes to the reset message.
            if (modEnabled.Value == Toggle.On &&
                !KeyUtils.IgnoreKeyPresses(true) &&
                KeyUtils.CheckKeyDown(hotKey.Value) &&
                Player.m_localPlayer)
            {
                int editsReset = ResetTerrain(Player.m_localPlayer.transform.position, hotKeyRadius.Value);
                ShowResetMessage(editsReset);
            }

        }


        /// <summary>
        /// The other static methods and patches read the entries bound here. The numbered section
        /// names sort the groups, Order sets the position inside each group, and
        /// AcceptableValueRange limits the numeric values.
        /// </summary>
        private void InitConfig()
        {
            // This points context at the running plugin instance before anything else uses it.
            context = this;
            modEnabled = Config.Bind("01 - General Settings",
                "Enable Dirty Hoe",
                Toggle.On,
                new ConfigDescription("Enable this plugin. (Logout required).",
                null,
                new ConfigurationManagerAttributes { Order = 2 }));
            enableSE = Config.Bind("01 - General Settings",
                "Enable Status Effect",
                Toggle.On,
                new ConfigDescription("Enable the status effect while using the hoe. (Restart required).",
                null,
                new ConfigurationManagerAttributes { Order = 1 }));
            toolShape = Config.Bind("01 - General Settings",
                "Flatten Tool Shape",
                Shape.Circle,
                new ConfigDescription("Use the Circle or Square shape when flattening terrain.",
                null,
                new ConfigurationManagerAttributes { Order = 1 }));
            useScrollWheel = Config.Bind("02 - Hoe Radius",
                "Use Scroll Wheel",
                true,
                new ConfigDescription("Use scroll wheel to modify radius. (Logout required).",
                null,
                new ConfigurationManagerAttributes { Order = 6 }));
            scrollWheelScale = Config.Bind("02 - Hoe Radius",
                "Scroll Wheel Scale",
                0.2f,
                new ConfigDescription("Scroll wheel change scale.",
                null,
                new ConfigurationManagerAttributes { Order = 5 }));
            scrollModKey = Config.Bind("02 - Hoe Radius",
                "Scroll ModKey",
                "left ctrl",
                new ConfigDescription("Modifer key to allow scroll wheel change. (Logout required).",
                null,
                new ConfigurationManagerAttributes { Order = 4 }));
            increaseHotKey = Config.Bind("02 - Hoe Radius",
                "Increase HotKey",
                "",
                new ConfigDescription("Hotkey to increase radius. (Logout required).",
                null,
                new ConfigurationManagerAttributes { Order = 3 }));
            decreaseHotKey = Config.Bind("02 - Hoe Radius",
                "Decrease HotKey",
                "",
                new ConfigDescription("Hotkey to decrease radius. (Logout required).",
                null,
                new ConfigurationManagerAttributes { Order = 2 }));
            hotkeyScale = Config.Bind("02 - Hoe Radius",
                "Hotkey Scale",
                0.2f,
                new ConfigDescription("Change the hotkey scale.",
                null,
                new ConfigurationManagerAttributes { Order = 1 }));
            hotKeyRadius = Config.Bind("03 - Terrain Reset",
                "Hot Key Radius",
                150f,
                new ConfigDescription("Reset radius for hotkey command.",
                new AcceptableValueRange<float>(0.1f, 150f),
                new ConfigurationManagerAttributes { Order = 6 }));
            toolRadius = Config.Bind("03 - Terrain Reset",
                "Tool Radius",
                0f,
                new ConfigDescription("Reset radius for tool. Set to 0 to use the tool's actual radius.",
                new AcceptableValueRange<float>(0f, 150f),
                new ConfigurationManagerAttributes { Order = 5 }));
            hotKey = Config.Bind("03 - Terrain Reset",
                "Hot Key",
                "",
                new ConfigDescription("Hotkey to reset terrain. (Logout required).",
                null,
                new ConfigurationManagerAttributes { Order = 4 }));
            modKey = Config.Bind("03 - Terrain Reset",
                "Mod Key",
                "left alt",
                new ConfigDescription("Modifer key to reset terrain when using the level ground tool. (Logout required).",
                null,
                new ConfigurationManagerAttributes { Order = 3 }));
            consoleCommand = Config.Bind("03 - Terrain Reset",
                "Console Command",
                "resetterrain",
                new ConfigDescription("Console command to reset terrain. Usage: <command> <radius>. (Logout required).",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 2 }));
            resetMessage = Config.Bind("03 - Terrain Reset",
                "Reset Message",
                "{0} edits reset.",
                new ConfigDescription("Reset message. {0} is replaced by the number of edits. Set to empty to disable message. (Logout required).",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 1 }));
            MaxHeight = Config.Bind("04 - Heightmap",
                "Max Height",
                200f,
                new ConfigDescription("How high you can stack up relative to the heightmap's original position. (Logout required).",
                new AcceptableValueRange<float>(1f, 200f),
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 2 }));
            MinHeight = Config.Bind("04 - Heightmap",
                "Min Height",
                -200f,
                new ConfigDescription("How far you can dig down relative to the heightmap's original position. (Logout required).",
                new AcceptableValueRange<float>(-200f, -1f),
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 1 }));
            forestRadius = Config.Bind("05 - Removal Settings",
                "Forest Remove Radius",
                20f,
                new ConfigDescription("Radius to set when using the remove_forestry console command. Please be very careful with this! (Logout required).",
                new AcceptableValueRange<float>(1f, 50f),
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 2 }));
            pieceRadius = Config.Bind("05 - Removal Settings",
                "Piece Remove Radius",
                20f,
                new ConfigDescription("Radius to set when using the remove_pieces console command. Please be very careful with this! (Logout required).",
                new AcceptableValueRange<float>(1f, 50f),
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 1 }));
        }
        
        /// <summary>
        /// This pushes the current shape onto the three flatten prefabs, so it expects LoadPrefabs
        /// to have registered them under these names already.
        /// </summary>
        private void SettingChanged(ConfigFile sender, SettingChangedEventArgs args)
        {
            bool square = true;
            if (toolShape.Value == Shape.Circle)
            {
                square = false;
            }
            
            PrefabManager.Instance.GetPrefab("mm_flatten").GetComponent<TerrainOp>().m_settings.m_square = square;
            PrefabManager.Instance.GetPrefab("mm_cultivate_flatten").GetComponent<TerrainOp>().m_settings.m_square = square;
            PrefabManager.Instance.GetPrefab("mm_paved_flatten").GetComponent<TerrainOp>().m_settings.m_square = square;
            
        }
        
        /// <summary>
        /// This loads the bundle named mydirtyhoe from the assembly's embedded resources and
        /// registers its stamina sound prefab. An exception here is only logged, so Awake carries
        /// on without stopping.
        /// </summary>
        public void LoadAssets()
        {
            try
            {
                magicBundle = AssetUtils.LoadAssetBundleFromResources("mydirtyhoe", Assembly.GetExecutingAssembly());

                effectNoise = magicBundle.LoadAsset<GameObject>("sfx_Potion_stamina_Start");
                CustomPrefab noise = new CustomPrefab(effectNoise, false);
                PrefabManager.Instance.AddPrefab(noise);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Exception caught while loading bundle: {ex.Message}");
            }
        }


        /// <summary>
        /// This wraps the SE_Hoe_Stamina asset from the bundle and registers it with ItemManager,
        /// which makes it available as an equip effect.
        /// </summary>
        public void LoadStatusEffect()
        {
            //Status Effects
            SE_Stats hoeStaminaEffect = magicBundle.LoadAsset<SE_Stats>("SE_Hoe_Stamina");
            _hoeStamina = new CustomStatusEffect(hoeStaminaEffect, false);
            ItemManager.Instance.AddStatusEffect(_hoeStamina);
        }

        /// <summary>
        /// This builds the piece table that all the Add methods name as _DirtyHoePieceTable. Its
        /// custom Paint category holds the paint pieces, and it cannot remove pieces. LoadHoeTool
        /// is called last, so the tool is created after its table.
        /// </summary>
        private void LoadTable ()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("_DirtyHoePieceTable");
            _customPieceTable = new CustomPieceTable(_gameObject, new PieceTableConfig()
            {
                CanRemovePieces = false,
                UseCategories = false,
                UseCustomCategories = true,
                CustomCategories = new string[] { "Paint" }

            });

            PieceManager.Instance.AddPieceTable(_customPieceTable);

            LoadHoeTool();
        }


        /// <summary>
        /// The tool is crafted at a level-1 workbench from 1 Wood and 1 Stone, and each upgrade
        /// level costs one more of each.
        /// </summary>
        private void LoadHoeTool()
        {
            
            _gameObject = magicBundle.LoadAsset<GameObject>("DirtyHoe");

            _customItem = new CustomItem(_gameObject, false, new ItemConfig
            {
                Amount = 1,
                CraftingStation = "piece_workbench",
                RepairStation = "piece_workbench",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig{Item = "Wood", Amount = 1, AmountPerLevel = 1},
                    new RequirementConfig{Item = "Stone", Amount = 1, AmountPerLevel = 1}
                }
            });
            // set se_stats
            if (enableSE.Value == Toggle.On ) { _gameObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = _hoeStamina.StatusEffect; }

            ItemManager.Instance.AddItem(_customItem);
        }

        /// <summary>
        /// This wraps three of the game's build sounds in one-entry EffectLists for the Add methods
        /// to use. The finally block logs and unsubscribes even after a failure, so this runs only
        /// once.
        /// </summary>
        private void LoadSFX()
        {
            try
            {
                GameObject hoeHammer = PrefabManager.Cache.GetPrefab<GameObject>("sfx_build_hoe");
                GameObject hoeCultivate = PrefabManager.Cache.GetPrefab<GameObject>("sfx_build_cultivator");
                GameObject hoeStoneHammer = PrefabManager.Cache.GetPrefab<GameObject>("sfx_build_hammer_stone");
                
                
                buildHoe = new EffectList
                {
                    m_effectPrefabs = new[]
                {
                    new EffectList.EffectData
                    {
                        m_prefab = hoeHammer
                    }
                }
                };
                buildCultivater = new EffectList
                {
                    m_effectPrefabs = new[]
                {
                    new EffectList.EffectData
                    {
                        m_prefab = hoeCultivate
                    }
                }
                };
                buildStone = new EffectList
                {
                    m_effectPrefabs = new[]
                {
                    new EffectList.EffectData
                    {
                        m_prefab = hoeStoneHammer
                    }
                }
                };
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Error while running OnVanillaLoad SFX: {ex.Message}");
            }
            finally
            {
                Jotunn.Logger.LogMessage("Loading Dirty Hoe SFX...");
                PrefabManager.OnVanillaPrefabsAvailable -= LoadSFX;
            }
        }

        /// <summary>
        /// All thirteen pieces are added inside one try block, so an exception in one Add method
        /// skips every Add method after it. The finally block unsubscribes the handler either way.
        /// </summary>
        private void LoadPrefabs()
        {
            try
            {
                AddSmooth();
                AddFlatten();
                AddLower();
                AddRaise();
                AddCultivateSmooth();
                AddCultivateFlatten();
                AddHoePavedSmooth();
                AddHoePavedFlatten();
                AddHoeDirtPath();
                AddPaintDirt();
                AddPaintCultivate();
                AddPaintPaved();
                AddPaintGrass();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Error while running OnVanillaLoad Prefabs: {ex.Message}");
            }
            finally 
            {
                Jotunn.Logger.LogMessage("Loading Dirty Hoe Prefabs...");
                PrefabManager.OnVanillaPrefabsAvailable -= LoadPrefabs;
            }
        }
        
        /// <summary>
        /// This registers the three console command classes with Jotunn's CommandManager.
        /// </summary>
        private void AddCommands ()
        {
            CommandManager.Instance.AddConsoleCommand(new RemoveForestry());
            CommandManager.Instance.AddConsoleCommand(new RemovePieces());
            CommandManager.Instance.AddConsoleCommand(new ResetTerrainCommand());
        }

        /// <summary>
        /// Shows the Reset Message with the number of edits reset. The message only appears if the
        /// template contains {0}. An empty template, or one without the placeholder, shows nothing.
        /// </summary>
        internal static void ShowResetMessage(int editsReset)
        {
            if (resetMessage.Value.Length > 0 && resetMessage.Value.Contains("{0}"))
            {
                // string.Format fills {0} with the count, so the default template with 12 edits
                // shows "12 edits reset." in the middle of the screen.
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format(resetMessage.Value, editsReset));
            }
        }
        
        /// <summary>
        /// Unity reports a Null graphics device when running without graphics, for example as a
        /// dedicated server.
        /// </summary>
        public static bool IsHeadless()
        {
            return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        }

        /// <summary>
        /// Every Add method follows the same steps: load the prefab from the bundle, wrap it as a
        /// CustomPiece with reference fixing, assign its place sound, and register it. The sound is
        /// copied by reference at this moment, so LoadSFX has to run first.
        /// </summary>
        private void AddSmooth()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_smooth");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Misc",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildHoe;
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        /// <summary>
        /// The flatten piece's initial shape comes from the config here, and SettingChanged updates
        /// it later on.
        /// </summary>
        private void AddFlatten()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_flatten");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Misc",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildHoe;     
            // Circle turns m_square off and Square turns it on, the same mapping SettingChanged
            // uses.
            if(toolShape.Value == Shape.Circle)
            { 
                _gameObject.GetComponent<TerrainOp>().m_settings.m_square = false; 
            }
            else
            {
                _gameObject.GetComponent<TerrainOp>().m_settings.m_square = true;
            }
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        /// <summary>
        /// The lower piece uses the stone hammer sound, while the other height tools use the hoe
        /// sound.
        /// </summary>
        private void AddLower()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_lower");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Misc",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildStone;
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        private void AddRaise()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_raise");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Misc",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildHoe;
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        /// <summary>
        /// The cultivate pieces use the cultivator sound.
        /// </summary>
        private void AddCultivateSmooth()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_cultivate_smooth");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Misc",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildCultivater;
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        /// <summary>
        /// Like AddFlatten, this sets the cultivate flatten piece's shape from the config.
        /// </summary>
        private void AddCultivateFlatten()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_cultivate_flatten");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Misc",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildCultivater;
            if(toolShape.Value == Shape.Circle)
            {
                _gameObject.GetComponent<TerrainOp>().m_settings.m_square = false;
            }
            else
            {
                _gameObject.GetComponent<TerrainOp>().m_settings.m_square = true;
            }
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        private void AddHoePavedSmooth()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_paved_smooth");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Misc",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildHoe;     
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        /// <summary>
        /// Like AddFlatten, this sets the paved flatten piece's shape from the config.
        /// </summary>
        private void AddHoePavedFlatten()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_paved_flatten");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Misc",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildHoe;
            if(toolShape.Value == Shape.Circle)
            {
                _gameObject.GetComponent<TerrainOp>().m_settings.m_square = false;
            }
            else
            {
                _gameObject.GetComponent<TerrainOp>().m_settings.m_square = true;
            }
            
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        private void AddHoeDirtPath()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_dirt_path");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Misc",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildHoe;
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        /// <summary>
        /// The four paint pieces go into the custom Paint category and use the cultivator sound.
        /// </summary>
        private void AddPaintDirt()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_paint_dirt");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Paint",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildCultivater;
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        private void AddPaintCultivate()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_paint_cultivate");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Paint",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildCultivater;
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        private void AddPaintPaved()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_paint_paved");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Paint",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildCultivater;
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        private void AddPaintGrass()
        {
            _gameObject = magicBundle.LoadAsset<GameObject>("mm_paint_grass");
            _customPiece = new CustomPiece(_gameObject, true, new PieceConfig()
            {
                PieceTable = "_DirtyHoePieceTable",
                Category = "Paint",
            });
            _gameObject.GetComponent<Piece>().m_placeEffect = buildCultivater;
            PieceManager.Instance.AddPiece(_customPiece);
        }
        
        /// <summary>
        /// The reset works in two passes. First it destroys owned terrain modifier objects within
        /// radius on the XZ plane. Then it clears the height and paint edits held by each nearby
        /// heightmap's TerrainComp. The result counts destroyed modifiers plus cleared height
        /// vertices, and paint clears are not counted.
        /// </summary>
        public static int ResetTerrain(Vector3 center, float radius)
        {
            int editsReset = 0;

            List<Heightmap> heightmaps = new List<Heightmap>();
            // Heightmaps are searched with a distance 100 larger than the radius, so a radius of
            // 150 searches 250. This lets heightmaps whose area overlaps the circle be included.
            Heightmap.FindHeightmap(center, radius + 100f, heightmaps);

            foreach (TerrainModifier modifier in TerrainModifier.GetAllInstances())
            {
                Vector3 modifierPos = modifier.transform.position;
                ZNetView modifierNView = modifier.GetComponent<ZNetView>();

                // A modifier is skipped when it has no network view, its view is invalid, another
                // peer owns it, or its horizontal distance from center is more than radius. Height
                // is ignored.
                if (modifierNView == null || 
                    !modifierNView.IsValid() ||
                    !modifierNView.IsOwner() ||
                    Utils.DistanceXZ(modifierPos, center) > radius)
                {
                    continue;
                }

                editsReset++;
                // Each heightmap the modifier overlaps is poked so it rebuilds without that
                // modifier.
                foreach (var heightmap in heightmaps)
                {
                    if (heightmap.TerrainVSModifier(modifier))
                    {
                        heightmap.Poke(true);
                    }
                }

                // The networked object is destroyed, which is allowed because ownership was
                // checked above.
                modifierNView.Destroy();
            }

            foreach (Heightmap heightmap in heightmaps)
            {
                TerrainComp compiler = TerrainComp.FindTerrainCompiler(heightmap.transform.position);
                if (!compiler)
                {
                    continue;
                }

                // Traverse reads the compiler's private fields by name. The arrays are references,
                // so the loops below change the compiler's own data in place.
                Traverse compilerT = Traverse.Create(compiler);
                // A compiler that has not finished initialising is skipped, and its arrays are
                // left untouched.
                if (!compilerT.Field("m_initialized").GetValue<bool>())
                {
                    continue;
                }

                // The center is converted into this heightmap's vertex coordinates, and the
                // distances below are measured between vertex indices.
                heightmap.WorldToVertex(center, out int centerX, out int centerY);

                var modifiedHeight = compilerT.Field("m_modifiedHeight").GetValue<bool[]>();
                var levelDelta = compilerT.Field("m_levelDelta").GetValue<float[]>();
                var smoothDelta = compilerT.Field("m_smoothDelta").GetValue<float[]>();
                var modifiedPaint = compilerT.Field("m_modifiedPaint").GetValue<bool[]>();
                var paintMask = compilerT.Field("m_paintMask").GetValue<Color[]>();
                int width = compilerT.Field("m_width").GetValue<int>();

                int uncompiled = 0;
                bool setHeightmap = false;

                // The height arrays hold (width+1) by (width+1) vertices, so both loops include
                // width. With width 64, each row holds 65 entries, and vertex (2,1) has index
                // 1*65+2 = 67.
                for (int y = 0; y <= width; y++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        int index = (y * (width + 1)) + x;

                        // Each cleared vertex adds one edit, and its level and smooth deltas
                        // return to 0 so the original ground height comes back.
                        if (modifiedHeight[index] &&
                            CoordDistance(centerX, centerY, x, y) <= radius)
                        {
                            editsReset++;
                            uncompiled++;
                            setHeightmap = true;

                            modifiedHeight[index] = false;
                            levelDelta[index] = 0f;
                            smoothDelta[index] = 0f;
                        }
                    }
                }

                // The paint arrays hold width by width cells, so these loops stop before width.
                // With width 64, cell (2,1) has index 1*64+2 = 66.
                for (int y = 0; y < width; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int index = (y * width) + x;

                        if (modifiedPaint[index] &&
                            CoordDistance(centerX, centerY, x, y) <= radius)
                        {
                            // Paint clears set the heightmap for writing back but do not add to
                            // editsReset, and the mask becomes Color.clear (all channels 0).
                            setHeightmap = true;
                            modifiedPaint[index] = false;
                            paintMask[index] = Color.clear;
                        }
                    }
                }

                // Writing back, saving and rebuilding happen only for heightmaps where at least
                // one height or paint entry was cleared.
                if (setHeightmap)
                {
                    compilerT.Field("m_modifiedHeight").SetValue(modifiedHeight);
                    compilerT.Field("m_levelDelta").SetValue(levelDelta);
                    compilerT.Field("m_smoothDelta").SetValue(smoothDelta);
                    compilerT.Field("m_modifiedPaint").SetValue(modifiedPaint);
                    compilerT.Field("m_paintMask").SetValue(paintMask);

                    // Method(...).GetValue() calls the private Save method through reflection.
                    compilerT.Method("Save").GetValue(); // Saves terrain mods to memory

                    heightmap.Poke(true); // Recompiles heightmap
                }
                
            }

            // Grass is regrown only when at least one edit was counted, so a reset that only
            // clears paint leaves grass as it is. The clutter system may be absent, so it is
            // checked first.
            if (editsReset > 0 && ClutterSystem.instance)
            {
                ClutterSystem.instance.ResetGrass(center, radius);
            }

            return editsReset;
        }

        /// <summary>
        /// This is the plain Euclidean distance, so (0,0) and (3,4) are 5 apart, and the integer
        /// vertex coordinates are widened to float.
        /// </summary>
        private static float CoordDistance(float x, float y, float rx, float ry)
        {
            float dx = x - rx;
            float dy = y - ry;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// This holds the baseline radius of the selected terrain piece, and 0 means no baseline
        /// has been taken yet.
        /// </summary>
        private static float lastOriginalRadius;
        /// <summary>
        /// This holds the radius the player has adjusted to.
        /// </summary>
        private static float lastModdedRadius;
        /// <summary>
        /// This holds the adjusted radius minus the baseline. TerrainOp_Patch adds it to every new
        /// terrain operation, and Update sets it back to 0 when placement ends.
        /// </summary>
        private static float lastTotalDelta;

        /// <summary>
        /// This changes the selected piece's radius by delta and rescales its placement ghost to
        /// match. Pieces without a TerrainOp are ignored.
        /// </summary>
        private void SetRadius(float delta)
        {
            // The selected piece comes from the player's private build table. The null-conditional
            // calls give null when there is no player, no table or no selection.
            Piece? structure = Traverse.Create(Player.m_localPlayer).Field("m_buildPieces")?.GetValue<PieceTable>()?.GetSelectedPiece();
            if (structure == null)
            {
                return;
            }
            
            TerrainOp? terrainOp = structure.gameObject.GetComponent<TerrainOp>();
            if (terrainOp == null)
            {
                return;
            }

            float originalRadius = 0f;
            // The modded radius never drops below 0, and lastTotalDelta follows it from the
            // baseline, so a placed operation matches the visible radius.
            float moddedRadius = Mathf.Max(lastModdedRadius + delta, 0f);

            // With no baseline yet, the enabled operations are checked in order: level, raise,
            // smooth, paint. Each one replaces the baseline only when its radius is larger. For
            // example, level 2 and smooth 3 with delta 0.2 give a baseline of 3, a modded radius
            // of 3.2 and a total delta of 0.2.
            if (lastOriginalRadius == 0f)
            {
                if (terrainOp.m_settings.m_level &&
                    originalRadius < terrainOp.m_settings.m_levelRadius)
                {
                    originalRadius = terrainOp.m_settings.m_levelRadius;
                    moddedRadius = Mathf.Max(terrainOp.m_settings.m_levelRadius + delta, 0f);
                }

                if (terrainOp.m_settings.m_raise &&
                    originalRadius < terrainOp.m_settings.m_raiseRadius)
                {
                    originalRadius = terrainOp.m_settings.m_raiseRadius;
                    moddedRadius = Mathf.Max(terrainOp.m_settings.m_raiseRadius + delta, 0f);
                }

                if (terrainOp.m_settings.m_smooth &&
                    originalRadius < terrainOp.m_settings.m_smoothRadius)
                {
                    originalRadius = terrainOp.m_settings.m_smoothRadius;
                    moddedRadius = Mathf.Max(terrainOp.m_settings.m_smoothRadius + delta, 0f);
                }

                if (terrainOp.m_settings.m_paintCleared &&
                    originalRadius < terrainOp.m_settings.m_paintRadius)
                {
                    originalRadius = terrainOp.m_settings.m_paintRadius;
                    moddedRadius = Mathf.Max(terrainOp.m_settings.m_paintRadius + delta, 0f);
                }

                lastOriginalRadius = originalRadius;
            }

            // On later calls, the modded radius builds on the stored one, so a second +0.2 gives
            // 3.4 and a total delta of 0.4.
            lastModdedRadius = moddedRadius;
            lastTotalDelta = lastModdedRadius - lastOriginalRadius;

            // Both radii must be positive, which avoids dividing by zero and setting a zero scale.
            if (lastOriginalRadius > 0f && lastModdedRadius > 0f)
            {
                // The _GhostOnly child of the private placement ghost is the part that gets
                // scaled.
                Transform? ghostTransform = Traverse.Create(Player.m_localPlayer).Field("m_placementGhost").GetValue<GameObject>()?.transform.Find("_GhostOnly");
                if (ghostTransform != null)
                {
                    // All three axes use the ratio of adjusted to baseline radius, so 3.4 over 3
                    // scales the ghost by about 1.13.
                    ghostTransform.localScale = new Vector3(lastModdedRadius / lastOriginalRadius, lastModdedRadius / lastOriginalRadius, lastModdedRadius / lastOriginalRadius);
                }
            }

        }

        /// <summary>
        /// This prefix runs before each TerrainOp's Awake and adds the same lastTotalDelta to every
        /// radius whose operation is enabled. For example, level 2 and smooth 3 with a delta of 0.4
        /// become 2.4 and 3.4.
        /// </summary>
        [HarmonyPatch(typeof(TerrainOp), nameof(TerrainOp.Awake))]
        private static class TerrainOp_Patch
        {
            private static void Prefix(TerrainOp __instance)
            {
                if (__instance.m_settings.m_level)
                {
                    __instance.m_settings.m_levelRadius += lastTotalDelta;
                }

                if (__instance.m_settings.m_raise)
                {
                    __instance.m_settings.m_raiseRadius += lastTotalDelta;
                }

                if (__instance.m_settings.m_smooth)
                {
                    __instance.m_settings.m_smoothRadius += lastTotalDelta;
                }

                if (__instance.m_settings.m_paintCleared)
                {
                    __instance.m_settings.m_paintRadius += lastTotalDelta;
                }
            }
        }

        /// <summary>
        /// While Mod Key is held, a levelling TerrainOp resets the terrain within Tool Radius, or
        /// within its own level radius when that setting is 0, instead of levelling, and its object
        /// is removed. It runs after TerrainOp_Patch, so the radius includes the scroll change.
        /// </summary>
        [HarmonyPatch(typeof(TerrainOp), nameof(TerrainOp.Awake))]
        private static class TerrainOp_Reset_Patch
        {
            /// <summary>
            /// Low priority makes this prefix run after the default-priority radius prefix.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(TerrainOp __instance)
            {
                // For operations that do not level, or when Mod Key is not held, returning true
                // lets the normal Awake run.
                if (!__instance.m_settings.m_level || !KeyUtils.CheckKeyHeld(modKey.Value))
                {
                    return true;
                }

                // With Tool Radius at 0 and a level radius already raised to 2.4, the reset uses
                // 2.4.
                float radius = toolRadius.Value > 0f ? toolRadius.Value : __instance.m_settings.m_levelRadius;
                ShowResetMessage(ResetTerrain(__instance.transform.position, radius));
                Destroy(__instance.gameObject);
                // Returning false skips the original Awake, so no levelling is applied.
                return false;
            }
        }

        /// <summary>
        /// The game clamps level and raise results to -8..8 m from the original ground; these
        /// constants are replaced with Min() and Max() from the Heightmap settings.
        /// </summary>
        [HarmonyPatch]
        private static class TerrainComp_Patch
        {
            /// <summary>
            /// Both terrain methods are given the same transpiler.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(TerrainComp), "LevelTerrain");
                yield return AccessTools.Method(typeof(TerrainComp), "RaiseTerrain");
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                foreach (CodeInstruction instruction in instructions)
                {
                    // The constant load is swapped for a call to Min(), which pushes a float in
                    // the same way, so the stack stays balanced. The instruction object is changed
                    // in place and keeps its labels. Every -8f constant in these methods is
                    // replaced, and the configured value is read on each call.
                    if (instruction.opcode == OpCodes.Ldc_R4 && (float)instruction.operand == -8f)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(MyDirtyHoeMod), nameof(Min));
                    }
                    else if (instruction.opcode == OpCodes.Ldc_R4 && (float)instruction.operand == 8f)
                    {
                        // Every 8f constant is replaced the same way, with a call to Max().
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(MyDirtyHoeMod), nameof(Max));
                    }
                    yield return instruction;
                }
            }
        }
    }
}
