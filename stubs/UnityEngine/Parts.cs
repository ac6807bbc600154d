// Stand-in for the Unity engine's parts the mod touches: audio, light, camera, animator, UI and
// input. Nothing is heard or drawn; each part keeps the values it is given.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioClipLoadType
    {
        DecompressOnLoad,
        Streaming
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public enum LightType
    {
        Spot,
        Point
    }

    public enum LightShape
    {
        Cone,
        Pyramid,
        Box
    }

    public class AudioClip : Object
    {
        public AudioClipLoadType loadType { get; internal set; }
        public bool audioDataLoaded { get; private set; }

        public bool LoadAudioData()
        {
            audioDataLoaded = true;
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public float dopplerLevel = 1f;
        public float volume = 1f;
        public float pitch = 1f;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// Playback never ends on its own; isPlaying stays true until Stop is called, unlike Unity,
        /// where it turns false once a non-looping clip finishes.
        /// </summary>
        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public LightType type = LightType.Point;
        public LightShape shape;
        public int cullingMask = -1;
    }

    public class Camera : Behaviour
    {
        public float farClipPlane = 1000f;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _parameters = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => _parameters[name] = value;

        /// <summary>A trigger stays set until the state machine would consume it; here it is read with GetBool.</summary>
        public void SetTrigger(string name) => _parameters[name] = true;

        public bool GetBool(string name) => _parameters.TryGetValue(name, out bool value) && value;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }

    public class Texture : Object
    {
    }

    public class Sprite : Object
    {
        public Rect rect { get; internal set; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public void SetFloat(string name, float value) => _floats[name] = value;

        public float GetFloat(string name) => _floats.TryGetValue(name, out float value) ? value : 0f;

        public void SetTexture(string name, Texture value) => _textures[name] = value;
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class HorizontalLayoutGroup : MonoBehaviour
    {
        public float spacing;
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public Vector3 velocity;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
        }
    }
}
