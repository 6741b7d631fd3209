// Stand-in for Unity's object model (Object, GameObject, Component, MonoBehaviour, Transform),
// written from the plugin's callers. Not the engine: a plain scene list that Engine runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        internal bool m_destroyed;
        private string m_name;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        // A destroyed object compares equal to null, as in Unity.
        internal virtual bool IsAlive => !m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || !a.IsAlive;
            bool bNull = b is null || !b.IsAlive;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && !IsAlive;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            // Gives the bare name, unlike Unity, which adds the type in parentheses.
            return name;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original is GameObject gameObject)
            {
                return (T)(Object)Engine.Clone(gameObject, position, rotation);
            }

            Component component = (Component)(Object)original;
            GameObject clone = Engine.Clone(component.gameObject, position, rotation);
            int index = component.gameObject.m_components.IndexOf(component);
            return (T)(Object)clone.m_components[index];
        }

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, with OnDestroy sent inside this call; Unity
            // delays Object.Destroy until the end of the current frame.
            if (obj is null || obj.m_destroyed)
            {
                return;
            }

            if (obj is GameObject gameObject)
            {
                Engine.DestroyGameObject(gameObject);
            }
            else if (obj is Component component)
            {
                Engine.DestroyComponent(component);
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        /// <summary>
        /// Only components are searched, so asking for GameObject gives an empty array here, unlike
        /// Unity, which also finds GameObjects.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in Engine.s_scene)
            {
                if (!gameObject.activeInHierarchy)
                {
                    continue;
                }

                foreach (Component component in gameObject.m_components)
                {
                    if (component is T match && component.IsAlive)
                    {
                        found.Add(match);
                    }
                }
            }

            return found.ToArray();
        }

        // The stand-in never unloads a scene, so every object already survives a load.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly bool m_inScene;
        private bool m_active = true;

        /// <summary>
        /// Stand-in: the physics layer, read by Physics.OverlapSphereNonAlloc.
        /// </summary>
        public int layer;

        public GameObject(string name) : this(name, !Engine.s_creatingPrefab)
        {
        }

        private GameObject(string name, bool inScene)
        {
            this.name = name;
            m_inScene = inScene;
            Transform transform = new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
            if (m_inScene)
            {
                Engine.s_scene.Add(this);
            }
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeInHierarchy => m_active && !m_destroyed;

        public void SetActive(bool value)
        {
            // Only the flag changes; no OnEnable or OnDisable is sent, unlike Unity.
            m_active = value;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T match && component.IsAlive)
                {
                    return match;
                }
            }

            return default;
        }

        public T GetComponentInChildren<T>()
        {
            // The stand-in has no hierarchy: children are the object itself.
            return GetComponent<T>();
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.m_gameObject = this;
            m_components.Add(component);
            // Awake runs even when the object is inactive, unlike Unity, which waits until the
            // object is first active.
            if (m_inScene && !m_destroyed)
            {
                Engine.Awake(component);
            }

            return component;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        internal override bool IsAlive => !m_destroyed && m_gameObject != null && !m_gameObject.m_destroyed;

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Stand-in: the screen rectangle the element covers.
        /// </summary>
        public Rect rect;
    }
}
