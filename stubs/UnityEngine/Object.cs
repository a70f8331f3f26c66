// Stand-in for the game's Unity engine objects (UnityEngine.Object, Component, MonoBehaviour,
// GameObject, Transform), with Il2CppInterop's TryCast and GetIl2CppType. An object is live from
// its creation until it is destroyed; a level load destroys the previous level's objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> LiveObjects = new List<Object>();
        private static int lastInstanceId;
        private readonly int instanceId;

        public Object()
        {
            instanceId = ++lastInstanceId;
            LiveObjects.Add(this);
        }

        public virtual string name { get; set; } = "";

        public int GetInstanceID()
        {
            return instanceId;
        }

        /// <summary>
        /// includeInactive is ignored, as nothing here is inactive; Unity with false leaves out
        /// inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return LiveObjects.OfType<T>().ToArray();
        }

        /// <summary>
        /// Removes at once; Unity's Destroy waits until the end of the frame.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            LiveObjects.Remove(obj);
        }

        public T TryCast<T>() where T : Object
        {
            return this as T;
        }

        public Type GetIl2CppType()
        {
            return GetType();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }

        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; current != null; current = current.parent)
            {
                if (current == parent) return true;
            }
            return false;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public Scene scene { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene activeScene;

        public static Scene GetActiveScene()
        {
            return activeScene;
        }

        /// <summary>
        /// Destroys the objects of the level before and makes the named one active.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // Happens at once, where Unity's LoadScene finishes on the next frame.
            foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>(true))
            {
                foreach (Component component in gameObject.GetComponents<Component>()) Object.Destroy(component);
                Object.Destroy(gameObject);
            }
            activeScene = new Scene { name = sceneName };
        }
    }
}
