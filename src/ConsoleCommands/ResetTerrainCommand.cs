using Jotunn.Entities;
using System.Globalization;

namespace MyDirtyHoe.ConsoleCommands
{
    /// <summary>
    /// Resets the terrain edits within the given radius of the local player, under the name the
    /// Console Command setting gives.
    /// </summary>
    public class ResetTerrainCommand : ConsoleCommand
    {
        public override string Name => MyDirtyHoeMod.consoleCommand.Value;

        public override string Help => "resets terrain edits around the player. Usage: " + Name + " <radius>";

        public override void Run(string[] args)
        {
            if (args.Length < 1 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
            {
                Console.instance.Print("Usage: " + Name + " <radius>");
                return;
            }

            int editsReset = MyDirtyHoeMod.ResetTerrain(Player.m_localPlayer.transform.position, radius);
            MyDirtyHoeMod.ShowResetMessage(editsReset);
        }
    }
}
