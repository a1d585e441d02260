using UnityEngine;

namespace MyDirtyHoe
{
    /// <summary>
    /// Key checks by Unity key name ("f7", "left alt"). An empty name means the key is not bound and
    /// never fires.
    /// </summary>
    internal static class KeyUtils
    {
        public static bool CheckKeyHeld(string key)
        {
            return key.Length > 0 && Input.GetKey(key.ToLowerInvariant());
        }

        public static bool CheckKeyDown(string key)
        {
            return key.Length > 0 && Input.GetKeyDown(key.ToLowerInvariant());
        }

        /// <summary>
        /// True while the game's console has the keyboard; with checkChat, also while the chat has it.
        /// </summary>
        public static bool IgnoreKeyPresses(bool checkChat)
        {
            return Console.IsVisible() || (checkChat && Chat.instance && Chat.instance.HasFocus());
        }
    }
}
