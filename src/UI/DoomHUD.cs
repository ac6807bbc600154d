using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ShotGunDoom.UI
{
    /// <summary>
    /// The DOOM status bar on the HUD prefab: health, armor, shells, the face and the super shotgun.
    /// </summary>
    public class DoomHUD : MonoBehaviour
    {
        /// <summary>
        /// The face shown on the status bar. The values index HeadSprites.
        /// </summary>
        public enum SpritePhase
        {
            STRAIGHT,
            LEFT,
            RIGHT,
            DAMAGE,
            MANIAC
        }

        public DoomText HealthText;
        public DoomText ArmorText;
        public DoomText AmmoText;
        public Image Face;
        public List<Sprite> HeadSprites;
        public Animator ShotgunAnimator;
        public DoomSuperShotgun SuperShotgun;

        public int HP;
        public int Armor;
        public int ShellsAmmo;
        public SpritePhase HeadPhase;

        // No shot has been fired yet, so the first one never waits for the cooldown.
        private float LastShotTime = float.NegativeInfinity;

        /// <summary>
        /// Fires when at least 2 shells are left and the cooldown has passed since the last shot.
        /// </summary>
        public bool Shoot(float cooldown)
        {
            if (ShellsAmmo < 2 || Time.time - LastShotTime < cooldown) return false;

            // Each shot of the super shotgun spends 2 shells.
            ShellsAmmo -= 2;
            LastShotTime = Time.time;

            if (ShotgunAnimator != null)
            {
                ShotgunAnimator.SetTrigger("Shoot");
            }
            if (SuperShotgun != null)
            {
                SuperShotgun.Shoot();
            }
            return true;
        }

        private void Update()
        {
            // The texts only rebuild their letters when the string changes.
            if (HealthText != null) HealthText.Text = HP + "%";
            if (ArmorText != null) ArmorText.Text = Armor + "%";
            if (AmmoText != null) AmmoText.Text = ShellsAmmo.ToString();

            if (Face != null && HeadSprites != null && (int)HeadPhase < HeadSprites.Count)
            {
                Face.sprite = HeadSprites[(int)HeadPhase];
            }
        }
    }
}
