// Stand-in for the Unity engine: only what the plug-in and the example's host call, done plainly in
// memory. There is no renderer; textures are arrays of colours.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public class Object {
    public string name;
    internal bool destroyed;

    // A destroyed object compares equal to null, as the engine's objects do.
    public static bool operator ==(Object a, Object b) {
      if (a is null || b is null) return (a is null || a.destroyed) && (b is null || b.destroyed);
      return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object same && this == same;
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Destruction happens at once here: the object compares equal to null, its components are gone
    /// and OnDestroy has run before the call returns, where Unity finishes destroying it only after
    /// the current frame's updates.
    /// </summary>
    public static void Destroy(Object target) {
      if (target is null || target.destroyed) return;
      target.destroyed = true;
      if (target is GameObject owner) {
        foreach (var component in owner.components.ToList()) Destroy(component);
        foreach (var child in owner.transform.children.ToList()) Destroy(child.gameObject);
        owner.transform.SetParent(null);
      } else if (target is Component component) {
        component.gameObject.components.Remove(component);
        if (component is MonoBehaviour behaviour) {
          Engine.live.Remove(behaviour);
          Engine.Call(behaviour, "OnDestroy");
        }
      }
    }
  }

  // Plays frames: every live behaviour gets Start once, then Update each frame.
  public static class Engine {
    internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
    private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

    public static void Frame() {
      // Only the object's own active flag is checked, so a behaviour under an inactive parent
      // still gets Start and Update here, unlike Unity, which runs them only for objects active in
      // the hierarchy.
      foreach (var behaviour in live.ToList())
        if (behaviour.gameObject.activeSelf && started.Add(behaviour)) Call(behaviour, "Start");
      foreach (var behaviour in live.ToList())
        if (behaviour.gameObject.activeSelf && !behaviour.destroyed) Call(behaviour, "Update");
    }

    // Ends the scene: every live object is destroyed, as when the game quits.
    public static void Clear() {
      foreach (var behaviour in live.ToList()) Object.Destroy(behaviour.gameObject);
      started.Clear();
    }

    internal static void Call(MonoBehaviour behaviour, string method) {
      behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(behaviour, null);
    }
  }

  public class GameObject : Object {
    public readonly Transform transform;
    internal readonly List<Component> components = new List<Component>();
    public bool activeSelf { get; private set; } = true;

    public GameObject(string name = "GameObject") {
      this.name = name;
      transform = AddComponent<Transform>();
    }

    /// <summary>
    /// Only the flag changes; Unity would also call OnEnable or OnDisable on the object's
    /// behaviours.
    /// </summary>
    public void SetActive(bool on) => activeSelf = on;

    public T AddComponent<T>() where T : Component, new() {
      var component = new T { gameObject = this };
      components.Add(component);
      if (component is MonoBehaviour behaviour) {
        Engine.live.Add(behaviour);
        Engine.Call(behaviour, "Awake");
      }
      return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
      if (!includeInactive && !activeSelf) return new T[0];
      return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }
  }

  public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() {
      for (var at = transform; at != null; at = at.parent) {
        var found = at.gameObject.GetComponent<T>();
        if (found != null) return found;
      }
      return default(T);
    }
  }

  public class Transform : Component {
    public Vector3 position;
    public Transform parent { get; private set; }
    internal readonly List<Transform> children = new List<Transform>();

    public void SetParent(Transform to) {
      parent?.children.Remove(this);
      parent = to;
      to?.children.Add(this);
    }
  }

  public class MonoBehaviour : Component {
  }

  public class Collider : Component {
  }

  public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
  }

  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static float Distance(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    public override string ToString() => string.Format("({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
  }

  public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
  }

  public static class Mathf {
    public static float Sqrt(float value) => (float)Math.Sqrt(value);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static float Lerp(float from, float to, float t) => from + (to - from) * Clamp01(t);
    public static float Max(float a, float b) => Math.Max(a, b);
  }

  public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
  }

  public enum TextureFormat { RGBA32 }

  public enum RenderTextureFormat { ARGB32 }

  public class Texture : Object {
    public readonly int width, height;
    internal readonly Color[] pixels;

    protected Texture(int width, int height) {
      this.width = width;
      this.height = height;
      pixels = new Color[width * height];
    }
  }

  public class Texture2D : Texture {
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) {
    }

    public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);

    /// <summary>
    /// Out-of-range coordinates are always clamped here, where Unity clamps or repeats them by the
    /// texture's wrap mode.
    /// </summary>
    public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

    // Texel centres sit at half steps, so u and v of 0 and 1 read the outer texels whole.
    public Color GetPixelBilinear(float u, float v) {
      var x = Math.Clamp(u * width - 0.5f, 0f, width - 1f);
      var y = Math.Clamp(v * height - 0.5f, 0f, height - 1f);
      int x0 = (int)x, y0 = (int)y;
      var low = Mix(GetPixel(x0, y0), GetPixel(x0 + 1, y0), x - x0);
      var high = Mix(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), x - x0);
      return Mix(low, high, y - y0);
    }

    private static Color Mix(Color a, Color b, float t) => new Color(Mathf.Lerp(a.r, b.r, t), Mathf.Lerp(a.g, b.g, t), Mathf.Lerp(a.b, b.b, t), Mathf.Lerp(a.a, b.a, t));

    // Copies a block of the active render target into this texture.
    public void ReadPixels(Rect source, int destX, int destY) {
      var from = RenderTexture.active;
      for (var y = 0; y < (int)source.height; y++)
        for (var x = 0; x < (int)source.width; x++)
          pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
    }

    public void Apply() {
      // There is no graphics card to upload the pixels to.
    }
  }

  public class RenderTexture : Texture {
    public static RenderTexture active;

    private RenderTexture(int width, int height) : base(width, height) {
    }

    /// <summary>
    /// A new texture every time, with depth and format ignored, where Unity may hand back a pooled
    /// one.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height);

    public static void ReleaseTemporary(RenderTexture texture) => Object.Destroy(texture);
  }

  public static class Graphics {
    // Copies the source into the target, scaled to its size by the nearest texel.
    public static void Blit(Texture source, RenderTexture target) {
      // Always samples the nearest texel and leaves RenderTexture.active alone, where Unity
      // filters by the source's filter mode and makes the target the active render target.
      for (var y = 0; y < target.height; y++)
        for (var x = 0; x < target.width; x++)
          target.pixels[y * target.width + x] = source.pixels[y * source.height / target.height * source.width + x * source.width / target.width];
    }
  }

  public class Sprite : Object {
    public Texture2D texture { get; private set; }
    public Rect textureRect { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
  }

  public static class Time {
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
  }

  // Kept in memory for the life of the process.
  public static class PlayerPrefs {
    private static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    public static int GetInt(string key, int fallback = 0) => ints.TryGetValue(key, out var value) ? value : fallback;
    public static void SetInt(string key, int value) => ints[key] = value;
  }

  public static class Application {
    // The host sets this for a game that runs headless, as a dedicated server does.
    public static bool isBatchMode;
  }
}

namespace UnityEngine.Events {
  public class UnityEvent {
    private readonly List<Action> listeners = new List<Action>();
    public void AddListener(Action listener) => listeners.Add(listener);
    public void Invoke() { foreach (var listener in listeners.ToList()) listener(); }
  }
}

namespace UnityEngine.UI {
  public class Button : MonoBehaviour {
    // Invoked when the button is clicked.
    public readonly Events.UnityEvent onClick = new Events.UnityEvent();
  }

  public class Image : MonoBehaviour {
    public Sprite sprite;
    public Color color = new Color(1f, 1f, 1f);
  }

  public class Text : MonoBehaviour {
    public string text;
  }
}
