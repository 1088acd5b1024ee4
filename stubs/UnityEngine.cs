// Stand-in for the Unity engine, with assets read from a placeholder bundle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object exists) => exists != null && !exists.destroyed;

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once in this stub, and a destroyed GameObject is only
            // detached from its parent. Unity defers destruction to the end of the frame and also
            // destroys the object's children and components.
            obj.destroyed = true;
            (obj as Component)?.gameObject.components.Remove((Component)obj);
            (obj as GameObject)?.transform.SetParent(null, false);
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // Only names and the child hierarchy are copied; Unity's Instantiate also clones every
            // component of the original.
            var copy = new GameObject(original.name);
            copy.transform.SetParent(parent, worldPositionStays);
            foreach (Transform child in original.transform)
            {
                Instantiate(child.gameObject, copy.transform, worldPositionStays);
            }
            return copy;
        }

        internal void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Start is called right away here; Unity calls it just before the component's first
            // Update.
            component.SendMessage("Awake");
            component.SendMessage("Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored because objects here have no active state; when it is false,
        /// Unity leaves inactive children out.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name => gameObject.name;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            instance.SendMessage("Awake");
            return instance;
        }
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> assetLines = new Dictionary<string, string[]>();
        private readonly Dictionary<string, Object> loadedAssets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n'))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                {
                    bundle.assetLines[words[0].ToLowerInvariant()] = words;
                }
            }
            return bundle;
        }

        // An asset's line is its path, then for a prefab the names of a chain of child bones.
        public T LoadAsset<T>(string name) where T : Object, new()
        {
            name = name.Replace('\\', '/').ToLowerInvariant();
            string path = assetLines.Keys.FirstOrDefault(p => p == name || Path.GetFileName(p) == name);
            if (path == null)
            {
                return null;
            }
            if (!loadedAssets.TryGetValue(path, out Object asset))
            {
                string[] words = assetLines[path];
                asset = loadedAssets[path] = new T { name = Path.GetFileNameWithoutExtension(words[0]) };
                Transform parent = (asset as GameObject)?.transform;
                foreach (string boneName in words.Skip(1))
                {
                    Transform bone = new GameObject(boneName).transform;
                    bone.SetParent(parent, false);
                    parent = bone;
                }
            }
            return asset as T;
        }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Sprite : Object { }

    public class Mesh : Object { }

    public class Renderer : Component { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
        public Mesh sharedMesh;
    }

    public class AnimationCurve { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new() =>
            new AsyncOperationHandle<T> { result = new T { name = Path.GetFileNameWithoutExtension(key.ToString()) } };
    }

    public struct AsyncOperationHandle<T>
    {
        internal T result;

        public T WaitForCompletion() => result;
    }
}
