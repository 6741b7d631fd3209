// Stand-in entry for a host program or a test: keeps the scene, makes prefabs, clones objects and
// runs frames (Awake, Start, Update, OnGUI, OnDestroy). Unity itself is not rebuilt here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal static bool s_creatingPrefab;
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// A prefab stays out of the scene: no Awake, no Update, not found by FindObjectsByType.
        /// </summary>
        public static GameObject NewPrefab(string name)
        {
            s_creatingPrefab = true;
            try
            {
                return new GameObject(name);
            }
            finally
            {
                s_creatingPrefab = false;
            }
        }

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            Input.BeginFrame();

            // Only Start, Update and OnGUI are sent each frame. This stub never calls FixedUpdate,
            // LateUpdate, OnEnable or OnDisable, which Unity sends.
            List<MonoBehaviour> behaviours = LiveBehaviours();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.m_started && behaviour.IsAlive && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.m_started = true;
                    Send(behaviour, "Start");
                }
            }

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.IsAlive && behaviour.gameObject.activeInHierarchy)
                {
                    Send(behaviour, "Update");
                }
            }

            GUI.BeginFrame();
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                // OnGUI is sent once per frame here, while Unity may call it several times a
                // frame, once per GUI event.
                Send(behaviour, "OnGUI");
            }

            GUI.EndFrame();

            Input.EndFrame();
        }

        public static void RunSeconds(float seconds, float deltaTime)
        {
            int frames = (int)Math.Ceiling(seconds / deltaTime);
            for (int i = 0; i < frames; i++)
            {
                RunFrame(deltaTime);
            }
        }

        /// <summary>
        /// Destroys every scene object, so the next world starts clean. The clock runs on, as it
        /// does for the whole life of a process.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in new List<GameObject>(s_scene))
            {
                Object.Destroy(gameObject);
            }

            Input.Reset();
            GUI.BeginFrame();
            GUI.EndFrame();
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (GameObject gameObject in s_scene.ToArray())
            {
                if (!gameObject.activeInHierarchy)
                {
                    continue;
                }

                foreach (Component component in gameObject.m_components)
                {
                    if (component is MonoBehaviour behaviour && behaviour.IsAlive)
                    {
                        behaviours.Add(behaviour);
                    }
                }
            }

            return behaviours;
        }

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Send(behaviour, "Awake");
            }
        }

        // Calls a message method by name, as Unity does, private ones included. An exception is
        // logged and the frame goes on.
        private static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                s_messages[(type, message)] = method;
            }

            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogError(exception.InnerException);
            }
        }

        internal static void DestroyGameObject(GameObject gameObject)
        {
            gameObject.m_destroyed = true;
            s_scene.Remove(gameObject);
            foreach (Component component in gameObject.m_components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour.m_awoken)
                {
                    Send(behaviour, "OnDestroy");
                }

                component.m_destroyed = true;
            }
        }

        internal static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour && behaviour.m_awoken)
            {
                Send(behaviour, "OnDestroy");
            }

            component.m_destroyed = true;
            component.gameObject.m_components.Remove(component);
        }

        /// <summary>
        /// Copies a prefab or scene object into a new scene object named "(Clone)": every
        /// component with its public fields, references inside the original pointed at the copy,
        /// serializable data and lists copied, events left empty. Then each component wakes.
        /// </summary>
        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The clone starts active even if the original is not, unlike Unity, whose Instantiate
            // keeps the original's active state.
            GameObject clone = new GameObject(original.name + "(Clone)");
            clone.layer = original.layer;
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.transform.localScale = original.transform.localScale;

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            map[original] = clone;
            map[original.transform] = clone.transform;
            for (int i = 1; i < original.m_components.Count; i++)
            {
                Component copy = (Component)Activator.CreateInstance(original.m_components[i].GetType(), true);
                copy.m_gameObject = clone;
                clone.m_components.Add(copy);
                map[original.m_components[i]] = copy;
            }

            for (int i = 1; i < clone.m_components.Count; i++)
            {
                CopyFields(original.m_components[i], clone.m_components[i], map);
            }

            for (int i = 1; i < clone.m_components.Count; i++)
            {
                Awake(clone.m_components[i]);
            }

            return clone;
        }

        // Only public fields are copied, as Unity copies serialized fields: private state starts
        // fresh in the copy, from its initializers and Awake.
        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                // Unity also copies private fields marked SerializeField and skips public fields
                // marked NonSerialized; this stub does neither.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return value;
            }

            if (map.TryGetValue(value, out object mapped))
            {
                return mapped;
            }

            if (value is Delegate)
            {
                return null;
            }

            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }

                return copy;
            }

            Type type = value.GetType();
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, map));
                }

                return copy;
            }

            if (!(value is Object) && type.IsClass && Attribute.IsDefined(type, typeof(SerializableAttribute)))
            {
                object copy = Activator.CreateInstance(type, true);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    field.SetValue(copy, CopyValue(field.GetValue(value), map));
                }

                return copy;
            }

            // An object of a class without Serializable is shared with the original here. Unity
            // does not serialize such a field, so its copy keeps its own initial value.
            return value;
        }

        /// <summary>
        /// Raises SceneManager.sceneLoaded, as Unity does once a scene has loaded.
        /// </summary>
        public static void LoadScene()
        {
            // Only the event is raised and no scene object is destroyed, whereas a Single-mode
            // load in Unity destroys every object not kept by DontDestroyOnLoad.
            SceneManagement.SceneManager.RaiseSceneLoaded();
        }
    }
}
