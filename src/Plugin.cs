/*
 * Keeps a rolling buffer of recent gameplay frames as JPEG bytes and, on a hotkey or on the local
 * player's death, hands a time window of them to GifExporter to build a GIF and optionally post it
 * to a Discord webhook. On a headless server it only binds the settings and reloads them when the
 * config file changes. On clients, Awake binds settings, patches Player.OnDeath and starts
 * CaptureLoop, which calls RequestFrame at the configured rate. Each frame goes through an
 * asynchronous GPU readback, a JPEG encode on the thread pool, and into the FrameRing under
 * captureGate. The generation counter is bumped whenever the buffer is cleared so that stale
 * in-flight frames are discarded, and messages raised on worker threads are queued and shown on
 * the main thread.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Jotunn.Utils;

namespace ValheimDiscordGifs
{
    [BepInPlugin(Id, "Discord GIFs", Version)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Patch)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "modder.valheim.discordclips";
        public const string Version = "0.3.2";
        private bool headless;
        private FileSystemWatcher configWatcher;
        /// <summary>
        /// Set to 1 by the file watcher's thread and consumed by Update on the main thread, where
        /// the actual reload happens.
        /// </summary>
        private int reloadRequested;
        /// <summary>
        /// Realtime deadline for a pending server reload; 0 means no reload is scheduled.
        /// </summary>
        private float reloadAt;
        /// <summary>
        /// Lets the static DeathHook patch reach the live plugin; it is cleared in OnDestroy only
        /// if it still points at this object.
        /// </summary>
        private static Plugin instance;
        private Harmony harmony;
        private ConfigEntry<bool> enabledCapture;
        private ConfigEntry<bool> captureOnDeath;
        private ConfigEntry<bool> flip;
        private ConfigEntry<bool> focusOnly;
        private ConfigEntry<bool> autoDownload;
        /// <summary>
        /// 1 while an encoder download task runs; it is taken with CompareExchange so that at most
        /// one download runs at a time.
        /// </summary>
        private int installing;
        /// <summary>
        /// Limits the automatic download from CaptureLoop to one per session; later attempts come
        /// only from the retry button in OnGUI.
        /// </summary>
        private bool installAttempted;
        private ConfigEntry<int> fps;
        private ConfigEntry<int> height;
        private ConfigEntry<int> memory;
        private ConfigEntry<int> jpeg;
        private ConfigEntry<float> maxMb;
        private ConfigEntry<float> cooldown;
        private ConfigEntry<string> webhook;
        private ConfigEntry<string> ffmpeg;
        private ConfigEntry<string> output;
        private ConfigEntry<string> webhookName;
        private ConfigEntry<string> deathMessage;
        private ConfigEntry<string> manualMessage;
        private ConfigEntry<string> manualName;
        private ConfigEntry<string> deathName;
        private ConfigEntry<string> manualAvatar;
        private ConfigEntry<string> deathAvatar;
        private ConfigEntry<string> manualFooter;
        private ConfigEntry<string> deathFooter;
        private ConfigEntry<KeyboardShortcut> hotkey;
        private ConfigEntry<bool> hideHud;
        private ConfigEntry<float> beforeDeath;
        private ConfigEntry<float> afterDeath;
        private ConfigEntry<string> manualWebhook;
        private ConfigEntry<int> timeout;
        /// <summary>
        /// Clock time of the next retention sweep; starting at 0 makes the first client Update run
        /// a sweep at once.
        /// </summary>
        private double nextCleanup;
        /// <summary>
        /// 1 while a retention sweep runs on the thread pool; it is guarded with CompareExchange
        /// like installing.
        /// </summary>
        private int cleaning;
        private Camera cleanCamera;
        private CommandBuffer cleanBuffer;
        /// <summary>
        /// HideHUD value seen by the previous RequestFrame; a change clears the buffer so frames
        /// with and without the HUD are never mixed in one clip.
        /// </summary>
        private bool lastClean;
        /// <summary>
        /// Set by OnCameraRendered when the game camera has actually rendered with the capture
        /// command buffer attached.
        /// </summary>
        private bool cleanRendered;
        /// <summary>
        /// Clock bounds of the death clip, fixed when the death is detected, and read by Capture
        /// for the buffer check and the export window.
        /// </summary>
        private double deathStart;
        private double deathStop;
        private string deathPlayer;
        private RenderTexture screen;
        private RenderTexture scaled;
        /// <summary>
        /// 1 while a frame readback or its JPEG encode is in flight; CaptureLoop requests no new
        /// frame until it drops back to 0.
        /// </summary>
        private int pending;
        private int exporting;
        /// <summary>
        /// Bumped under captureGate each time the ring is cleared; callbacks and coroutines compare
        /// the value they captured earlier to drop results from before the clear.
        /// </summary>
        private int generation;
        private bool recording;
        private bool closed;
        private bool warnedMissing;
        private bool deathPending;
        private double nextFrame;
        private string directory;
        private readonly FrameRing ring = new FrameRing();
        private readonly object captureGate = new object();
        private readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Written from the download task and read by OnGUI each GUI pass; a non-empty value keeps
        /// the status box on screen.
        /// </summary>
        private volatile string codecStatus = "";
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Starts far in the past so the first clip always passes the cooldown check, whose largest
        /// allowed setting is 120 seconds.
        /// </summary>
        private double lastTrigger = -1000;

        /// <summary>
        /// Runs before any Bind call so the entries read the rewritten file. The .bak copy is made
        /// only if none exists, which keeps the first pre-migration file across later runs. Nothing
        /// is written when cleaning leaves the text unchanged.
        /// </summary>
        private void MigrateConfiguration()
        {
            string path = Config.ConfigFilePath;
            if (!File.Exists(path)) { return; }
            string original = File.ReadAllText(path);
            string cleaned = ConfigMigration.UnifyQuality(ConfigMigration.Clean(original));
            if (cleaned == original) { return; }
            string backup = path + ".before-unified-gif.bak";
            if (!File.Exists(backup)) { File.Copy(path, backup); }
            File.WriteAllText(path, cleaned);
            Config.Reload();
        }

        /// <summary>
        /// Convenience overload that wraps a plain description string; every setting passes through
        /// the full overload below.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description)
        {
            return Bind(section, key, value, new ConfigDescription(description));
        }

        private ConfigEntry<T> Bind<T>(
            string section, string key, T value, ConfigDescription description)
        {
            // The key's index in this array is both its display order and its index into names, so
            // the two arrays must stay the same length (29) and in the same order. For example,
            // HideHUD is at index 24 and takes the display name at index 24. An unlisted key gets
            // Order -1 and its raw key as its name.
            string[] order =
            {
                "Enabled","CaptureOnDeath","CaptureKey","FramesPerSecond","CaptureHeight",
                "BufferJpegQuality","BufferMemoryMB","FlipVertically","OnlyWhenFocused",
                "WebhookUrl","MaxUploadMB","CooldownSeconds","FfmpegPath",
                "AutoDownloadEncoder","ClipsDirectory","WebhookName","DeathMessage",
                "ManualMessage","ManualName","DeathName","ManualAvatarUrl",
                "DeathAvatarUrl","ManualFooter","DeathFooter","HideHUD",
                "SecondsBeforeDeath","SecondsAfterDeath","ManualWebhookUrl",
                "TimeoutSeconds"
            };
            string[] names =
            {
                "Ativar captura","Capturar ao morrer","Tecla para salvar GIF",
                "FPS do GIF","Resolucao do GIF (altura)","Qualidade do buffer",
                "Memoria do buffer (MB)","Inverter imagem verticalmente",
                "Capturar apenas com jogo em foco","Webhook do Discord",
                "Tamanho maximo do GIF (MB)","Intervalo entre GIFs (segundos)",
                "Caminho do FFmpeg","Baixar FFmpeg automaticamente",
                "Pasta dos GIFs","Nome do remetente","Mensagem ao morrer",
                "Mensagem da captura manual","Nome do remetente (manual)",
                "Nome do remetente (morte)","Foto/avatar (manual)",
                "Foto/avatar (morte)","Rodape (manual)","Rodape (morte)",
                "Capturar sem HUD","Segundos antes da morte",
                "Segundos apos a morte","Webhook manual (opcional)",
                "Tempo limite de envio (segundos)"
            };

            int visualOrder = Array.IndexOf(order, key);
            // One flag drives both the admin-only lock in the configuration UI and the ownership
            // suffix that is appended to the description.
            bool sync = ServerConfigPolicy.IsSynced(key);
            var attributes = new ConfigurationManagerAttributes
            {
                DispName = visualOrder < 0 ? key : names[visualOrder],
                Order = visualOrder,
                ShowRangeAsPercent = false,
                IsAdminOnly = sync,
                IsAdvanced = key == "BufferJpegQuality" || key == "BufferMemoryMB" || key == "FfmpegPath"
            };
            // Both webhook settings use the masked drawer, so the URL is not shown in plain text
            // in the settings window.
            if (key == "WebhookUrl" || key == "ManualWebhookUrl")
            {
                attributes.CustomDrawer = DrawWebhook;
            }

            string ownership = sync ?
                " [Sincronizado pelo servidor; editavel por administradores.]"
                : " [Configuracao local deste jogador.]";
            // The ownership suffix is appended to the caller's description, while acceptable
            // values carry over unchanged and the attributes object is attached as the tag.
            return Config.Bind(section, key, value, new ConfigDescription(
                description.Description + ownership, description.AcceptableValues, attributes));
        }

        /// <summary>
        /// Custom drawer for the webhook fields. It masks the text, offers a paste button, and
        /// disables the controls when the attributes say the entry is locked for this user.
        /// GUI.enabled is restored in finally so that later controls are not left disabled when
        /// drawing throws.
        /// </summary>
        private void DrawWebhook(ConfigEntryBase entry)
        {
            var attributes = Array.Find(entry.Description.Tags, tag => tag is ConfigurationManagerAttributes)
                as ConfigurationManagerAttributes;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && (attributes == null || attributes.IsUnlocked);
            try
            {
                string current = (string)entry.BoxedValue;
                string edited = GUILayout.PasswordField(current, '*', GUILayout.MinWidth(180));
                if (edited != current) { entry.BoxedValue = edited; }
                if (GUILayout.Button("Colar", GUILayout.Width(60)))
                {
                    string clipboard = (GUIUtility.systemCopyBuffer ?? "").Trim();
                    try
                    {
                        // GifMath.Webhook is used only as a validator: an ArgumentException skips
                        // the assignment and shows a message. An empty clipboard skips validation
                        // and clears the stored value.
                        if (clipboard.Length > 0) { GifMath.Webhook(clipboard); }
                        entry.BoxedValue = clipboard;
                    }
                    catch (ArgumentException)
                    {
                        Notify("Link invalido. Copie o webhook do canal do Discord.");
                    }
                }
            }
            finally { GUI.enabled = wasEnabled; }
        }

        /// <summary>
        /// Reads DisplayingWindow by reflection from the configuration manager plugin found by its
        /// id. It returns false if the plugin, its instance or the property is missing. Recording
        /// and the hotkey pause while the window is open.
        /// </summary>
        private static bool ConfigurationOpen()
        {
            PluginInfo manager;
            if (!Chainloader.PluginInfos.TryGetValue("shudnal.ConfigurationManager", out manager) || manager.Instance == null)
            {
                return false;
            }
            PropertyInfo property = manager.Instance.GetType().GetProperty(
                "DisplayingWindow", BindingFlags.Public | BindingFlags.Instance);
            return property != null && property.GetValue(manager.Instance, null) is bool open && open;
        }

        private void Awake()
        {
            // Set first so the death patch can reach this instance as soon as patches are applied.
            instance = this;
            // Batch mode or a null graphics device marks a dedicated server: nothing can be
            // rendered there, so only the settings are kept.
            headless = Application.isBatchMode
                || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            // Base folder for the relative FfmpegPath and ClipsDirectory values and for the
            // encoder download.
            directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            MigrateConfiguration();
            enabledCapture = Bind("01 - Geral", "Enabled", true,
                "Ativa a captura durante a partida.");
            captureOnDeath = Bind("01 - Geral", "CaptureOnDeath", true,
                "Gera um GIF antes e depois da morte. Padrao: 2 segundos antes e 2 depois.");
            hotkey = Bind("01 - Geral", "CaptureKey",
                new KeyboardShortcut(KeyCode.F8), "Salva e envia os segundos anteriores.");
            fps = Bind("02 - GIF", "FramesPerSecond", 10,
                new ConfigDescription("FPS unicos para capturar, salvar no PC e enviar ao Discord. Mais FPS exigem mais recursos e aumentam o arquivo.",
                    new AcceptableValueRange<int>(10, 30)));
            height = Bind("02 - GIF", "CaptureHeight", 480,
                new ConfigDescription("Resolucao unica para capturar, salvar no PC e enviar ao Discord. Escolha 480p, 720p ou 1080p; preserva toda a imagem e sua proporcao. O GIF pode ser reduzido apenas para respeitar o limite de tamanho.",
                    new AcceptableValueList<int>(480, 720, 1080)));
            jpeg = Bind("02 - GIF", "BufferJpegQuality", 95,
                new ConfigDescription("Qualidade dos quadros temporarios.",
                    new AcceptableValueRange<int>(60, 100)));
            memory = Bind("02 - GIF", "BufferMemoryMB", 192,
                new ConfigDescription("Limite dos JPEG no buffer; exportacao pode usar memoria adicional.",
                    new AcceptableValueRange<int>(32, 512)));
            flip = Bind("02 - GIF", "FlipVertically", true,
                "Correcao de orientacao para o renderizador deste PC. Desative se necessario em outro renderizador.");
            focusOnly = Bind("02 - GIF", "OnlyWhenFocused", true,
                "Pausa e limpa o buffer ao alternar para outro aplicativo.");
            webhook = Bind("03 - Discord", "WebhookUrl", "",
                "Webhook do canal. Vazio salva apenas no PC. Nao compartilhe este valor.");
            webhookName = Bind("03 - Discord", "WebhookName", "Valheim GIFs",
                "Nome exibido nas mensagens enviadas pelo mod. Maximo de 80 caracteres.");
            deathMessage = Bind("03 - Discord", "DeathMessage",
                "{player} foi para Valhalla! Ultimos momentos registrados...",
                "Mensagem para morte. Use {player} para o nome em negrito. Separe frases por ponto e virgula para sortear.");
            manualMessage = Bind("03 - Discord", "ManualMessage",
                "{player} registrou esta aventura!",
                "Mensagem para captura por tecla. Use {player} para inserir o nome do jogador.");
            manualName = Bind("05 - Discord manual", "ManualName", "",
                "Nome para capturas manuais. Vazio usa Nome do remetente do grupo Discord.");
            manualAvatar = Bind("05 - Discord manual", "ManualAvatarUrl", "",
                "URL HTTP/HTTPS direta de uma imagem. Vazio usa o avatar do webhook.");
            manualFooter = Bind("05 - Discord manual", "ManualFooter", "",
                "Rodape opcional abaixo do GIF. Use {player} para o nome do jogador; o rodape nao aceita negrito.");
            deathName = Bind("06 - Discord morte", "DeathName", "",
                "Nome para registros de morte. Vazio usa Nome do remetente do grupo Discord.");
            deathAvatar = Bind("06 - Discord morte", "DeathAvatarUrl", "",
                "URL HTTP/HTTPS direta de uma imagem. Vazio usa o avatar do webhook.");
            deathFooter = Bind("06 - Discord morte", "DeathFooter", "",
                "Rodape opcional abaixo do GIF. Use {player} para o nome do jogador; o rodape nao aceita negrito.");
            maxMb = Bind("03 - Discord", "MaxUploadMB", 20f,
                new ConfigDescription("Limite em MB decimais. Ajuste ao limite do canal; nao e detectado automaticamente.",
                    new AcceptableValueRange<float>(1f, 100f)));
            cooldown = Bind("03 - Discord", "CooldownSeconds", 15f,
                new ConfigDescription("Intervalo minimo entre clipes; apenas uma exportacao por vez.",
                    new AcceptableValueRange<float>(3f, 120f)));
            ffmpeg = Bind("04 - Arquivos", "FfmpegPath", "ffmpeg.exe",
                "Caminho absoluto ou relativo a pasta deste mod.");
            autoDownload = Bind("04 - Arquivos", "AutoDownloadEncoder", true,
                "Baixa o FFmpeg automaticamente uma vez, quando ausente. Requer internet.");
            output = Bind("04 - Arquivos", "ClipsDirectory", "clips",
                "Pasta de clipes, relativa ao mod ou absoluta. GIFs gerados pelo mod sao apagados apos 30 minutos; limpeza ao abrir o jogo e a cada minuto enquanto ele estiver aberto.");
            hideHud = Bind("02 - GIF", "HideHUD", true,
                "Captura a camera antes da interface, sem esconder o HUD da tela. Desative se houver incompatibilidade grafica. Elementos desenhados no mundo podem continuar aparecendo.");
            beforeDeath = Bind("02 - GIF", "SecondsBeforeDeath", 2f,
                new ConfigDescription("Segundos anteriores a morte. Captura manual usa a soma dos dois tempos.",
                    new AcceptableValueRange<float>(1f, 15f)));
            afterDeath = Bind("02 - GIF", "SecondsAfterDeath", 2f,
                new ConfigDescription("Segundos posteriores a morte; padrao 2.",
                    new AcceptableValueRange<float>(0f, 10f)));
            manualWebhook = Bind("05 - Discord manual", "ManualWebhookUrl", "",
                "Webhook opcional para capturas manuais. Vazio usa o webhook principal.");
            timeout = Bind("03 - Discord", "TimeoutSeconds", 90,
                new ConfigDescription("Tempo limite de envio ao Discord.",
                    new AcceptableValueRange<int>(5, 600)));

            // The server returns before the camera hook, the Harmony patches and the capture loop
            // are set up, so OnDestroy skips GPU cleanup when headless.
            if (headless)
            {
                WatchServerConfiguration();
                Logger.LogInfo("Discord GIFs " + Version + ": configuracoes do servidor prontas; captura executada pelos clientes.");
                return;
            }

            Camera.onPostRender += OnCameraRendered;
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
            // The whole frame path depends on AsyncGPUReadback, so without it the component
            // disables itself instead of capturing.
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                Notify("GPU/renderizador sem captura assincrona. Mod desativado nesta sessao.");
                // Update no longer runs once disabled, so the message is shown here.
                ShowMessages();
                enabled = false;
                return;
            }
            StartCoroutine(CaptureLoop());
            Logger.LogInfo("Discord GIFs " + Version + " experimental. GIF de alta qualidade, captura sem HUD, sem audio.");
        }

        /// <summary>
        /// Relative paths are taken from the mod folder, so "clips" resolves to the mod folder's
        /// clips subfolder. Path.GetFullPath can throw on malformed input, which is why callers
        /// wrap this call.
        /// </summary>
        private string Resolve(string path)
        {
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(directory, path));
        }

        /// <summary>
        /// Safe to call from any thread because it only enqueues; ShowMessages drains the queue on
        /// the main thread. Messages raised after shutdown are dropped.
        /// </summary>
        private void Notify(string message)
        {
            if (!closed) { messages.Enqueue(message); }
        }

        private void StartCodecInstall()
        {
            // Returns at once if another download holds the flag; the flag is released in the
            // task's finally even when the download fails.
            if (Interlocked.CompareExchange(ref installing, 1, 0) != 0) { return; }
            installAttempted = true;
            codecStatus = "Baixando componente de GIF automaticamente...";
            Notify(codecStatus);
            // The download runs off the main thread and reports progress only through codecStatus,
            // which OnGUI shows. It stops early if the lifetime token is cancelled at shutdown.
            Task.Run(async () =>
            {
                try
                {
                    using (var client = new System.Net.Http.HttpClient
                    { Timeout = TimeSpan.FromMinutes(15) })
                    {
                        await CodecInstaller.Install(client, directory,
                            text => { codecStatus = text; }, lifetime.Token);
                    }
                    // Clearing the status hides the OnGUI box. On failure the status stays set, so
                    // the box and its retry button remain visible.
                    codecStatus = "";
                    Notify("Codificador pronto. Entre no mundo e aguarde 5 segundos antes de apertar F8.");
                }
                catch (OperationCanceledException) { codecStatus = "Download interrompido. Tente novamente."; }
                catch (Exception error)
                {
                    codecStatus = "Falha ao baixar codificador (" + error.GetType().Name + "). Confira a internet e tente novamente.";
                    Notify(codecStatus);
                }
                finally { Interlocked.Exchange(ref installing, 0); }
            });
        }

        /// <summary>
        /// Draws the download status box while codecStatus is non-empty. The retry button appears
        /// only while no download is running.
        /// </summary>
        private void OnGUI()
        {
            if (string.IsNullOrEmpty(codecStatus)) { return; }
            GUI.Box(new Rect(12, 12, Math.Min(650, Screen.width - 24), 88), "Discord GIFs\n" + codecStatus);
            if (Volatile.Read(ref installing) == 0
                && GUI.Button(new Rect(24, 64, 180, 26), "Tentar download novamente"))
            { StartCodecInstall(); }
        }

        private void Update()
        {
            // The server only processes config reloads. Each watcher event pushes the deadline to
            // 1 second later, so a burst of writes at 10.0 and 10.4 seconds gives a single reload
            // at about 11.4.
            if (headless)
            {
                if (Interlocked.Exchange(ref reloadRequested, 0) != 0)
                {
                    reloadAt = Time.realtimeSinceStartup + 1f;
                }
                if (reloadAt > 0 && Time.realtimeSinceStartup >= reloadAt)
                {
                    reloadAt = 0;
                    // Saving on set is turned off for the reload so that applying the reloaded
                    // values does not write back the file the watcher observes. The previous
                    // setting is restored in finally.
                    bool save = Config.SaveOnConfigSet;
                    try
                    {
                        Config.SaveOnConfigSet = false;
                        Config.Reload();
                        Logger.LogInfo("Configuracoes do Discord GIFs recarregadas no servidor.");
                    }
                    catch (Exception error)
                    {
                        Logger.LogWarning("Falha ao recarregar configuracoes (" + error.GetType().Name + ").");
                    }
                    finally { Config.SaveOnConfigSet = save; }
                }
                return;
            }

            // Starts a retention sweep about once a minute of Clock time; the sweep itself runs on
            // the thread pool.
            if (!closed && Clock() >= nextCleanup)
            {
                nextCleanup = Clock() + 60;
                StartGifCleanup();
            }

            ShowMessages();
            // The hotkey works only while frames are being buffered and the settings window is
            // closed, so key presses made while editing settings do not start clips.
            if (recording && !ConfigurationOpen() && hotkey.Value.IsDown()) { SafeCapture("tecla"); }
        }

        /// <summary>
        /// Drains the queue on the main thread, logging each message. It also shows each one on the
        /// HUD when MessageHud exists, which is not the case outside a world.
        /// </summary>
        private void ShowMessages()
        {
            string message;
            while (messages.TryDequeue(out message))
            {
                Logger.LogInfo(message);
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message, 0, null,
                        false, true);
                }
            }
        }

        private void StartGifCleanup()
        {
            string folder;
            // An invalid folder setting only skips this sweep; Update tries again a minute later.
            try { folder = Resolve(output.Value); }
            catch
            {
                Logger.LogWarning("Pasta dos GIFs invalida; limpeza adiada.");
                return;
            }
            // The path is resolved before the flag is taken, so an early return here never leaves
            // cleaning stuck at 1.
            if (Interlocked.CompareExchange(ref cleaning, 1, 0) != 0) { return; }
            Task.Run(() =>
            {
                try
                {
                    // Runs with the current UTC time and the lifetime token, so shutdown cancels
                    // the sweep quietly through the OperationCanceledException handler.
                    int removed = GifRetention.DeleteExpired(folder, DateTime.UtcNow, lifetime.Token);
                    if (removed > 0)
                    {
                        Notify("Limpeza: " + removed + " GIF(s) com pelo menos 30 minutos removido(s).");
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception error)
                {
                    Notify("Limpeza de GIFs adiada (" + error.GetType().Name + ").");
                }
                finally { Interlocked.Exchange(ref cleaning, 0); }
            });
        }

        /// <summary>
        /// Watches only the config file itself. Its events arrive on a watcher thread and only set
        /// reloadRequested, leaving Config.Reload to Update on the main thread.
        /// </summary>
        private void WatchServerConfiguration()
        {
            try
            {
                configWatcher = new FileSystemWatcher(
                    Path.GetDirectoryName(Config.ConfigFilePath),
                    Path.GetFileName(Config.ConfigFilePath));
                configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                    | NotifyFilters.Size;
                configWatcher.Changed += OnServerConfigChanged;
                configWatcher.Created += OnServerConfigChanged;
                configWatcher.Renamed += OnServerConfigChanged;
                configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception error)
            {
                // A watcher that was created but failed to start is disposed, so OnDestroy never
                // sees a half-initialised one.
                if (configWatcher != null) { configWatcher.Dispose(); configWatcher = null; }
                Logger.LogWarning("Recarga automatica indisponivel (" + error.GetType().Name
                    + "). Reinicie o servidor apos editar o arquivo.");
            }
        }

        private void OnServerConfigChanged(object sender, FileSystemEventArgs args)
        {
            Interlocked.Exchange(ref reloadRequested, 1);
        }

        /// <summary>
        /// Runs once per frame after rendering (WaitForEndOfFrame), when the screen contents can be
        /// copied. Each pass decides whether recording should continue, then requests at most one
        /// frame per 1/fps seconds.
        /// </summary>
        private IEnumerator CaptureLoop()
        {
            var end = new WaitForEndOfFrame();
            while (!closed)
            {
                yield return end;
                // While the local player is dead, recording continues only if a death clip is
                // waiting for its after-death frames. This lets CaptureAfterDeath collect frames
                // past the moment of death.
                bool shouldRecord = enabledCapture.Value && !ConfigurationOpen()
                    && Player.m_localPlayer != null
                    && (!focusOnly.Value || Application.isFocused)
                    && (Player.m_localPlayer.IsDead() ? deathPending : true);

                string ffmpegPath = "";
                bool available = false;
                // The encoder path is checked on every pass, so a file placed later is picked up
                // without a restart. A path that fails to resolve counts as missing.
                try { ffmpegPath = Resolve(ffmpeg.Value); available = File.Exists(ffmpegPath); }
                catch { }
                if (!available)
                {
                    shouldRecord = false;
                    bool automaticCodec = string.Equals(ffmpeg.Value, "ffmpeg.exe",
                        StringComparison.OrdinalIgnoreCase);
                    // The automatic download is tried only for the default "ffmpeg.exe" value and
                    // only once per session. A custom path, or disabled auto-download, gives a
                    // single warning instead.
                    if (enabledCapture.Value && autoDownload.Value && automaticCodec && !installAttempted)
                    {
                        StartCodecInstall();
                    }
                    else if (!autoDownload.Value || !automaticCodec)
                    {
                        if (!warnedMissing)
                        {
                            warnedMissing = true;
                            Notify("Codificador ausente. Ative AutoDownloadEncoder e use FfmpegPath = ffmpeg.exe para baixar automaticamente.");
                        }
                    }
                }

                // Stopping also clears the ring and bumps generation, so the buffer never contains
                // a gap from a pause.
                if (!shouldRecord) { if (recording) { StopRecording(); } continue; }
                if (!recording)
                {
                    recording = true;
                    // Resetting nextFrame makes the first frame after a restart be requested at
                    // once.
                    nextFrame = 0;
                }
                double now = Clock();
                // Only one frame is in flight at a time, so if readback plus encoding takes longer
                // than 1/fps the real frame rate falls below the setting.
                if (now < nextFrame || Volatile.Read(ref pending) != 0) { continue; }
                // For example, at 10 fps the next request is allowed 0.1 seconds later.
                nextFrame = now + 1.0 / fps.Value;
                try { RequestFrame(now); }
                catch (Exception error)
                {
                    Notify("Captura interrompida (" + error.GetType().Name + ").");
                    // A failure to request a frame turns the Enabled setting off, which persists,
                    // so the loop does not fail again on every frame.
                    enabledCapture.Value = false;
                    StopRecording();
                }
            }
        }

        private void RequestFrame(double now)
        {
            // Height is the setting capped at the screen height and rounded down to an even
            // number, at least 2. Width keeps the aspect ratio and is also made even. For example,
            // 1366x768 at 480 gives h = 480 and w = 853, rounded down to 852.
            int h = Math.Max(2, Math.Min(height.Value, Screen.height) / 2 * 2);
            int w = Math.Max(2, (int)((double)Screen.width * h / Math.Max(1, Screen.height)) / 2 * 2);
            // A change in screen or target size recreates both textures and clears the buffer,
            // since frames of different sizes cannot share one clip.
            if (screen == null || screen.width != Screen.width || screen.height != Screen.height
                || scaled.width != w || scaled.height != h)
            {
                FreeTextures();
                lock (captureGate) { ring.Clear(); generation++; }
                screen = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
                scaled = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
                screen.Create(); scaled.Create();
                Logger.LogInfo("Captura: tela " + Screen.width + "x" + Screen.height
                    + "; quadro completo reduzido para " + w + "x" + h + ".");
            }
            if (lastClean != hideHud.Value)
            {
                lock (captureGate) { ring.Clear(); generation++; }
                lastClean = hideHud.Value;
            }
            // The HUD-free path copies the camera target after the camera has rendered but before
            // the UI is drawn. The copy is read one frame later in ReadCleanFrame, and pending is
            // set so that CaptureLoop waits for it.
            if (hideHud.Value)
            {
                // Returning without setting pending simply skips this frame; CaptureLoop has
                // already moved nextFrame forward and tries again later.
                if (GameCamera.instance == null) { return; }
                cleanCamera = GameCamera.instance.GetComponent<Camera>();
                if (cleanCamera == null || !cleanCamera.isActiveAndEnabled) { return; }
                cleanRendered = false;
                cleanBuffer = new CommandBuffer { name = "Discord GIFs - camera capture" };
                cleanBuffer.Blit(BuiltinRenderTextureType.CameraTarget, screen);
                // After the blit, the render target and viewport are set back to the camera's own,
                // so the rest of the frame draws where it did before.
                cleanBuffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                cleanBuffer.SetViewport(cleanCamera.pixelRect);
                cleanCamera.AddCommandBuffer(CameraEvent.AfterEverything, cleanBuffer);
                Interlocked.Exchange(ref pending, 1);
                StartCoroutine(ReadCleanFrame(w, h, generation));
                return;
            }
            // Without HideHUD the full screenshot, UI included, is copied and then scaled down
            // into the smaller texture.
            ScreenCapture.CaptureScreenshotIntoRenderTexture(screen);
            Graphics.Blit(screen, scaled);
            ReadFrame(now, w, h);
        }

        /// <summary>
        /// Waits for the end of the frame so the command buffer has had a chance to run.
        /// cleanRendered confirms that the camera actually rendered. The buffer is detached before
        /// any check so it never runs a second time, and the frame is dropped if the buffer was
        /// cleared meanwhile.
        /// </summary>
        private IEnumerator ReadCleanFrame(int w, int h, int epoch)
        {
            yield return new WaitForEndOfFrame();
            bool rendered = cleanRendered;
            DetachCleanCapture();
            if (closed || epoch != generation || !rendered)
            {
                Interlocked.Exchange(ref pending, 0);
                yield break;
            }
            try
            {
                Graphics.Blit(screen, scaled);
                ReadFrame(Clock(), w, h);
            }
            catch (Exception error)
            {
                Interlocked.Exchange(ref pending, 0);
                Notify("Falha na captura sem HUD (" + error.GetType().Name
                    + "). Desative HideHUD para usar captura de tela.");
            }
        }

        /// <summary>
        /// Camera.onPostRender fires for every camera. Only the camera carrying the capture buffer,
        /// and only while that buffer is attached, marks the copy as done.
        /// </summary>
        private void OnCameraRendered(Camera camera)
        {
            if (cleanBuffer != null && camera == cleanCamera) { cleanRendered = true; }
        }

        /// <summary>
        /// Safe to call repeatedly. It removes the buffer from the camera it was added to and
        /// forgets both, so the next RequestFrame starts clean.
        /// </summary>
        private void DetachCleanCapture()
        {
            if (cleanBuffer == null) { return; }
            if (cleanCamera != null)
            {
                cleanCamera.RemoveCommandBuffer(CameraEvent.AfterEverything, cleanBuffer);
            }
            cleanBuffer.Dispose();
            cleanBuffer = null;
            cleanCamera = null;
        }

        /// <summary>
        /// Monotonic seconds from Stopwatch, independent of the game's time scale. It is used for
        /// frame timestamps, the frame rate, the cooldown, death windows and cleanup.
        /// </summary>
        private static double Clock()
        { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; }

        /// <summary>
        /// Settings and the current generation are read on the main thread before any asynchronous
        /// work. The memory cap uses decimal megabytes, so 192 becomes 192,000,000 bytes. Frames
        /// are kept for the clip length plus 1 s, plus 0.3 s in the ring call, which gives 5.3 s
        /// with the 2 + 2 defaults.
        /// </summary>
        private void ReadFrame(double now, int w, int h)
        {
            int epoch = generation;
            int quality = jpeg.Value;
            long limit = memory.Value * 1000000L;
            double retain = beforeDeath.Value + afterDeath.Value + 1.0;
            Interlocked.Exchange(ref pending, 1);
            try
            {
                AsyncGPUReadback.Request(scaled, 0, TextureFormat.RGBA32,
                    request =>
                {
                    // A readback that finishes after shutdown, after a GPU error or after a buffer
                    // clear releases the pending flag and is dropped.
                    if (closed || request.hasError || epoch != generation)
                    {
                        Interlocked.Exchange(ref pending, 0);
                        if (request.hasError) { Notify("Falha na leitura de um quadro da GPU."); }
                        return;
                    }
                    byte[] pixels;
                    // The readback data is copied to a managed array because the encode runs later
                    // on another thread.
                    try { pixels = request.GetData<byte>().ToArray(); }
                    catch { Interlocked.Exchange(ref pending, 0); return; }
                    Task.Run(() =>
                    {
                        try
                        {
                            byte[] jpg = ImageConversion.EncodeArrayToJPG(
                                pixels, GraphicsFormat.R8G8B8A8_UNorm, (uint)w, (uint)h,
                                0, quality);
                            // The generation is checked again under the lock because the buffer
                            // may have been cleared while the JPEG was being encoded.
                            lock (captureGate)
                            {
                                if (!closed && epoch == generation)
                                {
                                    ring.Add(new GifFrame { Time = now, Jpeg = jpg, Width = w, Height = h },
                                        retain + 0.3, limit);
                                }
                            }
                        }
                        catch (Exception error)
                        {
                            Notify("Falha ao comprimir quadro (" + error.GetType().Name + ").");
                        }
                        finally { Interlocked.Exchange(ref pending, 0); }
                    });
                });
            }
            catch { Interlocked.Exchange(ref pending, 0); throw; }
        }

        /// <summary>
        /// Wraps Capture so that errors such as a malformed path in Resolve become an on-screen
        /// message instead of escaping from Update or the death coroutine.
        /// </summary>
        private void SafeCapture(string reason)
        {
            try { Capture(reason); }
            catch (Exception error)
            {
                Notify("Nao foi possivel iniciar o clipe (" + error.GetType().Name + "). Confira os caminhos da configuracao.");
            }
        }

        private void Capture(string reason)
        {
            if (closed || !recording || !enabledCapture.Value || (!Application.isFocused && focusOnly.Value)) { return; }
            // A manual clip is refused while a death clip is still gathering its after-death
            // frames; the death clip takes priority.
            if (deathPending && reason != "morte")
            {
                Notify("Aguardando a animacao da morte para finalizar o GIF.");
                return;
            }
            if (reason == "morte" && !captureOnDeath.Value) { return; }
            // Only one export runs at a time; the flag is released in the export task's finally.
            if (Volatile.Read(ref exporting) != 0)
            {
                Notify("Um clipe ainda esta sendo processado."); return;
            }
            double now = Clock();
            // The cooldown runs from the last accepted trigger; for example, with 15 s, a press at
            // 110 after a clip at 100 is refused.
            if (now - lastTrigger < cooldown.Value)
            {
                Notify("Aguarde o intervalo entre clipes."); return;
            }
            GifFrame[] frames = ring.Snapshot();
            // The buffer must hold at least 2 frames, its newest frame must be at most 0.6 s old,
            // and its oldest frame must reach back to the window start. For a manual clip with the
            // 2 + 2 defaults and a newest frame at 100.0, the oldest must be at or before 96.0.
            // For a death clip it must be at or before deathStart.
            if (frames.Length < 2 || now - frames[frames.Length - 1].Time > 0.6
                || frames[0].Time > (reason == "morte" ? deathStart
                    : frames[frames.Length - 1].Time - beforeDeath.Value - afterDeath.Value))
            {
                Notify("Buffer incompleto. Aguarde " + (beforeDeath.Value + afterDeath.Value)
                    + " segundos de jogo em primeiro plano; reduza qualidade se persistir.");
                return;
            }
            // Death clips use the fixed window recorded at death. Manual clips end at the newest
            // frame and span the sum of both duration settings.
            double end = reason == "morte" ? deathStop : frames[frames.Length - 1].Time;
            double duration = reason == "morte" ? deathStop - deathStart
                : beforeDeath.Value + afterDeath.Value;
            var job = new GifExportJob
            {
                Frames = frames, Start = end - duration,
                Duration = duration,
                TimeoutSeconds = timeout.Value, Fps = fps.Value, Flip = flip.Value,
                Limit = (long)(maxMb.Value * 1000000f),
                Ffmpeg = Resolve(ffmpeg.Value), OutputDirectory = Resolve(output.Value),
                Webhook = reason == "morte" ? webhook.Value
                    : DiscordUpload.SelectName(manualWebhook.Value, webhook.Value),
                Player = reason == "morte" ? deathPlayer : Player.m_localPlayer.GetPlayerName(),
                Reason = reason,
                WebhookName = DiscordUpload.SelectName(reason == "morte" ? deathName.Value
                    : manualName.Value, webhookName.Value),
                AvatarUrl = reason == "morte" ? deathAvatar.Value : manualAvatar.Value,
                Footer = reason == "morte" ? deathFooter.Value : manualFooter.Value,
                MessageTemplate = reason == "morte"
                    ? DiscordUpload.SelectMessage(deathMessage.Value, random.Next())
                    : manualMessage.Value
            };
            // The cooldown starts only once a job is actually created; refused attempts do not
            // restart it.
            lastTrigger = now;
            Interlocked.Exchange(ref exporting, 1);
            Task.Run(async () =>
            {
                try { await GifExporter.Run(job, Notify, lifetime.Token); }
                finally { Interlocked.Exchange(ref exporting, 0); }
            });
        }

        /// <summary>
        /// Bumping generation under the lock invalidates in-flight frames and also ends any running
        /// CaptureAfterDeath, which compares its saved generation.
        /// </summary>
        private void StopRecording()
        {
            recording = false;
            lock (captureGate) { generation++; ring.Clear(); }
        }

        private void FreeTextures()
        {
            // The command buffer refers to the screen texture, so it is detached before the
            // textures are released.
            DetachCleanCapture();
            if (screen != null) { screen.Release(); Destroy(screen); screen = null; }
            if (scaled != null) { scaled.Release(); Destroy(scaled); scaled = null; }
        }

        private void OnDestroy()
        {
            // closed is set first so that Notify, the readback callbacks and the coroutines stop
            // doing work. Cancelling the token then stops downloads, sweeps and exports.
            closed = true;
            lifetime.Cancel();
            StopRecording();
            if (configWatcher != null) { configWatcher.Dispose(); configWatcher = null; }
            Camera.onPostRender -= OnCameraRendered;
            if (harmony != null) { harmony.UnpatchAll(harmony.Id); }
            if (!headless)
            {
                // Waits for any outstanding readbacks to finish before the textures they read from
                // are released.
                AsyncGPUReadback.WaitAllRequests();
                FreeTextures();
            }
            if (instance == this) { instance = null; }
        }

        /// <summary>
        /// Fixes the clip window around the moment of death; with the 2 + 2 defaults, a death at
        /// 50.0 gives 48.0 to 52.0. It waits until deathStop, then up to 2 more seconds for an
        /// encoded frame stamped at or after deathStop, because encoding lags behind capture.
        /// </summary>
        private IEnumerator CaptureAfterDeath(Player player)
        {
            deathPending = true;
            deathPlayer = player.GetPlayerName();
            double eventTime = Clock();
            deathStart = eventTime - beforeDeath.Value;
            deathStop = eventTime + afterDeath.Value;
            int epoch = generation;
            try
            {
                while (!closed && epoch == generation && Clock() < deathStop) { yield return null; }
                while (!closed && epoch == generation && Clock() < deathStop + 2)
                {
                    GifFrame[] finished = ring.Snapshot();
                    if (finished.Length != 0 && finished[finished.Length - 1].Time >= deathStop) { break; }
                    yield return null;
                }
                GifFrame[] frames = ring.Snapshot();
                // The clip is abandoned if recording stopped or restarted (generation changed) or
                // if no frame covers the end of the window.
                if (epoch != generation || frames.Length == 0 || frames[frames.Length - 1].Time < deathStop)
                {
                    Notify("Captura de morte interrompida: nao foi possivel gravar todo o intervalo posterior.");
                    yield break;
                }
                // The clip is sent only if the same player is still the local player.
                if (!closed && player != null && player == Player.m_localPlayer)
                {
                    SafeCapture("morte");
                }
            }
            finally { deathPending = false; }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class DeathHook
        {
            /// <summary>
            /// Runs before Player.OnDeath. It starts a death clip only for the local player who is
            /// not yet dead, while recording, with death capture enabled and no other death clip in
            /// progress.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (Plugin.instance != null && Plugin.instance.captureOnDeath.Value && Plugin.instance.recording
                    && !Plugin.instance.deathPending
                    && __instance == Player.m_localPlayer && !__instance.IsDead())
                {
                    Plugin.instance.StartCoroutine(Plugin.instance.CaptureAfterDeath(__instance));
                }
            }
        }
    }
}
