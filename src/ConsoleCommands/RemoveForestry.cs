using Jotunn.Entities;
using UnityEngine;
namespace MyDirtyHoe.ConsoleCommands
{
    /// <summary>
    /// Destroys trees, Tree or Default destructibles and pickables nearer to the local player than
    /// forestRadius metres.
    /// </summary>
    public class RemoveForestry : ConsoleCommand

    {
        public override string Name => "remove_forestry";

        /// <summary>
        /// The radius is read each time the help is shown, so it always matches the current config
        /// value.
        /// </summary>
        public override string Help => "removes trees, shrubs, rocks etc in a " + MyDirtyHoeMod.forestRadius.Value + "m radius";

        public override void Run(string[] args)

        {

            Player p = Player.m_localPlayer;
            // Each type is gathered from the whole scene and then filtered by distance; the check
            // is strict, so an object exactly at the radius stays.
            TreeBase[] trees = UnityEngine.Object.FindObjectsOfType<TreeBase>();   //find all objects that inherit the TreeBase class
            Destructible[] destructibles = UnityEngine.Object.FindObjectsOfType<Destructible>();   //find all objects that inherit the Destructible class
            Pickable[] pickables = UnityEngine.Object.FindObjectsOfType<Pickable>(); //find all objects that inherit the Pickable class



            for (int i = 0; i < trees.Length; i++)
            {

                    if (Vector3.Distance(trees[i].transform.position, p.transform.position) < MyDirtyHoeMod.forestRadius.Value)
                    {
                        trees[i].GetComponent<ZNetView>().Destroy();   //check the tree is within the minimum radius, then destroy it

                }
            }
                
            for (int i = 0; i < destructibles.Length; i++)
            {
                // Destructibles of any other type are left standing.
                if (destructibles[i].m_destructibleType == DestructibleType.Tree || destructibles[i].m_destructibleType == DestructibleType.Default)  //check if the destructible is a Tree or Default
                {
                    if (Vector3.Distance(destructibles[i].transform.position, p.transform.position) < MyDirtyHoeMod.forestRadius.Value)
                    {
                        destructibles[i].GetComponent<ZNetView>().Destroy(); //check the destructible is within the minimum radius, then destroy it
                    }
                }
            }

            for (int i = 0; i < pickables.Length; i++)
            {
                    if (Vector3.Distance(pickables[i].transform.position, p.transform.position) < MyDirtyHoeMod.forestRadius.Value)
                    {
                    pickables[i].GetComponent<ZNetView>().Destroy();    //check the pickable is within the minimum radius, then destroy it

                }
                }

            }
        }
    }
