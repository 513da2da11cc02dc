// Stand-in for the Unity engine (UnityEngine): only what EmpressSisyphusFix and its host's part call.
// Every object lives in one list until it is destroyed; a frame runs when the host calls MonoBehaviour.RunFrame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontUnloadUnusedAsset = 32
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destroying a GameObject here destroys its components but leaves its child objects live;
        /// Unity's DestroyImmediate destroys the whole hierarchy under it.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            obj._destroyed = true;
            Live.Remove(obj);
            (obj as GameObject)?.components.ToList().ForEach(DestroyImmediate);
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a is null || a._destroyed ? null : a, b is null || b._destroyed ? null : b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        public Scene scene => new Scene(!isAsset);
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes in this stub; in Unity, deactivating also calls OnDisable and
        /// stops the object's coroutines, and activating calls OnEnable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs here even on an inactive object; Unity puts off Awake on an inactive object
        /// until it is activated.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            // Prefab assets are never awoken or started.
            if (!isAsset)
            {
                (component as MonoBehaviour)?.Added();
            }

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf)
            {
                return Array.Empty<T>();
            }

            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        /// <summary>
        /// The primitive gets only a MeshRenderer here; Unity's also has a MeshFilter and a
        /// collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            return primitive;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var current = transform; current != null; current = current.parent)
            {
                var component = current.gameObject.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }

            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        // There are no world positions here, so worldPositionStays changes nothing.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class MeshRenderer : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> Unstarted = new List<MonoBehaviour>();
        private static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Routines = new List<(MonoBehaviour, IEnumerator)>();

        internal void Added()
        {
            Call("Awake");
            Unstarted.Add(this);
        }

        // Runs to the first yield at once, then one step a frame while the behaviour lives.
        public void StartCoroutine(IEnumerator routine)
        {
            // Nothing is returned here, while Unity's StartCoroutine returns a Coroutine handle.
            if (routine.MoveNext())
            {
                Routines.Add((this, routine));
            }
        }

        // The host's part: one frame runs Start on the behaviours added since the last frame, then
        // one step of every coroutine.
        public static void RunFrame()
        {
            // Start is called here whether or not the object is active, and no Update ever runs;
            // Unity starts only active, enabled behaviours and calls Update every frame.
            var starting = Unstarted.ToList();
            Unstarted.Clear();
            foreach (var behaviour in starting.Where(behaviour => behaviour != null))
            {
                behaviour.Call("Start");
            }

            foreach (var entry in Routines.ToList())
            {
                // A coroutine stops here only when its owner is destroyed or it ends; Unity also
                // stops it when the object is deactivated.
                if (entry.Owner == null || !entry.Routine.MoveNext())
                {
                    Routines.Remove(entry);
                }
            }
        }

        private void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    // Reads the stand-in's own bundle format: one asset a line, "asset path<TAB>type<TAB>object name". Lines
    // with the same path are an asset and its sub-assets. A component type (StartRoom, Module) or GameObject
    // gives a prefab of that name; any other type an object of it. Each object is made the first time a Load
    // call returns it.
    public class AssetBundle : Object
    {
        private readonly List<Entry> _entries = new List<Entry>();
        private string _path;

        public static AssetBundle LoadFromFile(string path)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path) || GetAllLoadedAssetBundles().Any(loaded => loaded._path == path))
            {
                return null;
            }

            var bundle = new AssetBundle { _path = path, name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path).Where(line => line.Trim().Length > 0))
            {
                var fields = line.Split('\t');
                var type = typeof(AssetBundle).Assembly.GetType(fields[1]) ?? typeof(AssetBundle).Assembly.GetType("UnityEngine." + fields[1]);
                bundle._entries.Add(new Entry { Path = fields[0].ToLowerInvariant(), Type = type, Name = fields[2] });
            }

            return bundle;
        }

        public static AssetBundle[] GetAllLoadedAssetBundles() => Resources.FindObjectsOfTypeAll<AssetBundle>();

        public string[] GetAllAssetNames() => _entries.Select(entry => entry.Path).Distinct().ToArray();

        public T[] LoadAllAssets<T>() where T : Object => Load<T>(_entries);

        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => Load<T>(_entries.Where(entry => entry.Path == name.ToLowerInvariant()));

        private static T[] Load<T>(IEnumerable<Entry> entries) where T : Object
        {
            var found = new List<T>();
            foreach (var entry in entries)
            {
                var isPrefab = entry.Type == typeof(GameObject) || typeof(Component).IsAssignableFrom(entry.Type);
                if (!typeof(T).IsAssignableFrom(entry.Type) && !(isPrefab && typeof(T).IsAssignableFrom(typeof(GameObject))))
                {
                    continue;
                }

                if (entry.Asset is null)
                {
                    entry.Asset = isPrefab ? new GameObject(entry.Name) { isAsset = true } : (Object)Activator.CreateInstance(entry.Type);
                    entry.Asset.name = entry.Name;
                    if (isPrefab && entry.Type != typeof(GameObject))
                    {
                        ((GameObject)entry.Asset).AddComponent(entry.Type);
                    }
                }

                found.Add(entry.Asset as T ?? ((GameObject)entry.Asset).GetComponent<T>());
            }

            return found.ToArray();
        }

        private sealed class Entry
        {
            public string Path;
            public Type Type;
            public string Name;
            public Object Asset;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // Valid for objects made in the running scene, not for assets loaded from a bundle.
    public struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid)
        {
            _valid = valid;
        }

        public bool IsValid() => _valid;
    }
}
