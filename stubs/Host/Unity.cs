// Stand-in for the Unity engine: only the members the plug-in calls. The host (Program.cs) drives
// the frame: Update, yield-null coroutines, camera rendering, OnGUI, end-of-frame coroutines.
// Textures keep rows bottom-up as the engine does; the renderer draws a simple moving picture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum KeyCode { None, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Object
    {
        /// <summary>
        /// Destroy does nothing in this stub, unlike Unity, which removes the object at the end of
        /// the frame and sends OnDestroy to its behaviours.
        /// </summary>
        public static void Destroy(Object target) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                MonoBehaviour.all.Add(behaviour);
                // Only Awake is sent when a component is added; nothing in this stub sends
                // OnEnable or Start, unlike Unity.
                behaviour.Send("Awake");
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() where T : Component { return gameObject.components.OfType<T>().FirstOrDefault(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only enabled is read in this stub, unlike Unity, which also requires the game object to
        /// be active in the hierarchy.
        /// </summary>
        public bool isActiveAndEnabled { get { return enabled; } }
    }

    public sealed class WaitForEndOfFrame { }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        private static List<KeyValuePair<MonoBehaviour, IEnumerator>> nextFrame = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        private static List<KeyValuePair<MonoBehaviour, IEnumerator>> endOfFrame = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        internal bool destroyed;

        public void StartCoroutine(IEnumerator routine) { Step(this, routine); }

        private static void Step(MonoBehaviour owner, IEnumerator routine)
        {
            try
            {
                if (owner.destroyed || !routine.MoveNext()) { return; }
            }
            catch (Exception error) { Console.WriteLine("[Error  : Unity] " + error); return; }
            (routine.Current is WaitForEndOfFrame ? endOfFrame : nextFrame)
                .Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
        }

        /// <summary>Takes the coroutines waiting for a point of the frame; those that yield again wait for the next one.</summary>
        internal static Action TakeWaiting(bool atEndOfFrame)
        {
            var due = atEndOfFrame ? endOfFrame : nextFrame;
            if (atEndOfFrame) { endOfFrame = new List<KeyValuePair<MonoBehaviour, IEnumerator>>(); }
            else { nextFrame = new List<KeyValuePair<MonoBehaviour, IEnumerator>>(); }
            return () => { foreach (var routine in due) { Step(routine.Key, routine.Value); } };
        }

        /// <summary>Calls a message method (Awake, Update, OnGUI, OnDestroy) as the engine does, whatever its access.</summary>
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { if (method != null) { method.Invoke(this, null); } }
            catch (TargetInvocationException error) { Console.WriteLine("[Error  : Unity] " + error.InnerException); }
        }
    }

    public static class Application
    {
        public static bool isBatchMode { get; internal set; }
        public static bool isFocused { get; internal set; } = true;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType
        { get { return Application.isBatchMode ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore; } }
        public static bool supportsAsyncGPUReadback { get; internal set; } = true;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 960;
        public static int height { get; internal set; } = 540;
        /// <summary>The composited screen: the main camera's image with the HUD strip over its top rows.</summary>
        internal static RenderTexture image;

        internal static void Compose(Camera camera)
        {
            if (image == null || image.width != width || image.height != height) { image = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32); }
            if (camera != null && camera.target != null) { Graphics.Blit(camera.target, image); }
            // Rows are bottom-up, so the HUD at the top of the screen is in the last rows.
            int strip = height / 12 * width * 4;
            for (int i = image.pixels.Length - strip; i < image.pixels.Length; i += 4)
            { image.pixels[i] = 250; image.pixels[i + 1] = 40; image.pixels[i + 2] = 40; image.pixels[i + 3] = 255; }
        }
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        /// <summary>RGBA bytes, row 0 at the bottom.</summary>
        internal byte[] pixels;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        { this.width = width; this.height = height; pixels = new byte[width * height * 4]; }
        public bool Create() { return true; }
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, scaled to dest's size.</summary>
        public static void Blit(RenderTexture source, RenderTexture dest)
        {
            if (source.width == dest.width && source.height == dest.height)
            { Buffer.BlockCopy(source.pixels, 0, dest.pixels, 0, dest.pixels.Length); return; }
            for (int y = 0; y < dest.height; y++)
            {
                int row = (int)((long)y * source.height / dest.height) * source.width;
                for (int x = 0; x < dest.width; x++)
                { Buffer.BlockCopy(source.pixels, (row + (int)((long)x * source.width / dest.width)) * 4, dest.pixels, (y * dest.width + x) * 4, 4); }
            }
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            if (Screen.image != null) { Graphics.Blit(Screen.image, renderTexture); }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Writes the rows in array order, so the first (bottom) row lands at the top of the JPEG.</summary>
        public static byte[] EncodeArrayToJPG(byte[] array, Experimental.Rendering.GraphicsFormat format,
            uint width, uint height, uint rowBytes = 0, int quality = 75)
        {
            using (var output = new MemoryStream())
            {
                // The format and rowBytes arguments are ignored in this stub, so the array is
                // always read as tightly packed 4-byte RGBA, unlike Unity, which reads it in the
                // given format and row stride.
                new StbImageWriteSharp.ImageWriter().WriteJpg(array, (int)width, (int)height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, output, quality);
                return output.ToArray();
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPostRender;
        internal static readonly List<Camera> all = new List<Camera>();
        private readonly List<CommandBuffer> afterEverything = new List<CommandBuffer>();
        internal RenderTexture target;

        public Camera() { all.Add(this); }
        public Rect pixelRect { get { return new Rect(0, 0, Screen.width, Screen.height); } }
        /// <summary>
        /// The event is ignored in this stub, so every buffer runs after the camera's picture is
        /// drawn, unlike Unity, which runs it at the named event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { afterEverything.Add(buffer); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { afterEverything.Remove(buffer); }

        /// <summary>Draws a ground, a sky and a bar that moves each frame, runs the command buffers, then onPostRender.</summary>
        internal void Render(int frame)
        {
            if (target == null || target.width != Screen.width || target.height != Screen.height)
            { target = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32); }
            int w = target.width, h = target.height, bar = frame * 8 % w;
            var rows = new[] { new byte[w * 4], new byte[w * 4] };
            for (int x = 0; x < w; x++)
            {
                bool onBar = x >= bar && x < bar + w / 10;
                for (int r = 0; r < 2; r++)
                {
                    rows[r][x * 4] = (byte)(onBar ? 240 : r == 0 ? 60 : 90);
                    rows[r][x * 4 + 1] = (byte)(onBar ? 220 : r == 0 ? 140 : 150);
                    rows[r][x * 4 + 2] = (byte)(onBar ? 40 : r == 0 ? 50 : 230);
                    rows[r][x * 4 + 3] = 255;
                }
            }
            for (int y = 0; y < h; y++) { Buffer.BlockCopy(rows[y < h / 2 ? 0 : 1], 0, target.pixels, y * w * 4, w * 4); }
            foreach (var buffer in afterEverything.ToArray()) { buffer.Execute(this); }
            onPostRender?.Invoke(this);
        }
    }

    public sealed class GUILayoutOption { }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        /// <summary>What the host's user did this frame: the label of a clicked button, typed text.</summary>
        internal static string click, typed;
        internal static string shownBox, drawnBox;

        public static void Box(Rect position, string text) { drawnBox = text; }

        public static bool Button(Rect position, string text)
        {
            if (!enabled || click != text) { return false; }
            click = null;
            return true;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Button(default(Rect), text); }

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
        {
            if (!GUI.enabled || GUI.typed == null) { return password; }
            string result = password + GUI.typed;
            GUI.typed = null;
            return result;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm = 8 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore = 17, Null = 4 }
    public enum CameraEvent { AfterEverything = 20 }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }

    public sealed class CommandBuffer : IDisposable
    {
        private readonly List<Action<Camera>> commands = new List<Action<Camera>>();
        public string name { get; set; }

        /// <summary>
        /// The source is ignored in this stub, so the copy always comes from the rendering camera's
        /// target, unlike Unity, which reads the named source.
        /// </summary>
        public void Blit(BuiltinRenderTextureType source, RenderTexture dest)
        { commands.Add(camera => Graphics.Blit(camera.target, dest)); }
        /// <summary>Drawing goes to the camera target again; this renderer has no other target.</summary>
        public void SetRenderTarget(BuiltinRenderTextureType rt) { }
        public void SetViewport(Rect pixelRect) { }
        internal void Execute(Camera camera) { foreach (var command in commands) { command(camera); } }
        public void Dispose() { commands.Clear(); }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        public bool hasError { get { return data == null; } }
        /// <summary>
        /// Only byte works as T in this stub, because the stored byte array is cast to T[], unlike
        /// Unity, which reinterprets the bytes as the requested type.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct
        { return new Unity.Collections.NativeArray<T>((T[])(object)data); }
    }

    public static class AsyncGPUReadback
    {
        private static List<Action> waiting = new List<Action>();

        /// <summary>Reads the texture now; the callback comes on a later frame (see Complete).</summary>
        public static void Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            // mipIndex and dstFormat are ignored in this stub, so the raw RGBA bytes are copied as
            // they are, unlike Unity, which converts them to the requested format.
            var request = new AsyncGPUReadbackRequest { data = (byte[])src.pixels.Clone() };
            waiting.Add(() => callback(request));
        }

        internal static void Complete()
        {
            var done = waiting;
            waiting = new List<Action>();
            foreach (var callback in done) { callback(); }
        }

        public static void WaitAllRequests() { Complete(); }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;
        internal NativeArray(T[] items) { this.items = items; }
        public T[] ToArray() { return (T[])items.Clone(); }
    }
}
