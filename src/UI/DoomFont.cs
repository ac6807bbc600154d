using System.Collections.Generic;
using UnityEngine;

namespace ShotGunDoom.UI
{
    /// <summary>
    /// Scriptable object that includes the font's characters.
    /// </summary>
    [CreateAssetMenu(menuName = "DoomFont", order = 2, fileName = "DoomFont")]
    public class DoomFont : ScriptableObject
    {
        public List<char> Chars;
        public List<Sprite> Sprites;
        public int CharHeight;

        /// <summary>
        /// Safely gets the sprite for a given character.
        /// </summary>
        public Sprite GetSprite(char c)
        {
            if (Chars == null || Sprites == null) return null;
            // Chars and Sprites are parallel lists, where Chars[i] maps to Sprites[i]. An unknown
            // character, or an index past the end of Sprites, gives null.
            int index = Chars.IndexOf(c);
            if (index > -1 && index < Sprites.Count)
                return Sprites[index];
            
            return null;
        }
    }
}
