using UnityEngine;

namespace ShotGunDoom.UI
{
    /// <summary>
    /// Plays the SuperShotgun prefab's shot sound
    /// </summary>
    public class DoomSuperShotgun : MonoBehaviour
    {
        public AudioSource Audio;

        public void Shoot()
        {
            // With no AudioSource assigned, Shoot does nothing.
            if (Audio != null)
            {
                Audio.Play();
            }
        }
    }
}
