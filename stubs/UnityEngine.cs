/*
 * Stand-in for the Unity engine: only the members the plugin and the example call. Objects live in
 * one list until destroyed; textures hold RGB pixels, decoded with StbImageSharp and encoded to JPG
 * with StbImageWriteSharp; Graphics.Blit resamples; Engine.RunFrame is the host's frame loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGB24 = 3 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Object
    {
        private static readonly List<Object> _live = new List<Object>();
        private bool _destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() => _live.Add(this);

        /// <summary>
        /// Destruction takes effect at once here, while Unity waits until the end of the frame;
        /// only the object's own components go with it here, not the objects under its Transform,
        /// which Unity also destroys.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            obj._destroyed = true;
            _live.Remove(obj);
            if (obj is GameObject gameObject)
                gameObject.Components.ForEach(Destroy);
        }

        // The host switches nothing off, so every object is active.
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => _live.OfType<T>().ToArray();

        // Unity's null check: false for null and for destroyed objects.
        public static implicit operator bool(Object obj) => obj is object && !obj._destroyed;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];
        public bool activeInHierarchy => true;

        // Awake runs at once, as in Unity.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        // This object's components and those of everything below it.
        public T[] GetComponentsInChildren<T>() where T : Component =>
            FindObjectsOfType<T>(false).Where(c =>
            {
                for (Transform t = c.transform; t; t = t.parent)
                    if (t == transform)
                        return true;
                return false;
            }).ToArray();
    }

    public class Transform : Component
    {
        /// <summary>
        /// The position is stored exactly as set, without adding the parent's position as Unity's
        /// world position does.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;
        private readonly List<IEnumerator> _coroutines = new List<IEnumerator>();

        // Runs to the first yield at once; the frame loop resumes it once a frame.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                _coroutines.Add(routine);
        }

        /// <summary>
        /// Every yielded value waits just one frame here, so WaitForSeconds or a nested IEnumerator
        /// does not wait as it would in Unity.
        /// </summary>
        internal void StepCoroutines()
        {
            foreach (IEnumerator routine in _coroutines.ToArray())
                if (!routine.MoveNext())
                    _coroutines.Remove(routine);
        }

        // Calls a message method such as Update; like Unity, an exception in it is logged and the frame goes on.
        internal void Send(string message)
        {
            try
            {
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }

    // The host's frame loop: Start once on new behaviours, then Update and coroutines on active ones.
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        public static void RunFrame()
        {
            MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>(false);
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.Started))
            {
                behaviour.Started = true;
                behaviour.Send("Start");
            }
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b))
            {
                behaviour.Send("Update");
                behaviour.StepCoroutines();
            }
            Time.unscaledTime += FrameTime;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public class Renderer : Component
    {
        private bool _instanced;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        // Set by the host: the size of the painting in the world.
        public Bounds bounds { get; set; }

        // The renderer's own copies, made on first use and then used for sharedMaterials too, as in Unity.
        public Material[] materials
        {
            get
            {
                // The copies keep their source's name here, whereas Unity appends " (Instance)" to
                // the names of its copies.
                if (!_instanced)
                    sharedMaterials = sharedMaterials.Select(m => new Material(m)).ToArray();
                _instanced = true;
                return sharedMaterials;
            }
        }

        public Material material => materials[0];
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> _offsets = new Dictionary<string, Vector2>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            _textures = new Dictionary<string, Texture>(source._textures);
            _scales = new Dictionary<string, Vector2>(source._scales);
            _offsets = new Dictionary<string, Vector2>(source._offsets);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Only properties that have been set count here; Unity answers from the material's shader.
        /// </summary>
        public bool HasProperty(string name) => _textures.ContainsKey(name);
        public string[] GetTexturePropertyNames() => _textures.Keys.ToArray();
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture texture) ? texture : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Vector2 GetTextureScale(string name) => _scales.TryGetValue(name, out Vector2 scale) ? scale : Vector2.one;
        public void SetTextureScale(string name, Vector2 value) => _scales[name] = value;
        public Vector2 GetTextureOffset(string name) => _offsets.TryGetValue(name, out Vector2 offset) ? offset : Vector2.zero;
        public void SetTextureOffset(string name, Vector2 value) => _offsets[name] = value;
    }

    public class Texture : Object
    {
        // RGB, three bytes a pixel, row by row.
        internal byte[] Pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }

        internal void SetPixels(int width, int height, byte[] pixels)
        {
            this.width = width;
            this.height = height;
            Pixels = pixels ?? new byte[width * height * 3];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) => SetPixels(width, height, null);
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        /// <summary>
        /// This decodes any format that StbImageSharp reads, not only the PNG and JPG that Unity
        /// accepts.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                StbImageSharp.ImageResult image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlue);
                SetPixels(image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Copies the given block of RenderTexture.active to (x, y) of this texture.
        public void ReadPixels(Rect source, int x, int y)
        {
            RenderTexture from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
                Array.Copy(from.Pixels, (((int)source.y + row) * from.width + (int)source.x) * 3, Pixels, ((y + row) * width + x) * 3, (int)source.width * 3);
        }

        /// <summary>
        /// This does nothing here, because the pixels live only in memory; in Unity, it uploads the
        /// texture to the GPU.
        /// </summary>
        public void Apply() { }

        public byte[] EncodeToJPG(int quality)
        {
            MemoryStream stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(Pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, quality);
            return stream.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// This always returns a new RGB texture, ignoring depth, format and color space, with no
        /// pooling for reuse as in Unity.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTexture texture = new RenderTexture();
            texture.SetPixels(width, height, null);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture texture) => Object.Destroy(texture);
    }

    public static class Graphics
    {
        // Stretches the source over the target, nearest pixel.
        public static void Blit(Texture source, RenderTexture target)
        {
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                    Array.Copy(source.Pixels, (y * source.height / target.height * source.width + x * source.width / target.width) * 3, target.Pixels, (y * target.width + x) * 3, 3);
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> _assets = new Dictionary<string, List<Object>>();

        // The host's part: what the game ships under a Resources path.
        public static void Add(string path, Object asset)
        {
            if (!_assets.ContainsKey(path))
                _assets[path] = new List<Object>();
            _assets[path].Add(asset);
        }

        public static T[] LoadAll<T>(string path) where T : Object =>
            _assets.TryGetValue(path, out List<Object> assets) ? assets.OfType<T>().ToArray() : new T[0];
    }

    public static class Application
    {
        /// <summary>
        /// The address is only printed here; Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public struct Bounds
    {
        public Vector3 size { get; set; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
