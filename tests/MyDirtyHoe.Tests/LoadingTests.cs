/*
 * Checks what loading the plug-in puts into the game: the hoe item with its equip status effect
 * and logged recipe, its piece table of 13 pieces, the two console commands and the config file's
 * settings. It then checks that a disabled plug-in only writes its settings, and that equipping
 * the hoe and placing a raise tool works. Most checks read the fixture's start log or live game
 * objects; the disabled case runs the game in a process of its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using Xunit;

namespace MyDirtyHoe.Tests
{
    [Collection("game")]
    public class LoadingTests(GameFixture game)
    {
        [Fact]
        public void Loading_registers_the_status_effect_table_item_commands_and_13_pieces()
        {
            Assert.Contains(ObjectDB.instance.m_StatusEffects, se => se.name == "SE_Hoe_Stamina");
            ItemDrop hoe = ObjectDB.instance.GetItemPrefab("DirtyHoe").GetComponent<ItemDrop>();
            Assert.Equal("SE_Hoe_Stamina", hoe.m_itemData.m_shared.m_equipStatusEffect.name);
            Assert.Contains("Added item DirtyHoe, recipe Wood 1, Stone 1 at piece_workbench level 1", game.StartLog);
            // The 13 piece lines must fall between the SFX and prefab loading lines, so the pieces
            // are added after the sounds load and before the prefabs.
            Assert.Matches("Loading Dirty Hoe SFX.*(\n.*Added piece .*){13}\n.*Loading Dirty Hoe Prefabs", game.StartLog);
            PieceTable table = hoe.m_itemData.m_shared.m_buildPieces;
            Assert.Equal("_DirtyHoePieceTable", table.gameObject.name);
            // Counts the pieces whose first place-effect prefab tests true, so all 13 must have a
            // live prefab set there.
            Assert.Equal(13, table.m_pieces.Count(p => p.GetComponent<Piece>().m_placeEffect.m_effectPrefabs[0].m_prefab));
            // Four pieces have a category above Piece.PieceCategory.Max, the range where category
            // names the game doesn't know get their values.
            Assert.Equal(4, table.m_pieces.Count(p => p.GetComponent<Piece>().m_category > Piece.PieceCategory.Max));
            string help = game.Run("help");
            Assert.Contains("remove_forestry - ", help);
            Assert.Contains("remove_pieces - ", help);

            // Every setting is written, and the value written before the start is the one read.
            Assert.Equal(19, Regex.Matches(File.ReadAllText(game.ConfigPath), " = ").Count);
            Assert.True(PrefabManager.Instance.GetPrefab("mm_flatten").GetComponent<TerrainOp>().m_settings.m_square);
        }

        [Fact]
        public void Disabled_plugin_binds_its_settings_and_nothing_else()
        {
            string folder = Path.Combine(Path.GetTempPath(), "MyDirtyHoe.Tests", Guid.NewGuid().ToString("N"));
            string config = GameFixture.WriteConfig(folder, "[01 - General Settings]\nEnable Dirty Hoe = Off\n");
            // A separate dotnet process started in the new folder reads the config that turns the
            // plug-in off. Its input is closed after help so the process can finish and its whole
            // output can be read.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Game.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using Process process = Process.Start(start);
            process.StandardInput.WriteLine("help");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Contains("Loading [MyDirtyHoe 1.0.8]", output);
            Assert.DoesNotContain("Added", output);
            Assert.DoesNotContain("remove_", output);
            Assert.Equal(19, Regex.Matches(File.ReadAllText(config), " = ").Count);
        }

        [Fact]
        public void Equipped_hoe_enters_place_mode_starts_its_effect_and_raises_ground()
        {
            string output = game.Run("resetterrain 500", "equip DirtyHoe", "select mm_raise", "place 2 2", "status");
            Assert.True(Player.m_localPlayer.InPlaceMode());
            game.Run("unequip");

            Assert.Contains("status effect SE_Hoe_Stamina started", output);
            Assert.Contains("effect sfx_build_hoe played at (2, 0, 2)", output);
            Assert.Contains("terrain: 13 heights modified, 0 cells painted, level 0.5 to 0.5", output);
        }
    }
}
