// Stand-in for the Unity engine's player loop: one call runs one frame.
using System.Linq;
using Unity.Netcode;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float FrameTime = 1f / 60f;

        /// <summary>
        /// Time advances, network messages are handled, Start then Update run on enabled behaviours
        /// of active scene objects, coroutines advance, then the render step runs.
        /// </summary>
        public static void RunFrame()
        {
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.frameCount++;

            if (NetworkManager.Singleton != null) NetworkManager.Singleton.ProcessMessages();

            var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (var mb in behaviours)
            {
                if (!Runs(mb) || mb._started) continue;
                mb._started = true;
                mb.Call("Start");
            }
            foreach (var mb in behaviours)
            {
                if (Runs(mb) && mb._started) mb.Call("Update");
            }
            foreach (var mb in behaviours)
            {
                if (!Runs(mb)) continue;
                foreach (var co in mb._coroutines.ToList())
                {
                    if (!co.Routine.MoveNext()) mb._coroutines.Remove(co);
                }
            }

            HDRenderPipeline.Render();
        }

        /// <summary>Destroys every scene object not kept with DontDestroyOnLoad, as a scene change does.</summary>
        public static void UnloadScene()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.InScene && !g._keepOnLoad).ToList())
                Object.Destroy(go);
        }

        private static bool Runs(MonoBehaviour mb)
        {
            return !mb._destroyed && mb._awoken && mb.enabled && mb.gameObject.activeInHierarchy && mb.gameObject.InScene;
        }
    }
}
