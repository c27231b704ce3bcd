/*
 * Stand-in for Unity's core (host engine): vectors, colours, time, keys, scene objects with their
 * components and transforms, textures and materials. It holds what the mod and the stand-in game
 * use and does that part for real (a texture keeps its pixels, Instantiate copies a hierarchy);
 * there is no rendering. The runner drives the frames: it sets Time.time and calls Update on every
 * MonoBehaviour.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color grey => new(0.5f, 0.5f, 0.5f, 1f);

        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    }

    public static class Mathf
    {
        /// <summary>Rounds halves to the even number, as Unity does: 20.5 gives 20, 21.5 gives 22.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Time
    {
        /// <summary>Seconds since the game started; the runner sets it at the start of each frame.</summary>
        public static float time;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public class Object
    {
        public string name = "";

        /// <summary>
        /// Copies a GameObject with its children and components under parent. Serialized event
        /// listeners are copied; listeners added in code are not, as in Unity.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? throw new NotSupportedException("only GameObjects are copied");
            return (T)(Object)source.CloneUnder(parent);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name, Transform parent = null)
        {
            this.name = name;
            AddComponent<RectTransform>().SetParent(parent);
        }

        public Transform transform => (Transform)_components[0];

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs at once, as Unity calls it when a component is added.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.SendMessage("Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Alive.Add(behaviour);
            }
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in _components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>This object's components first, then each child's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            List<T> found = new();
            Collect(found);
            return found.ToArray();
        }

        private void Collect<T>(List<T> into) where T : class
        {
            foreach (Component component in _components)
            {
                if (component is T match)
                {
                    into.Add(match);
                }
            }
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Collect(into);
            }
        }

        internal GameObject CloneUnder(Transform parent)
        {
            GameObject copy = new(name, parent);
            RectTransform from = (RectTransform)transform, to = (RectTransform)copy.transform;
            (to.position, to.anchoredPosition, to.rect) = (from.position, from.anchoredPosition, from.rect);
            for (int i = 1; i < _components.Count; i++)
            {
                copy.Attach(_components[i].CloneSerialized());
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.CloneUnder(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>Calls the component's own method of that name, private ones too, if it has one.</summary>
        public void SendMessage(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);
        }

        /// <summary>A field-by-field copy whose events keep only their serialized listeners.</summary>
        internal Component CloneSerialized()
        {
            Component copy = (Component)MemberwiseClone();
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(this) is UnityEventBase evt)
                    {
                        field.SetValue(copy, evt.CloneSerialized());
                    }
                }
            }
            return copy;
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();

        public Vector3 position;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform newParent)
        {
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null)
            {
                return;
            }
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
        }

        /// <summary>True for the transform itself and for anything below it.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Rect rect = new(0f, 0f, 200f, 30f);
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Every MonoBehaviour added so far, in the order the runner updates them.</summary>
        internal static readonly List<MonoBehaviour> Alive = new();
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            (this.width, this.height) = (width, height);
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public Color GetPixel(int x, int y) => _pixels[y * width + x];

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>The block's rows from bottom to top, each from left to right.</summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(_pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            }
            return block;
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(colors, row * blockWidth, _pixels, (y + row) * width + x, blockWidth);
            }
        }

        /// <summary>Unity uploads the pixels to the graphics card here; nothing is drawn in this stand-in.</summary>
        public void Apply()
        {
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();

        public void SetFloat(string property, float value) => _floats[property] = value;

        public float GetFloat(string property) => _floats.TryGetValue(property, out float value) ? value : 0f;
    }
}
