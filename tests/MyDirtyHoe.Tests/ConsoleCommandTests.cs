/*
 * Drives the plug-in's console commands through the shared game, one frame per line, and checks
 * the printed help, the destroyed objects and the terrain counts. The radius tests put their
 * settings back to 20 at the end, because every test in the collection runs against the same game.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace MyDirtyHoe.Tests
{
    [Collection("game")]
    public class ConsoleCommandTests(GameFixture game)
    {
        [Fact]
        public void Help_names_each_radius_setting_as_it_is_now()
        {
            // Help is read only after both radii have changed, so its text must come from the
            // current settings and not be fixed when the command is registered.
            string output = game.Run("set Forest Remove Radius = 30", "set Piece Remove Radius = 5", "help",
                "set Forest Remove Radius = 20", "set Piece Remove Radius = 20");

            Assert.Contains("remove_forestry - removes trees, shrubs, rocks etc in a 30m radius", output);
            Assert.Contains("remove_pieces - removes all structures around the player in a 5m radius", output);
        }

        [Fact]
        public void Remove_forestry_destroys_trees_tree_and_default_destructibles_and_pickables_nearer_than_the_radius()
        {
            // Distances are in x and z from the origin: the bush at 9.9 and the rock at about 7.07
            // lie inside 10, while the tree at exactly 10 and the bush at 12 do not. The minerock,
            // at about 2.83, is inside the radius yet is not among the four destroyed.
            string output = game.Run("set Forest Remove Radius = 10", "spawn tree 3 0", "spawn bush 0 9.9", "spawn rock -5 5",
                "spawn berries 0 -3", "spawn minerock 2 -2", "spawn tree 10 0", "spawn bush 0 -12", "remove_forestry",
                "set Forest Remove Radius = 20");

            Assert.Contains("destroyed tree(Clone) at (3, 0, 0)", output);
            Assert.Contains("destroyed bush(Clone) at (0, 0, 9.9)", output);
            Assert.Contains("destroyed rock(Clone) at (-5, 0, 5)", output);
            Assert.Contains("destroyed berries(Clone) at (0, 0, -3)", output);
            Assert.Equal(4, Regex.Matches(output, "destroyed").Count);
        }

        [Fact]
        public void Remove_pieces_claims_pieces_above_misc_then_destroys_the_players_own_nearer_than_the_radius()
        {
            // Both signs are 3 m away, but only the one spawned with 1 as its last argument is
            // destroyed; the walls at exactly 10 and at 11 stay.
            string output = game.Run("set Piece Remove Radius = 10", "spawn wall 3 0 2", "spawn sign 0 3 2", "spawn sign 0 -3 1",
                "spawn wall 10 0 1", "spawn wall 0 11 1", "remove_pieces", "set Piece Remove Radius = 20");

            Assert.Contains("destroyed wall(Clone) at (3, 0, 0)", output);
            Assert.Contains("destroyed sign(Clone) at (0, 0, -3)", output);
            Assert.Equal(2, Regex.Matches(output, "destroyed").Count);
        }

        [Fact]
        public void Reset_terrain_command_resets_within_its_radius_and_refuses_a_bad_one()
        {
            game.Run("resetterrain 500", "equip DirtyHoe", "select mm_raise", "place 2 2", "place 40 0", "unequip");

            // A missing radius and a non-numeric radius each print the usage line. Both raises, 13
            // heights each, stay in place.
            string refused = game.Run("resetterrain", "resetterrain ten", "status");
            Assert.Equal(2, Regex.Matches(refused, "Usage: resetterrain <radius>").Count);
            Assert.Contains("terrain: 26 heights modified", refused);

            string output = game.Run("resetterrain 10", "status");
            Assert.Contains("[Center] 13 edits reset.", output);
            Assert.Contains("terrain: 13 heights modified", output);
        }
    }
}
