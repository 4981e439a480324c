// The start: a stand-in for the game with its mod loader. It loads each plug-in DLL named on the
// command line as the loader does (the type with BepInPlugin, a config file named after its GUID,
// Awake), spawns the local player and the game camera, runs frames in real time and takes typed
// commands. `-batchmode` starts it as a dedicated server, `-client` as a non-admin client,
// `-noreadback` as a GPU without async readback.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Plays the game and its mod loader for the plug-ins named on the command line: the constructor
/// sets the engine flags and, outside batch mode, the HUD, camera, player and config window; Load
/// adds each plug-in; Run takes queued console commands and steps one Frame about every thirtieth
/// of a second until Quit.
/// </summary>
public sealed class Host
{
    private const double FrameSeconds = 1.0 / 30;
    private readonly GameObject root = new GameObject();
    private int frame;
    public readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
    public bool Quitting { get; private set; }
    public ConfigurationManager Window { get; }

    /// <summary>The config files go to BepInEx/config under the game folder.</summary>
    public Host(string gameDirectory, bool batchMode = false, bool admin = true, bool asyncReadback = true)
    {
        BaseUnityPlugin.ConfigPath = Path.Combine(gameDirectory, "BepInEx", "config");
        Application.isBatchMode = batchMode;
        Application.isFocused = true;
        SystemInfo.supportsAsyncGPUReadback = asyncReadback;
        ConfigurationManagerAttributes.PlayerIsAdmin = admin;
        if (batchMode) { return; }
        MessageHud.instance = new MessageHud();
        var cameraObject = new GameObject();
        cameraObject.AddComponent(typeof(Camera));
        GameCamera.instance = (GameCamera)cameraObject.AddComponent(typeof(GameCamera));
        Player.m_localPlayer = new Player("Ragnar");
        Window = (ConfigurationManager)Register(typeof(ConfigurationManager));
    }

    public BaseUnityPlugin Load(string dll)
    {
        // Only the first type with BepInPlugin is loaded, and First throws when there is none,
        // whereas BepInEx loads every plug-in type it finds.
        Type type = Assembly.LoadFrom(dll).GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
            && t.IsDefined(typeof(BepInPlugin), false));
        return Register(type);
    }

    private BaseUnityPlugin Register(Type type)
    {
        var metadata = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false)[0];
        var info = new PluginInfo();
        Chainloader.PluginInfos[metadata.GUID] = info;
        // Only Instance is set here, while BepInEx also fills in the plug-in's metadata and
        // location.
        info.Instance = (BaseUnityPlugin)root.AddComponent(type);
        return info.Instance;
    }

    /// <summary>One frame: readbacks of earlier frames, Update, yield-null coroutines, rendering, OnGUI, end of frame.</summary>
    public void Frame()
    {
        frame++;
        AsyncGPUReadback.Complete();
        Action resume = MonoBehaviour.TakeWaiting(false);
        foreach (var behaviour in MonoBehaviour.all.ToArray()) { if (behaviour.enabled) { behaviour.Send("Update"); } }
        resume();
        if (!Application.isBatchMode)
        {
            foreach (var camera in Camera.all.ToArray()) { if (camera.isActiveAndEnabled) { camera.Render(frame); } }
            Screen.Compose(GameCamera.instance == null ? null : GameCamera.instance.GetComponent<Camera>());
            // OnGUI runs once per frame with no LateUpdate step before it, whereas Unity calls
            // OnGUI once per GUI event.
            foreach (var behaviour in MonoBehaviour.all.ToArray()) { if (behaviour.enabled) { behaviour.Send("OnGUI"); } }
            // Input that no control took ends with the frame.
            GUI.click = null;
            GUI.typed = null;
            if (GUI.drawnBox != GUI.shownBox && GUI.drawnBox != null) { Console.WriteLine("[Caixa] " + GUI.drawnBox.Replace("\n", " | ")); }
            GUI.shownBox = GUI.drawnBox;
            GUI.drawnBox = null;
        }
        MonoBehaviour.TakeWaiting(true)();
        Input.down.Clear();
    }

    /// <summary>Runs frames in real time, taking the queued commands before each one.</summary>
    public void Run(double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (!Quitting && clock.Elapsed.TotalSeconds < seconds)
        {
            double start = clock.Elapsed.TotalSeconds;
            string line;
            while (!Quitting && Commands.TryDequeue(out line)) { Command(line); }
            if (Quitting) { break; }
            Frame();
            double rest = FrameSeconds - (clock.Elapsed.TotalSeconds - start);
            if (rest > 0) { Thread.Sleep(TimeSpan.FromSeconds(rest)); }
        }
    }

    /// <summary>Commands separated by ';' act in the same frame.</summary>
    public void Command(string line)
    {
        foreach (string command in line.Split(';'))
        {
            string[] parts = command.Trim().Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (parts[0].ToLowerInvariant())
                {
                    case "": break;
                    case "key": Input.down.Add(argument.Length == 0 ? KeyCode.F8 : (KeyCode)Enum.Parse(typeof(KeyCode), argument, true)); break;
                    case "death": Player.m_localPlayer?.OnDeath(); break;
                    case "respawn": Player.m_localPlayer = new Player("Ragnar"); break;
                    case "focus": Application.isFocused = argument != "off"; break;
                    case "window": Window.DisplayingWindow = argument != "close"; break;
                    case "clipboard": GUIUtility.systemCopyBuffer = argument; break;
                    case "type": GUI.typed = argument; break;
                    case "click": GUI.click = argument; break;
                    case "rm": File.Delete(argument); break;
                    case "quit": Quit(); break;
                    default: Console.WriteLine("Comando desconhecido: " + command.Trim()); break;
                }
            }
            catch (Exception error) when (error is ArgumentException || error is IOException || error is UnauthorizedAccessException)
            {
                Console.WriteLine("Comando invalido: " + command.Trim() + " (" + error.Message + ")");
            }
        }
    }

    /// <summary>Quitting destroys every behaviour, as the engine does on exit.</summary>
    public void Quit()
    {
        Quitting = true;
        // Only OnDestroy is sent, whereas Unity first sends OnApplicationQuit and OnDisable.
        foreach (var behaviour in MonoBehaviour.all.ToArray()) { behaviour.Send("OnDestroy"); behaviour.destroyed = true; }
        MonoBehaviour.all.Clear();
        Camera.all.Clear();
        Chainloader.PluginInfos.Clear();
        MessageHud.instance = null;
        Player.m_localPlayer = null;
        GameCamera.instance = null;
    }

    public static void Main(string[] args)
    {
        var host = new Host(Directory.GetCurrentDirectory(), args.Contains("-batchmode"),
            !args.Contains("-client"), !args.Contains("-noreadback"));
        foreach (string dll in args.Where(a => !a.StartsWith("-"))) { host.Load(dll); }
        Console.WriteLine("Comandos: key [F8], death, respawn, focus on|off, window open|close, clipboard <texto>,"
            + " type <texto>, click <rotulo>, rm <arquivo>, wait <segundos>, quit; ';' junta comandos no mesmo quadro.");
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                double seconds;
                if (line.StartsWith("wait ") && double.TryParse(line.Substring(5), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out seconds))
                { Thread.Sleep(TimeSpan.FromSeconds(seconds)); }
                else { host.Commands.Enqueue(line); }
            }
        }) { IsBackground = true }.Start();
        host.Run(double.PositiveInfinity);
        Environment.Exit(0);
    }
}
