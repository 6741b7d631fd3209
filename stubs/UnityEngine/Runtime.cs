// Stand-in for Unity's runtime services the plugin calls: Time, Debug, Random, Input, Cursor,
// Physics with its layers, Rigidbody, Collider, Texture2D, Sprite and scene loading. Plain state,
// advanced by Engine; no physics engine, only the sphere query the plugin makes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Escape,
        F4
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same values on every run, unlike Unity, which seeds its
        /// generator differently at each start.
        /// </summary>
        private static readonly System.Random s_random = new System.Random(1);

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3((float)s_random.NextDouble() * 2f - 1f, (float)s_random.NextDouble() * 2f - 1f, (float)s_random.NextDouble() * 2f - 1f);
                    if (v.sqrMagnitude <= 1f)
                    {
                        return v;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keys pressed with PressKey are down during the next frame, then released.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static void PressKey(KeyCode key)
        {
            s_pending.Add(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        public static bool GetKey(KeyCode key)
        {
            // This is the same as GetKeyDown here: true only in the one frame after PressKey.
            // Unity's GetKey stays true for every frame the key is held.
            return s_down.Contains(key);
        }

        internal static void BeginFrame()
        {
            s_down.UnionWith(s_pending);
            s_pending.Clear();
        }

        internal static void EndFrame()
        {
            s_down.Clear();
        }

        internal static void Reset()
        {
            s_pending.Clear();
            s_down.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts locked and hidden here, while in Unity it starts unlocked and visible.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class LayerMask
    {
        private static readonly List<string> s_layers = new List<string> { "Default" };

        public static int NameToLayer(string layerName)
        {
            // An unknown name is added as a new layer here, where Unity returns -1.
            if (!s_layers.Contains(layerName))
            {
                s_layers.Add(layerName);
            }

            return s_layers.IndexOf(layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                mask |= 1 << NameToLayer(layerName);
            }

            return mask;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
    }

    public static class Physics
    {
        /// <summary>
        /// Colliders of the masked layers whose object stands within the radius.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (count >= results.Length)
                {
                    break;
                }

                // Only the object's position is tested against the radius, while Unity tests the
                // collider's shape, so a large collider whose centre lies outside is missed here.
                if ((layerMask & (1 << collider.gameObject.layer)) != 0 && Vector3.Distance(position, collider.transform.position) <= radius)
                {
                    results[count++] = collider;
                }
            }

            return count;
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return rect != null && rect.rect.Contains(screenPoint);
        }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
    }

    public class Sprite : Object
    {
        public Sprite(string name)
        {
            this.name = name;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public enum LoadSceneMode
    {
        Single
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void RaiseSceneLoaded()
        {
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Sprite sprite;

        public RectTransform rectTransform => GetComponent<RectTransform>();
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text { get; private set; }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }
    }
}
