/*
 * Drives the hoe's terrain tools through the shared game and reads the status lines of modified
 * heights, painted cells and levels. Each test first runs resetterrain 500 to clear edits left by
 * other tests, and it puts back the settings it changes. A single raise placement counts 13
 * modified heights, and the expected totals build on that.
 */
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace MyDirtyHoe.Tests
{
    [Collection("game")]
    public class TerrainTests(GameFixture game)
    {
        [Fact]
        public void Reset_hotkey_resets_within_its_radius_unless_the_console_is_open()
        {
            // The first f5 opens the console, so f7 does nothing and 26 heights remain. The second
            // f5 closes it, and f7 then resets the 13 heights from the raise at (2,2) within
            // radius 10, leaving the raise at (40,0).
            string output = game.Run("resetterrain 500", "set Hot Key = f7", "set Hot Key Radius = 10", "equip DirtyHoe",
                "select mm_raise", "place 2 2", "place 40 0", "key f5", "key f7", "status", "key f5", "key f7", "status");
            game.Run("unequip", "set Hot Key =", "set Hot Key Radius = 150");

            Assert.Contains("terrain: 26 heights modified", output);
            Assert.Contains("[Center] 13 edits reset.", output);
            Assert.EndsWith("terrain: 13 heights modified, 0 cells painted, level 0.5 to 0.5\n", output);
        }

        [Fact]
        public void Reset_message_shows_only_a_template_with_its_placeholder()
        {
            game.Run("resetterrain 500");
            // Of the empty message, the one without {0}, and "{0} gone", only the last prints,
            // showing 0 because the terrain was already reset.
            string output = game.Run("set Hot Key = f7", "equip DirtyHoe", "set Reset Message =", "key f7",
                "set Reset Message = all clear", "key f7", "set Reset Message = {0} gone", "key f7");
            game.Run("unequip", "set Hot Key =", "set Reset Message = {0} edits reset.");

            Assert.Equal(1, output.Split("[Center]").Length - 1);
            Assert.Contains("[Center] 0 gone", output);
        }

        [Fact]
        public void Level_tool_with_mod_key_held_resets_instead_of_levelling()
        {
            // With the mod key held, the flatten tool at (1,2) resets 8 of the 13 heights around
            // (2,2), leaving 5 + 13 = 18. At Tool Radius 100 it reaches both raises and resets all
            // 18.
            string output = game.Run("resetterrain 500", "equip DirtyHoe", "select mm_raise", "place 2 2", "place 40 0",
                "select mm_flatten", "hold left alt", "place 1 2 5", "status", "set Tool Radius = 100", "place 1 2 5", "status");
            game.Run("release left alt", "set Tool Radius = 0", "unequip");

            Assert.Contains("[Center] 8 edits reset.", output);
            Assert.Contains("terrain: 18 heights modified, 0 cells painted, level 0.5 to 0.5", output);
            Assert.Contains("[Center] 18 edits reset.", output);
            Assert.EndsWith("terrain: 0 heights modified, 0 cells painted\n", output);
        }

        [Fact]
        public void Scroll_and_hotkeys_change_the_tool_radius_until_place_mode_ends()
        {
            // Scrolling without ctrl leaves the ghost at scale 1. The assertions fit a step of 0.1
            // per notch and per key press: 1 + 5 × 0.1 − 0.1 = 1.4, which gives 21 heights.
            // Re-equipping brings back the default 13, for 34 in all.
            string output = game.Run("resetterrain 500", "set Decrease HotKey = k", "equip DirtyHoe", "select mm_raise",
                "scroll 5", "status", "hold left ctrl", "scroll 5", "release left ctrl", "key k", "status", "place 2 2", "status",
                "unequip", "equip DirtyHoe", "select mm_raise", "place 40 0", "status");
            game.Run("unequip", "set Decrease HotKey =");

            Assert.Contains("_GhostOnly scale (1, 1, 1)", output);
            Assert.Contains("_GhostOnly scale (1.4, 1.4, 1.4)", output);
            Assert.Contains("terrain: 21 heights modified", output);
            Assert.Contains("terrain: 34 heights modified", output);
        }

        [Fact]
        public void Tool_radius_never_goes_below_zero_and_placed_tools_match_the_ghost()
        {
            // Scrolling down 20 from 1.1 stops at 0, and one notch up then gives 0.1. The two
            // placements together leave 6 heights.
            string output = game.Run("resetterrain 500", "equip DirtyHoe", "select mm_raise", "hold left ctrl", "scroll 1", "scroll -20", "scroll 1",
                "status", "place 2 2", "scroll 5", "place 20 20", "status");
            game.Run("release left ctrl", "unequip");

            Assert.Contains("_GhostOnly scale (0.1, 0.1, 0.1)", output);
            Assert.Contains("_GhostOnly scale (0.6, 0.6, 0.6)", output);
            Assert.EndsWith("terrain: 6 heights modified, 0 cells painted, level 0.5 to 0.5\n", output);
        }

        [Fact]
        public void Flatten_shape_setting_makes_the_flatten_tools_level_a_square_or_a_circle()
        {
            // The circle flatten at (2,2) levels 13 heights and the square one at (40,0) adds 25,
            // for 38 in all. The shape ends as Square, its start value.
            string output = game.Run("resetterrain 500", "set Flatten Tool Shape = Circle", "equip DirtyHoe", "select mm_flatten",
                "place 2 2 1", "status", "set Flatten Tool Shape = Square", "place 40 0 1", "status", "unequip");

            Assert.Contains("terrain: 13 heights modified", output);
            Assert.Contains("terrain: 38 heights modified", output);
            foreach (string piece in new[] { "mm_flatten", "mm_cultivate_flatten", "mm_paved_flatten" })
            {
                Assert.True(PrefabManager.Instance.GetPrefab(piece).GetComponent<TerrainOp>().m_settings.m_square);
            }
        }

        [Fact]
        public void Levelling_is_limited_by_the_height_settings_not_the_games_8_m()
        {
            // The last place argument sets the target level: 20 and -20 both hold, beyond 8 m.
            // With Max Height 10, a level of 20 stops at 10.
            string output = game.Run("resetterrain 500", "equip DirtyHoe", "select mm_flatten", "place 2 2 20", "place 40 0 -20",
                "status", "resetterrain 500", "set Max Height = 10", "place 2 2 20", "status");
            game.Run("unequip", "set Max Height = 200");

            Assert.Contains("level -20 to 20", output);
            Assert.Contains("level 10 to 10", output);
        }

        [Fact]
        public void Reset_removes_owned_modifiers_only_and_counts_height_vertices_but_not_paint_cells()
        {
            // The terrain_modifier spawned with 2 as its last argument survives and still shows in
            // status, while the other is destroyed. 14 edits are reset, and no painted cells are
            // left behind.
            string output = game.Run("resetterrain 500", "equip DirtyHoe", "select mm_paint_dirt", "place 2 2", "select mm_raise",
                "place 2 2", "unequip", "spawn terrain_modifier 1 1", "spawn terrain_modifier -1 -1 2", "resetterrain 10", "status");

            Assert.Contains("destroyed terrain_modifier(Clone) at (1, 0, 1)", output);
            Assert.Contains("[Center] 14 edits reset.", output);
            Assert.Contains("object terrain_modifier(Clone) at (-1, 0, -1)", output);
            Assert.Contains("terrain: 0 heights modified, 0 cells painted", output);
        }

        [Fact]
        public void Reset_skips_a_heightmap_without_a_compiler()
        {
            game.Run("resetterrain 500");
            // After clearing, the compiler covering (-64, 0, -64) is destroyed, so the reset must
            // skip that heightmap and still reset the raise near (2,2).
            Object.Destroy(TerrainComp.FindTerrainCompiler(new Vector3(-64f, 0f, -64f)));
            string output = game.Run("equip DirtyHoe", "select mm_raise", "place 2 2", "unequip", "resetterrain 500");

            Assert.Contains("[Center] 13 edits reset.", output);
        }
    }
}
