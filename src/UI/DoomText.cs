/*
 * Draws a string as a row of sprite letters from a DoomFont inside a HorizontalLayoutGroup. Each
 * Update compares Text and Color with the values from the last pass and returns early when both
 * match. Otherwise it makes sure every character has a container child holding a shadow image
 * (child 0) and a face image (child 1), reusing existing children before creating new ones. It
 * then destroys containers beyond the text length and sizes and tints each letter. Images, Shadows
 * and Containers stay parallel, so index i in each belongs to character i.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ShotGunDoom.UI
{
    /// <summary>
    /// A text element that renders using the doom font
    /// </summary>
    [ExecuteInEditMode]
    [RequireComponent(typeof(HorizontalLayoutGroup))]
    public class DoomText : MonoBehaviour
    {
        protected HorizontalLayoutGroup LayoutGroup;
        protected RectTransform RectTransform;

        public string Text = "";
        public DoomFont Font;
        public float Spacing;
        public bool Shadow;
        public Color ShadowColor;
        public Color Color;

        // Keep track of last values to avoid unnecessary updates
        private string LastText;
        /// <summary>
        /// Only Text and Color are tracked, so a change to Font, Spacing, Shadow or ShadowColor
        /// alone is not redrawn until Text or Color also changes.
        /// </summary>
        private Color LastColor;

        protected List<Image> Images = new List<Image>();
        protected List<Image> Shadows = new List<Image>();
        protected List<RectTransform> Containers = new List<RectTransform>();

        private void Update()
        {
            // && binds tighter than ||, so this returns when nothing changed or when there is no
            // font; with a null Font, LastText is not updated, so the first pass after a font is
            // set redraws.
            if (Text == LastText && Color == LastColor || Font == null) return;

            if (RectTransform == null) RectTransform = GetComponent<RectTransform>();
            if (LayoutGroup == null) LayoutGroup = GetComponent<HorizontalLayoutGroup>();

            // A null Text counts as empty, so every existing letter container is removed.
            string text = this.Text ?? string.Empty;

            for (int i = 0; i < text.Length; i++)
            {
                // Slot i is rebuilt when any of the three lists is too short or holds a destroyed
                // object, since Unity's == null also catches objects destroyed elsewhere.
                if (i >= Containers.Count || i >= Images.Count || i >= Shadows.Count || 
                    Images[i] == null || Shadows[i] == null || Containers[i] == null)
                {
                    Transform containerTransform;
                    // An existing child at index i, such as one saved with the object in edit
                    // mode, is reused before a new one is made, which keeps child order matching
                    // character index.
                    if (transform.childCount > i)
                    {
                        containerTransform = transform.GetChild(i);
                    }
                    else
                    {
                        GameObject containerObj = new GameObject("Letter" + i);
                        RectTransform containerRect = containerObj.AddComponent<RectTransform>();
                        containerRect.SetParent(RectTransform);
                        containerRect.localScale = Vector3.one;
                        containerRect.anchoredPosition3D = Vector3.zero;
                        containerTransform = containerRect.transform;
                    }

                    // Reused children are renamed so they match newly created ones.
                    containerTransform.name = "Letter" + i;
                    
                    if (i >= Containers.Count)
                        Containers.Add(containerTransform.GetComponent<RectTransform>());
                    else
                        Containers[i] = containerTransform.GetComponent<RectTransform>();

                    Transform shadowTransform;
                    // Child 0 is the shadow and child 1 the face; later siblings draw on top in
                    // Unity UI, so this order puts the face over its shadow.
                    if (containerTransform.childCount > 0)
                    {
                        shadowTransform = containerTransform.GetChild(0);
                    }
                    else
                    {
                        GameObject shadowObj = new GameObject("Shadow");
                        RectTransform shadowRect = shadowObj.AddComponent<RectTransform>();
                        shadowRect.SetParent(containerTransform);
                        shadowRect.localScale = Vector3.one;
                        shadowRect.anchoredPosition3D = Vector3.zero;
                        shadowTransform = shadowRect.transform;
                    }

                    Transform imageTransform;
                    if (containerTransform.childCount > 1)
                    {
                        imageTransform = containerTransform.GetChild(1);
                    }
                    else
                    {
                        GameObject faceObj = new GameObject("Face");
                        RectTransform faceRect = faceObj.AddComponent<RectTransform>();
                        faceRect.SetParent(containerTransform);
                        faceRect.localScale = Vector3.one;
                        faceRect.anchoredPosition3D = Vector3.zero;
                        imageTransform = faceRect.transform;
                    }

                    Image shadowImage = shadowTransform.gameObject.GetComponent<Image>();
                    if (shadowImage == null) shadowImage = shadowTransform.gameObject.AddComponent<Image>();

                    Image faceImage = imageTransform.gameObject.GetComponent<Image>();
                    if (faceImage == null) faceImage = imageTransform.gameObject.AddComponent<Image>();

                    if (i >= Images.Count)
                        Images.Add(faceImage);
                    else
                        Images[i] = faceImage;

                    if (i >= Shadows.Count)
                        Shadows.Add(shadowImage);
                    else
                        Shadows[i] = shadowImage;
                }
            }

            // Clean up any excess containers from previous text
            for (int i = Containers.Count - 1; i >= text.Length; i--)
            {
                if (Containers[i] != null)
                {
                    // DestroyImmediate removes the child at once, so the next pass sees the right
                    // child count, and it also works in edit mode, where Destroy is not allowed.
                    DestroyImmediate(Containers[i].gameObject);
                }
            }
            // The lists are trimmed only after destroying, so index i in all three still points at
            // the same character.
            if (Containers.Count > text.Length) Containers.RemoveRange(text.Length, Containers.Count - text.Length);
            if (Images.Count > text.Length) Images.RemoveRange(text.Length, Images.Count - text.Length);
            if (Shadows.Count > text.Length) Shadows.RemoveRange(text.Length, Shadows.Count - text.Length);

            LayoutGroup.spacing = Spacing;

            // A CharHeight of 0 or less falls back to 1 so the size math never divides by zero.
            float charHeightSize = Font.CharHeight > 0 ? Font.CharHeight : 1;

            for (int i = 0; i < Containers.Count; i++)
            {
                if (i < text.Length)
                {
                    if (!Containers[i].gameObject.activeSelf) Containers[i].gameObject.SetActive(true);

                    Sprite sprite = Font.GetSprite(text[i]);
                    
                    // A character missing from the font hides its face and shadow, but its
                    // container stays active and keeps its previous sizeDelta.
                    if (sprite == null)
                    {
                        Images[i].enabled = false;
                        Shadows[i].gameObject.SetActive(false);
                    }
                    else
                    {
                        Images[i].enabled = true;
                        Images[i].sprite = sprite;

                        // Scales each glyph so one CharHeight fills the rect's height; for
                        // example, CharHeight 8, rect height 32 and a 6x8 sprite give 6/8*32 = 24
                        // wide and 32*8/8 = 32 tall.
                        Vector2 imageSize = new Vector2(
                            sprite.rect.width / charHeightSize * RectTransform.rect.height,
                            RectTransform.rect.height * (sprite.rect.height / charHeightSize)
                        );

                        Containers[i].sizeDelta = imageSize;
                        Images[i].rectTransform.sizeDelta = imageSize;
                        Images[i].color = Color;

                        if (Shadow)
                        {
                            if (!Shadows[i].gameObject.activeSelf) Shadows[i].gameObject.SetActive(true);

                            Shadows[i].sprite = sprite;
                            Shadows[i].rectTransform.sizeDelta = imageSize;
                            // Adjust pivot and anchoring via the rect transform properties directly
                            Shadows[i].rectTransform.anchorMax = new Vector3(0, 1);
                            Shadows[i].rectTransform.anchorMin = new Vector3(0, 1);
                            Shadows[i].rectTransform.pivot = new Vector3(0, 1);
                            Shadows[i].color = ShadowColor;
                            // With the anchor and pivot at the top-left, this shifts the shadow
                            // right and down by Spacing; for example, Spacing 2 offsets it by (2,
                            // -2).
                            Shadows[i].rectTransform.anchoredPosition = new Vector3(Spacing, -Spacing, 0);
                        }
                        else
                        {
                            if (Shadows[i].gameObject.activeSelf) Shadows[i].gameObject.SetActive(false);
                        }
                    }
                }
                else
                {
                    if (Containers[i] != null && Containers[i].gameObject.activeSelf)
                        Containers[i].gameObject.SetActive(false);
                }
            }

            // Recorded only after a full pass, so an early return for a missing font does not mark
            // the text as drawn.
            LastText = Text;
            LastColor = Color;
        }
    }
}
