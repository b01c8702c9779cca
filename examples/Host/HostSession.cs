/*
 * Drives the plug-in with no game running. The constructor points BepInEx's Paths at a game
 * folder, clears the loader's plug-in table and attaches every concrete BaseUnityPlugin type from
 * the Jukebox assembly to one persistent object. Execute then takes one text command at a time.
 * Commands that change UI or input advance the engine through Frames so the plug-in's per-frame
 * code sees the change, and each returns an empty string on success or a one-line reason. Click,
 * Input, Slide and Screen all find controls through Visible, so they share one walk order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jukebox.Components;
using Jukebox.UI.Windows;
using JukeboxCore.Songs.Models;
using JukeboxCore.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// Does the host's part: loads the plug-in as the mod loader would, runs frames, feeds input
    /// and prints what is on screen, one typed command at a time.
    /// </summary>
    public sealed class HostSession
    {
        /// <summary>
        /// Every parse and format below uses the invariant culture, so "0.5" reads and prints the
        /// same under any machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public HostSession(string gameDir)
        {
            EngineLoop.Reset();
            // GetFullPath resolves a relative game folder against the current directory, so later
            // Path.Combine results, such as the music folder, are absolute.
            Paths.GameRootPath = Path.GetFullPath(gameDir);
            Paths.ConfigPath = Path.Combine(Paths.GameRootPath, "BepInEx", "config");
            // Cleared so that entries from an earlier session do not remain; the loop below
            // refills it.
            Chainloader.PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            // Kept across scene loads, so the plug-ins survive the scene command.
            Object.DontDestroyOnLoad(manager);
            foreach (Type type in Assembly.Load("Jukebox").GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                var info = new PluginInfo { Metadata = meta };
                // The entry is stored under its GUID before AddComponent, because Unity runs Awake
                // inside AddComponent on an active object and plug-in code may look itself up
                // there; Instance is filled only afterwards. A second type with the same GUID
                // replaces the first entry.
                Chainloader.PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Execute(string line)
        {
            // At most two pieces, the command word and everything after it, so "input 2 hello
            // world" gives "input" and "2 hello world". A blank line returns nothing.
            string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return string.Empty;
            string rest = parts.Length > 1 ? parts[1] : string.Empty;
            switch (parts[0])
            {
                case "scene":
                    SceneHelper.LoadScene(rest);
                    return string.Empty;
                case "frames":
                    // Each frame advances 1/60 s, so "frames 120" is two seconds of game time.
                    Frames(int.Parse(rest, Inv));
                    return string.Empty;
                case "key":
                    // Key names are matched to the Key enum without regard to case, so "key
                    // leftCtrl f5" presses both keys; one frame then runs so Update code reads
                    // them.
                    Keyboard.current.Press(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(k => Enum.Parse<Key>(k, true)).ToArray());
                    Frames(1);
                    return string.Empty;
                case "click":
                    return Click(rest);
                case "input":
                    return Input(rest);
                case "slide":
                    return Slide(rest);
                case "drag":
                case "scroll":
                    return Pointer(parts[0], rest);
                case "play":
                    return Play(rest);
                case "stop":
                    JukeboxMusicPlayer player = Object.FindObjectOfType<JukeboxMusicPlayer>();
                    if (player == null) return "no player\n";
                    player.Stop();
                    return string.Empty;
                case "menu":
                    // FindObjectsOfTypeAll also returns inactive windows; keeping only those in a
                    // valid scene drops assets that are not instances in a loaded scene.
                    JukeboxMenuWindow window = Resources.FindObjectsOfTypeAll<JukeboxMenuWindow>().FirstOrDefault(w => w.gameObject.scene.IsValid());
                    if (window == null) return "no menu window\n";
                    window.gameObject.SetActive(!window.gameObject.activeSelf);
                    return string.Empty;
                case "parry":
                    // The flash is switched on for one simulated frame and then off, so code
                    // running in that frame sees it active and the next frame sees it off.
                    GameObject flash = MonoSingleton<TimeController>.Instance != null ? MonoSingleton<TimeController>.Instance.parryFlash : null;
                    if (flash == null) return "no parry flash\n";
                    flash.SetActive(true);
                    Frames(1);
                    flash.SetActive(false);
                    return string.Empty;
                case "screen":
                    return Screen();
                default:
                    return "unknown command: " + parts[0] + "\n";
            }
        }

        public static void Frames(int count)
        {
            // Uses a fixed 1/60 s step each time, independent of wall-clock time.
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(1f / 60f);
        }

        /// <summary>
        /// Picks the first button in walk order that is interactable and whose first TMP text, on
        /// itself or a child, equals the label exactly, case included; CanvasGroup alpha is not
        /// checked here. onClick runs directly, then one frame lets its effects take hold.
        /// </summary>
        private string Click(string label)
        {
            Button button = Visible().Select(v => v.Go.GetComponent<Button>()).FirstOrDefault(b => b != null && b.interactable && LabelOf(b.gameObject) == label);
            if (button == null) return $"no button \"{label}\"\n";
            button.onClick.Invoke();
            Frames(1);
            return string.Empty;
        }

        /// <summary>
        /// The first word is a 1-based position among active input fields in walk order, and the
        /// rest is the new text, so "input 1" clears the first field. Setting text alone does not
        /// raise onEndEdit, so that event is invoked with the same text to run the handlers a typed
        /// entry would.
        /// </summary>
        private string Input(string rest)
        {
            string[] p = rest.Split(' ', 2);
            TMP_InputField field = Visible().Select(v => v.Go.GetComponent<TMP_InputField>()).Where(f => f != null).ElementAtOrDefault(int.Parse(p[0], Inv) - 1);
            if (field == null) return $"no input {p[0]}\n";
            string text = p.Length > 1 ? p[1] : string.Empty;
            field.text = text;
            field.onEndEdit.Invoke(text);
            Frames(1);
            return string.Empty;
        }

        /// <summary>
        /// Uses the same 1-based numbering over sliders, so "slide 2 0.75" targets the second
        /// slider; the value setter clamps to the slider's range and raises onValueChanged.
        /// </summary>
        private string Slide(string rest)
        {
            string[] p = rest.Split(' ');
            Slider slider = Visible().Select(v => v.Go.GetComponent<Slider>()).Where(s => s != null).ElementAtOrDefault(int.Parse(p[0], Inv) - 1);
            if (slider == null) return $"no slider {p[0]}\n";
            slider.value = float.Parse(p[1], Inv);
            Frames(1);
            return string.Empty;
        }

        /// <summary>
        /// A drag or a wheel scroll on the now-playing cover frame, delivered to the first handler
        /// on it or its parents, only while the frame takes raycasts.
        /// </summary>
        private string Pointer(string kind, string rest)
        {
            // Found by object name among active Images. An Image with raycastTarget off would not
            // be hit by a real pointer, so nothing is sent to it.
            Image frame = Object.FindObjectsOfType<Image>().FirstOrDefault(i => i.name == "CoverFrame");
            if (frame == null || !frame.raycastTarget) return "nothing to drag\n";
            // Events start at the frame's pivot in screen space; the scale output is not needed
            // here.
            Vector2 start = frame.rectTransform.ScreenPivot(out _);
            var data = new PointerEventData(EventSystem.current) { position = start };
            float[] n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, Inv)).ToArray();
            if (kind == "scroll")
            {
                // A wheel step is vertical only: "scroll -1" gives scrollDelta (0, -1).
                data.scrollDelta = new Vector2(0f, n[0]);
                // GetComponentInParent searches the frame itself first, then its parents; with no
                // handler found, the event is dropped.
                frame.GetComponentInParent<IScrollHandler>()?.OnScroll(data);
            }
            else
            {
                // One begin, one drag and one end share the same data: "drag 30 -10" sets delta
                // (30, -10) and moves the position from the pivot by that amount before OnDrag.
                frame.GetComponentInParent<IBeginDragHandler>()?.OnBeginDrag(data);
                data.delta = new Vector2(n[0], n[1]);
                data.position = start + data.delta;
                frame.GetComponentInParent<IDragHandler>()?.OnDrag(data);
                frame.GetComponentInParent<IEndDragHandler>()?.OnEndDrag(data);
            }
            Frames(1);
            return string.Empty;
        }

        /// <summary>
        /// A rooted path is used as given, while a bare name is looked for in the music folder. The
        /// clip loads in a coroutine, so frames must run before audio plays.
        /// </summary>
        private static string Play(string file)
        {
            JukeboxMusicPlayer player = Object.FindObjectOfType<JukeboxMusicPlayer>();
            if (player == null) return "no player\n";
            string path = Path.IsPathRooted(file) ? file : Path.Combine(PathsUtils.MusicPath, file);
            player.Play(new JukeboxSong(new JukeboxCustomSongMetadata(new FileInfo(path))));
            return string.Empty;
        }

        /// <summary>
        /// One walked object, paired with the product of the CanvasGroup alphas on it and above it.
        /// </summary>
        private readonly struct Shown
        {
            public Shown(GameObject go, float alpha) { Go = go; Alpha = alpha; }
            public GameObject Go { get; }
            public float Alpha { get; }
        }

        /// <summary>Active objects under each canvas in draw order, with their CanvasGroup alpha.</summary>
        private static List<Shown> Visible()
        {
            var list = new List<Shown>();
            // Only root canvases are started from, because nested canvases are reached by walking
            // their root. OrderBy is stable, so canvases with equal sorting orders keep
            // FindObjectsOfType's order.
            IEnumerable<Canvas> canvases = Object.FindObjectsOfType<Canvas>()
                .Where(c => !(c.transform.parent is RectTransform))
                .OrderBy(c => c.sortingOrder);
            foreach (Canvas canvas in canvases) Walk(canvas.transform, 1f, list);
            return list;
        }

        /// <summary>
        /// Depth-first, parent before children, skipping inactive subtrees. Alpha multiplies
        /// downwards, so a 0.5 group inside another 0.5 group gives 0.25. The walk stops at
        /// buttons, input fields and sliders, so each is one entry and its inner text and handles
        /// do not appear separately.
        /// </summary>
        private static void Walk(Transform t, float alpha, List<Shown> list)
        {
            if (!t.gameObject.activeInHierarchy) return;
            CanvasGroup group = t.gameObject.GetComponent<CanvasGroup>();
            if (group != null) alpha *= group.alpha;
            list.Add(new Shown(t.gameObject, alpha));
            if (t.gameObject.GetComponent<Button>() != null || t.gameObject.GetComponent<TMP_InputField>() != null || t.gameObject.GetComponent<Slider>() != null) return;
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), alpha, list);
        }

        /// <summary>
        /// Empty string when no TMP text exists on the object or under it.
        /// </summary>
        private static string LabelOf(GameObject go) => go.GetComponentInChildren<TMP_Text>()?.text ?? string.Empty;

        private static string Where(GameObject go)
        {
            var rect = (RectTransform)go.transform;
            // The rect's size is multiplied by the reported scale, so a 200x50 rect at scale 0.5
            // prints "size 100x25"; all four values round to whole pixels.
            Vector2 p = rect.ScreenPivot(out float scale);
            Vector2 size = rect.rect.size * scale;
            return string.Format(Inv, "at ({0:F0}, {1:F0}) size {2:F0}x{3:F0}", p.x, p.y, size.x, size.y);
        }

        private static string Screen()
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(Inv, "screen {0}x{1}", UnityEngine.Screen.width, UnityEngine.Screen.height));
            int inputs = 0, sliders = 0, bars = 0;
            float minBar = float.MaxValue, maxBar = 0f;
            foreach (Shown s in Visible())
            {
                GameObject go = s.Go;
                // Entries faded to 0.001 or below are left out, and input and slider numbers count
                // only the entries printed.
                if (s.Alpha <= 0.001f) continue;
                // The first match wins, in the order canvas, button, input, slider, bar, text,
                // image, so a button that also has an Image prints only as a button.
                if (go.GetComponent<Canvas>() != null) sb.AppendLine("canvas " + go.name);
                else if (go.GetComponent<Button>() is Button b) sb.AppendLine($"  button \"{LabelOf(go)}\" {Where(go)}");
                else if (go.GetComponent<TMP_InputField>() is TMP_InputField f) sb.AppendLine($"  input {++inputs} \"{f.text}\" {Where(go)}");
                else if (go.GetComponent<Slider>() is Slider sl) sb.AppendLine(string.Format(Inv, "  slider {0} value {1:0.##} ({2:0.##}..{3:0.##}) {4}", ++sliders, sl.value, sl.minValue, sl.maxValue, Where(go)));
                else if (go.name == "VisualizerBar")
                {
                    var rt = (RectTransform)go.transform;
                    // Bars are summarised rather than listed. Length is the height unless the
                    // pivot's y is exactly 0.5, in which case it is the width, so a bar with pivot
                    // (0.5, 0) and size (4, 37) counts as 37.
                    float length = rt.pivot.y != 0.5f ? rt.sizeDelta.y : rt.sizeDelta.x;
                    bars++;
                    minBar = Math.Min(minBar, length);
                    maxBar = Math.Max(maxBar, length);
                }
                else if (go.GetComponent<TMP_Text>() is TMP_Text t && t.text.Length > 0 && t.color.a * s.Alpha > 0.001f)
                    sb.AppendLine(string.Format(Inv, "  text \"{0}\" {1} alpha {2:0.00}", t.text.Replace("\n", "\\n"), Where(go), t.color.a * s.Alpha));
                else if (go.GetComponent<Image>() is Image img && img.sprite != null && img.enabled)
                    sb.AppendLine(string.Format(Inv, "  image {0} sprite {1}x{2} {3}", go.name, img.sprite.texture.width, img.sprite.texture.height, Where(go)));
            }
            // Printed only when a bar was seen, so the float.MaxValue starting value never shows.
            if (bars > 0) sb.AppendLine(string.Format(Inv, "  visualizer {0} bars, lengths {1:F1}..{2:F1}", bars, minBar, maxBar));
            // Lists only sources playing at this moment; a stopped player prints no line.
            foreach (AudioSource a in Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying))
                sb.AppendLine(string.Format(Inv, "audio {0} clip {1} time {2:F2} volume {3:0.##} mute {4}", a.name, a.clip.name, a.time, a.volume, a.mute));
            sb.AppendLine(string.Format(Inv, "timeScale {0:0.##}", Time.timeScale));
            sb.AppendLine($"cursor {Cursor.lockState} visible {Cursor.visible}");
            GameStateManager states = MonoSingleton<GameStateManager>.Instance;
            // With no manager or no active states, the line is just "states ".
            sb.AppendLine("states " + (states != null ? string.Join(", ", states.activeStates.Select(st => st.key)) : string.Empty));
            return sb.ToString();
        }
    }
}
