// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering), which can't be had here: the
// members that MyDirtyHoe and the stubs/Game host call, doing the least that lets them run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // The live objects of the scene; prefabs, bundle assets and destroyed objects are never here.
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal bool m_destroyed;

        public string name { get; set; } = "";

        public static implicit operator bool(Object obj) => obj is not null && !obj.m_destroyed;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            s_scene.ToArray().SelectMany(go => go.m_components.Prepend<Object>(go)).OfType<T>().ToArray();

        /// <summary>
        /// Destruction is immediate here, so the object tests false straight away; Unity only
        /// destroys it after the current update loop, and until then it still tests true.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
            {
                component.m_destroyed = true;
                component.gameObject.m_components.Remove(component);
            }
            else if (obj is GameObject go)
            {
                go.m_destroyed = true;
                s_scene.Remove(go);
                go.m_components.ForEach(c => c.m_destroyed = true);
                go.transform.m_children.ForEach(child => Destroy(child.gameObject));
            }
        }

        /// <summary>
        /// Copies the object, its components with their nested settings objects, and its children
        /// into the scene. With wake off (the placement ghost) no Awake runs.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, bool wake = true)
        {
            GameObject copy = Copy(original, null, original.name + "(Clone)");
            copy.transform.position = position;
            if (wake)
            {
                WakeAll(copy);
            }
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent, string name)
        {
            GameObject copy = new GameObject(name);
            copy.transform.localScale = original.transform.localScale;
            copy.transform.m_parent = parent;
            parent?.m_children.Add(copy.transform);
            foreach (Component component in original.m_components)
            {
                // A copied component's references to objects in the original's hierarchy still
                // point at the original's objects; Unity's Instantiate remaps them to the matching
                // copies.
                Component clone = (Component)CopySettings(component);
                clone.gameObject = copy;
                copy.m_components.Add(clone);
            }
            original.transform.m_children.ForEach(child => Copy(child.gameObject, copy.transform, child.gameObject.name));
            return copy;
        }

        private static object CopySettings(object original)
        {
            object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
            for (Type type = copy.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type t = field.FieldType;
                    // Arrays and lists stay shared between original and copy, and only
                    // Serializable classes from this assembly are cloned; Unity serializes every
                    // serialized field, so each copy gets its own arrays and lists.
                    if (t.IsClass && !t.IsArray && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly == typeof(Object).Assembly && field.GetValue(copy) is object value)
                    {
                        field.SetValue(copy, CopySettings(value));
                    }
                }
            }
            return copy;
        }

        private static void WakeAll(GameObject go)
        {
            go.SendMessage("Awake");
            go.transform.m_children.ForEach(child => WakeAll(child.gameObject));
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public Transform transform { get; }

        /// <summary>A new object is in the scene; a prefab or bundle asset (inScene false) is not.</summary>
        public GameObject(string name = "", bool inScene = true)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            if (inScene)
            {
                s_scene.Add(this);
            }
        }

        public Component AddComponent(Type type) => AddComponent(type, true);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T), true);

        internal Component AddComponent(Type type, bool wake)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            if (wake)
            {
                Send(component, "Awake");
            }
            return component;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        /// <summary>Calls the method, private ones too, on each component that has it, as the engine does.</summary>
        public void SendMessage(string methodName)
        {
            // A method that no component has is skipped without a word; Unity's SendMessage, with
            // its default options, logs an error when nothing receives it.
            foreach (Component component in m_components.ToArray())
            {
                Send(component, methodName);
            }
        }

        private static void Send(Component component, string methodName)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(component, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.Log(e.InnerException);
                    }
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public sealed class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        /// <summary>
        /// This is a plain stored value, so moving a parent does not move its children; in Unity a
        /// child's world position follows its parent.
        /// </summary>
        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// Only a direct child with the exact name matches; Unity's Find also takes a
        /// slash-separated path down into descendants.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(child => child.gameObject.name == n);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float Distance(Vector3 a, Vector3 b) =>
            Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Abs(float f) => Math.Abs(f);

        public static float Sqrt(float f) => MathF.Sqrt(f);

        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    /// <summary>Keys by Unity's names ("f7", "left alt"); the host sets what is held, pressed and scrolled each frame.</summary>
    public static class Input
    {
        public static readonly HashSet<string> keysHeld = new HashSet<string>();
        public static readonly HashSet<string> keysDown = new HashSet<string>();

        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(string name) => keysHeld.Contains(name) || keysDown.Contains(name);

        public static bool GetKeyDown(string name) => keysDown.Contains(name);
    }

    public static class SystemInfo
    {
        // Nothing is rendered here.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    /// <summary>Everything the game shows or logs goes to Out, which the host sets.</summary>
    public static class Debug
    {
        public static TextWriter Out = System.Console.Out;

        public static void Log(object message) => Out.WriteLine(message);
    }

    /// <summary>
    /// Reads the text form of an asset bundle: "asset name [Type]" starts an asset (a GameObject, or
    /// an object of that type); "Component field.path=value ..." adds a component and sets its
    /// fields, where a value may name another asset; "child name" adds an empty child object.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();

        public T LoadAsset<T>(string assetName) where T : Object => m_assets.TryGetValue(assetName, out Object asset) ? asset as T : null;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            List<(object target, string path, string value)> values = new List<(object, string, string)>();
            GameObject current = null;
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n'))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith('#'))
                {
                    continue;
                }
                if (words[0] == "asset")
                {
                    Object asset = words.Length > 2 ? (Object)Activator.CreateInstance(FindType(words[2])) : current = new GameObject(words[1], false);
                    asset.name = words[1];
                    bundle.m_assets[words[1]] = asset;
                }
                else if (words[0] == "child")
                {
                    GameObject child = new GameObject(words[1], false);
                    child.transform.m_parent = current.transform;
                    current.transform.m_children.Add(child.transform);
                }
                else
                {
                    Component component = current.AddComponent(FindType(words[0]), false);
                    values.AddRange(words.Skip(1).Select(w => w.Split('=')).Select(kv => ((object)component, kv[0], kv[1])));
                }
            }
            foreach ((object target, string path, string value) in values)
            {
                bundle.SetField(target, path.Split('.'), value);
            }
            return bundle;
        }

        private static Type FindType(string typeName) => typeof(AssetBundle).Assembly.GetType(typeName, true);

        private void SetField(object target, string[] path, string value)
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (int i = 0; i < path.Length - 1; i++)
            {
                target = target.GetType().GetField(path[i], Flags).GetValue(target);
            }
            FieldInfo field = target.GetType().GetField(path[^1], Flags);
            Type type = field.FieldType;
            object converted = typeof(Object).IsAssignableFrom(type) ? m_assets[value]
                : type.IsEnum ? Enum.Parse(type, value)
                : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (converted is GameObject go && typeof(Component).IsAssignableFrom(type))
            {
                converted = go.GetComponent(type);
            }
            field.SetValue(target, converted);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4
    }
}
