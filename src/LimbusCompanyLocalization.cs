/*
 * Adds two toolbar buttons to a Jukebox menu window's canvas, plus a paged settings panel that
 * reads and writes the shared LimbusCompanyLyrics.Settings object. Update polls every frame. It
 * looks for the menu window at most once a second, creates the buttons, shows them only while the
 * menu is open, and carries out deferred panel rebuilds. The panel is never patched in place:
 * RebuildPanel destroys it and BuildPanel recreates every widget from current settings. Widget
 * callbacks clamp or normalize input, write the settings, save through
 * LimbusCompanyLyrics.SaveAllSettings and set _rebuildPending so the next Update redraws.
 * OpenStandalone hosts the same panel inside a caller's RectTransform instead, and then Update
 * only services pending rebuilds.
 */
using System;
using Jukebox.UI.Windows;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jukebox.LimbusCompany
{
    // Jukebox menu integration for the Limbus Company mod.
    //
    // Overlay/settings UI (toolbar buttons + settings panel), decoupled from the host via the
    // LimbusCompanyLyricsSettings model and built programmatically.
    public class LimbusCompanyLocalization : MonoBehaviour
    {
        /// <summary>
        /// Outline color shared by the toolbar buttons, the panel border, the row buttons and the
        /// input fields.
        /// </summary>
        private static readonly Color Gold = new Color(0.776f, 0.635f, 0.290f, 1f);
        private static readonly Color Bone = new Color(0.937f, 0.902f, 0.812f, 1f);   // #EFE6CF
        /// <summary>
        /// Nearly opaque background used by the toolbar buttons and the panel itself.
        /// </summary>
        private static readonly Color PanelBg = new Color(0.04f, 0.04f, 0.05f, 0.97f);
        /// <summary>
        /// Cycle order for the anti-overlap mode button; NextMode finds the current value here by
        /// exact match after NormalizeMode, so entries must match what that method returns.
        /// </summary>
        private static readonly string[] Modes = new[] { "strict", "auto", "mirror", "below", "custom" };
        /// <summary>
        /// Cycle order for the position anchor button; the index lookup in NextAnchor depends on
        /// these strings matching NormalizeAnchor output.
        /// </summary>
        private static readonly string[] Anchors = new[] { "random", "top-left", "top", "top-right", "left", "center", "right", "bottom-left", "bottom", "bottom-right" };
        /// <summary>
        /// Cycle order for the visualizer gradient mode button, matched against
        /// NormalizeGradientMode output.
        /// </summary>
        private static readonly string[] GradientModes = new[] { "range", "fixed2", "multi" };
        /// <summary>
        /// Cycle order for the visualizer position button, matched against NormalizePosition
        /// output.
        /// </summary>
        private static readonly string[] VisualizerPositions = new[] { "bottom", "top", "left", "right", "edge" };

        /// <summary>
        /// Reads LimbusCompanyLyrics.Settings on every access, so row callbacks built earlier write
        /// to whatever settings object exists when they run, not the one present at build time.
        /// </summary>
        private static LimbusCompanyLyricsSettings S => LimbusCompanyLyrics.Settings;

        /// <summary>
        /// Menu window found by EnsureMenu; while it is null and no standalone host is set, Update
        /// keeps scanning once per second.
        /// </summary>
        private JukeboxMenuWindow _menu;
        /// <summary>
        /// Parent for the toolbar buttons and, outside compact mode, for the panel; without it
        /// Update does nothing past the scan.
        /// </summary>
        private RectTransform _canvas;
        private GameObject _languageButton;
        private TextMeshProUGUI _languageText;
        private GameObject _settingsButton;
        private TextMeshProUGUI _settingsText;
        private GameObject _panel;
        /// <summary>
        /// Requested open state of the panel; UpdateVisibility forces it false whenever the menu
        /// window is closed, so reopening the menu does not bring the panel back.
        /// </summary>
        private bool _panelOpen;
        /// <summary>
        /// Deferred rebuild flag set by widget callbacks; Update clears it and rebuilds only if the
        /// panel is still open, so a closed panel is not recreated.
        /// </summary>
        private bool _rebuildPending;
        private int _page;       // 0 layout, 1 text, 2 motion, 3 translation, 4 visualizer, 5 presets
        private int _motionSubPage; // Motion page: 0 = main, 1 = glitch settings
        /// <summary>
        /// Zero-based index into the preset list pages; BuildPresetsPage clamps it each build, so
        /// it survives rebuilds but never points past the last page.
        /// </summary>
        private int _presetPage;
        /// <summary>
        /// Status label of the current presets page; it is replaced on every rebuild, so a message
        /// lasts only until the next rebuild.
        /// </summary>
        private TextMeshProUGUI _presetStatusText;
        /// <summary>
        /// Name box of the current presets page, read when SAVE CURRENT is clicked.
        /// </summary>
        private TMP_InputField _presetNameInput;
        /// <summary>
        /// Rows shown per presets page; the row layout places up to this many rows 36 units apart.
        /// </summary>
        private const int PresetsPerPage = 8;
        private RectTransform _standaloneHost;   // when set, panel builds inside this host (compact mode)
        /// <summary>
        /// Unscaled time before which Update will not call EnsureMenu again.
        /// </summary>
        private float _nextMenuScan;
        /// <summary>
        /// Latch set by the catch in Update; once set, this component stops all per-frame work for
        /// the rest of its life.
        /// </summary>
        private bool _failed;

        /// <summary>
        /// Per-frame driver. Toolbar mode runs EnsureMenu, EnsureButtons, UpdateVisibility, the
        /// pending rebuild and the label refresh, in that order. Visibility runs before the rebuild
        /// so a menu close clears _panelOpen first and no hidden panel is rebuilt.
        /// </summary>
        private void Update()
        {
            if (_failed) return;
            try
            {
                // A standalone host takes over completely: the toolbar buttons are neither created
                // nor shown, and visibility is left to the hosting window.
                if (_standaloneHost != null)
                {
                    // Compact mode: panel is hosted by the unified window, not the toolbar.
                    if (_rebuildPending)
                    {
                        // The flag is cleared before rebuilding, so a callback that sets it again
                        // during the rebuild schedules one more rebuild next frame instead of
                        // being lost.
                        _rebuildPending = false;
                        if (_panelOpen) RebuildPanel();
                    }
                    return;
                }

                if (_menu == null)
                {
                    // Unscaled time keeps the once-per-second scan running even when the game's
                    // time scale is zero.
                    if (Time.unscaledTime < _nextMenuScan) return;
                    _nextMenuScan = Time.unscaledTime + 1f;
                    EnsureMenu();
                }
                // EnsureMenu can find a window but no RectTransform parent or Canvas; nothing can
                // be placed without one.
                if (_canvas == null) return;

                EnsureButtons();
                UpdateVisibility();
                if (_rebuildPending) { _rebuildPending = false; if (_panelOpen) RebuildPanel(); }
                UpdateButtonLabels();
            }
            catch (Exception ex)
            {
                // The full exception is logged once, and the latch above keeps the same error from
                // being logged every frame.
                _failed = true;
                LimbusCompanyLyrics.Log.LogError("LimbusCompany UI 异常: " + ex);
            }
        }

        /// <summary>
        /// A missing settings object counts as not Chinese, so all text falls back to English.
        /// </summary>
        private static bool IsChinese() => LimbusCompanyLyrics.Settings?.Language == "zh";
        /// <summary>
        /// Picks the English or Chinese form of a label from the current language setting; the
        /// choice is made when the label is built, which is why a language change needs a rebuild.
        /// </summary>
        private static string L(string en, string zh) => IsChinese() ? zh : en;
        /// <summary>
        /// The font is chosen per string so that Chinese text and Latin text each get a font that
        /// can render them.
        /// </summary>
        private static TMP_FontAsset MenuFont(string text) => LimbusCompanyFonts.MenuFont(text);

        // ---------------- menu discovery & buttons ----------------

        private void EnsureMenu()
        {
            if (_menu != null) return;
            // FindObjectsOfTypeAll also returns windows that live only in assets or prefabs; the
            // scene validity check keeps scene instances only, and the first one that passes is
            // used.
            foreach (var w in Resources.FindObjectsOfTypeAll<JukeboxMenuWindow>())
            {
                if (w == null || !w.gameObject.scene.IsValid()) continue;
                _menu = w;
                // The window's direct parent is used as the canvas when it is a RectTransform;
                // otherwise the nearest Canvas above it is used.
                _canvas = w.transform.parent as RectTransform;
                if (_canvas == null)
                {
                    var parentCanvas = w.GetComponentInParent<Canvas>();
                    _canvas = parentCanvas != null ? parentCanvas.transform as RectTransform : null;
                }
                return;
            }
        }

        /// <summary>
        /// Creates a toolbar button anchored and pivoted at the canvas's top-right corner, so
        /// negative positions move it left and down from that corner. Example: the language button
        /// at (-16,-16) and width 200 spans 16 to 216 from the right edge; the settings button at
        /// -224 starts 8 units further left.
        /// </summary>
        private GameObject CreateButton(string name, Vector2 position, Vector2 size, Action onClick, out TextMeshProUGUI text)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(_canvas, false);
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            var bg = go.AddComponent<Image>();
            bg.color = PanelBg;
            var outline = go.AddComponent<Outline>();
            outline.effectColor = Gold;
            outline.effectDistance = new Vector2(1f, -1f);

            var button = go.AddComponent<Button>();
            button.targetGraphic = bg;
            // The lambda calls the delegate passed in; onClick must not be null or the click
            // throws.
            button.onClick.AddListener(() => onClick());

            var labelGo = new GameObject("Label", typeof(RectTransform));
            var labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.SetParent(rect, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            text = labelGo.AddComponent<TextMeshProUGUI>();
            // The font here suits an empty string; UpdateButtonLabels picks the real font when it
            // first sets the label text.
            text.font = MenuFont(string.Empty);
            text.fontSize = 15f;
            text.alignment = TextAlignmentOptions.Midline;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.color = Bone;
            return go;
        }

        private void EnsureButtons()
        {
            // Unity's null check is also true for destroyed objects, so a button destroyed with
            // its canvas is recreated on the next frame.
            if (_languageButton == null)
            {
                _languageButton = CreateButton("LimbusLanguageButton", new Vector2(-16f, -16f), new Vector2(200f, 34f), ToggleLanguage, out _languageText);
                // Moving to the last sibling draws the button above the menu window's other
                // children.
                _languageButton.transform.SetAsLastSibling();
            }
            if (_settingsButton == null)
            {
                _settingsButton = CreateButton("LimbusSettingsButton", new Vector2(-224f, -16f), new Vector2(150f, 34f), TogglePanel, out _settingsText);
                _settingsButton.transform.SetAsLastSibling();
            }
        }

        private void UpdateVisibility()
        {
            // Buttons and panel follow the menu window's open state; a missing window counts as
            // closed.
            bool open = _menu != null && _menu.IsOpened();
            if (_languageButton != null && _languageButton.activeSelf != open) _languageButton.SetActive(open);
            if (_settingsButton != null && _settingsButton.activeSelf != open) _settingsButton.SetActive(open);
            if (!open) _panelOpen = false;
            // The panel is shown only when both the user wants it open and the menu is open.
            if (_panel != null && _panel.activeSelf != (_panelOpen && open)) _panel.SetActive(_panelOpen && open);
        }

        private void UpdateButtonLabels()
        {
            if (_languageText != null)
            {
                string text = IsChinese() ? "LANGUAGE: 中文" : "LANGUAGE: ENGLISH";
                // Text and font are assigned only when the string changes, so the label is not
                // rewritten every frame.
                if (_languageText.text != text) { _languageText.font = MenuFont(text); _languageText.text = text; }
            }
            if (_settingsText != null)
            {
                string text = L("SETTINGS", "设置");
                if (_settingsText.text != text) { _settingsText.font = MenuFont(text); _settingsText.text = text; }
            }
        }

        private void ToggleLanguage()
        {
            // Flips between English and Chinese; the language is stored through
            // LimbusCompanyLyrics.SetLanguage rather than on the panel.
            LimbusCompanyLyrics.SetLanguage(IsChinese() ? "en" : "zh");
            // An open panel must be rebuilt because every label's language is fixed when it is
            // built.
            _rebuildPending = _panelOpen;
            UpdateButtonLabels();
        }

        // ---------------- standalone (unified window) embedding ----------------

        public bool StandaloneOpen => _standaloneHost != null && _panelOpen;

        /// <summary>
        /// Switches to compact mode: the panel is built at once inside the given host, and from
        /// then on Update only handles pending rebuilds. A null host is ignored.
        /// </summary>
        public void OpenStandalone(RectTransform host)
        {
            if (host == null) return;
            _standaloneHost = host;
            _panelOpen = true;
            RebuildPanel();
        }

        /// <summary>
        /// Leaves compact mode. Clearing the host lets Update go back to toolbar mode next frame,
        /// and the panel is destroyed rather than hidden so the next open builds it under the
        /// correct parent.
        /// </summary>
        public void CloseStandalone()
        {
            _standaloneHost = null;
            _panelOpen = false;
            _rebuildPending = false;
            if (_panel != null)
            {
                // The bool conversion of a Unity object is false once it has been destroyed, so
                // deactivation is skipped for a panel already destroyed elsewhere.
                if (_panel) _panel.SetActive(false);
                Destroy(_panel);
                _panel = null;
            }
        }

        /// <summary>
        /// Rebuilds at once, without waiting for Update, so the hosting window can redraw the panel
        /// after changing settings itself.
        /// </summary>
        public void RefreshStandalone()
        {
            if (_standaloneHost != null && _panelOpen) RebuildPanel();
        }

        /// <summary>
        /// Opening always rebuilds, so the panel shows current settings and the current language;
        /// closing only hides it.
        /// </summary>
        private void TogglePanel()
        {
            _panelOpen = !_panelOpen;
            if (_panelOpen) { RebuildPanel(); }
            else if (_panel != null) _panel.SetActive(false);
        }

        /// <summary>
        /// Deactivates the old panel before Destroy because Unity destroys it only at the end of
        /// the frame, and otherwise both panels would be visible for that frame.
        /// </summary>
        private void RebuildPanel()
        {
            if (_panel != null) { _panel.SetActive(false); Destroy(_panel); }
            _panel = BuildPanel();
            // BuildPanel returns null when there is neither a standalone host nor a canvas; the
            // old panel is already gone in that case.
            if (_panel == null) return;
            // Moving to the last sibling keeps the panel above the toolbar buttons and the menu's
            // other children.
            _panel.transform.SetAsLastSibling();
            _panel.SetActive(true);
        }

        /// <summary>
        /// Changing tabs always lands on the main motion sub-page, so the glitch sub-page is
        /// reached only through its own button.
        /// </summary>
        private void SwitchPage(int page)
        {
            _page = page;
            _motionSubPage = 0;
            RebuildPanel();
        }

        // ---------------- panel construction ----------------

        private GameObject BuildPanel()
        {
            // The standalone host takes priority over the toolbar canvas.
            RectTransform host = _standaloneHost != null ? _standaloneHost : _canvas;
            if (host == null) return null;

            var panel = new GameObject("LimbusSettingsPanel", typeof(RectTransform));
            var rect = panel.GetComponent<RectTransform>();
            rect.SetParent(host, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // A centered 560 by 660 box, so its children use coordinates from -280 to 280 across
            // and -330 to 330 down, with the title near the top at 296 and the bottom buttons at
            // -286.
            rect.sizeDelta = new Vector2(560f, 660f);

            var bg = panel.AddComponent<Image>();
            bg.color = PanelBg;
            var outline = panel.AddComponent<Outline>();
            outline.effectColor = Gold;
            outline.effectDistance = new Vector2(1.5f, -1.5f);

            // Title and page tabs.
            CreateLabel(rect, "Title", L("LYRICS SETTINGS", "歌词设置"), new Vector2(0f, 296f), new Vector2(500f, 40f), 24f, TextAlignmentOptions.Midline);
            // The subtitle shows the version from LimbusCompanyLyrics.Version, read when the panel
            // is built.
            CreateLabel(rect, "Subtitle", "Jukebox LimbusCompany v" + LimbusCompanyLyrics.Version, new Vector2(0f, 270f), new Vector2(500f, 20f), 13f, TextAlignmentOptions.Midline);
            // Six 80-wide tabs placed every 82 units and centered on 0, from -205 to 205, leaving
            // 2 units between tabs.
            CreateButtonAt(rect, "TabLayout", L("LAYOUT", "位置"), new Vector2(-205f, 236f), new Vector2(80f, 28f), () => SwitchPage(0));
            CreateButtonAt(rect, "TabText", L("TEXT", "文字"), new Vector2(-123f, 236f), new Vector2(80f, 28f), () => SwitchPage(1));
            CreateButtonAt(rect, "TabMotion", L("MOTION", "动态"), new Vector2(-41f, 236f), new Vector2(80f, 28f), () => SwitchPage(2));
            CreateButtonAt(rect, "TabTrans", L("TRANS", "翻译"), new Vector2(41f, 236f), new Vector2(80f, 28f), () => SwitchPage(3));
            CreateButtonAt(rect, "TabVisual", L("VISUAL", "频谱"), new Vector2(123f, 236f), new Vector2(80f, 28f), () => SwitchPage(4));
            CreateButtonAt(rect, "TabPresets", L("PRESET", "预设"), new Vector2(205f, 236f), new Vector2(80f, 28f), () => SwitchPage(5));

            // Rows start at y 188 and move down by step. The visualizer page has 12 rows, so at 28
            // its last row is at 188 - 11*28 = -120, clear of its info text around -205. The
            // layout page has 14 rows at 34, so its last row is at 188 - 13*34 = -254.
            float y = 188f;
            float step = _page == 4 ? 28f : 34f;
            if (_page == 0)
            {
                // Each setter clamps on its own. The box shows the F-formatted value from build
                // time, and an out-of-range entry stays visible in the box until the next rebuild
                // shows the clamped value.
                AddInputRow(rect, ref y, step, L("X min (%)", "X 最小 (%)"), F(S.PosXMin), v => S.PosXMin = Mathf.Clamp(v, 0f, 100f));
                AddInputRow(rect, ref y, step, L("X max (%)", "X 最大 (%)"), F(S.PosXMax), v => S.PosXMax = Mathf.Clamp(v, 0f, 100f));
                AddInputRow(rect, ref y, step, L("Y min (%)", "Y 最小 (%)"), F(S.PosYMin), v => S.PosYMin = Mathf.Clamp(v, 0f, 100f));
                AddInputRow(rect, ref y, step, L("Y max (%)", "Y 最大 (%)"), F(S.PosYMax), v => S.PosYMax = Mathf.Clamp(v, 0f, 100f));
                AddInputRow(rect, ref y, step, L("Zoom (%)", "缩放 (%)"), F(S.Zoom), v => S.Zoom = Mathf.Clamp(v, 10f, 400f));
                AddInputRow(rect, ref y, step, L("Angle min", "最小角度"), F(S.AngleMin), v => S.AngleMin = Mathf.Clamp(v, -180f, 180f));
                AddInputRow(rect, ref y, step, L("Angle max", "最大角度"), F(S.AngleMax), v => S.AngleMax = Mathf.Clamp(v, -180f, 180f));
                // Delay is clamped to 0 to 10000 ms and rounded to a whole number.
                AddInputRow(rect, ref y, step, L("Delay (ms)", "延迟 (毫秒)"), F(S.Delay), v => S.Delay = Mathf.RoundToInt(Mathf.Clamp(v, 0f, 10000f)));
                AddInputRow(rect, ref y, step, L("Anti-overlap window (s)", "防交错时间窗 (秒)"), F(S.AvoidWindow), v => S.AvoidWindow = Mathf.Clamp(v, 0f, 30f));
                AddInputRow(rect, ref y, step, L("Anti-overlap gap (px)", "防交错间隔 (像素)"), F(S.AvoidGap), v => S.AvoidGap = Mathf.Clamp(v, 0f, 300f));
                AddInputRow(rect, ref y, step, L("Lane step (% height)", "车道步长 (屏高%)"), F(S.AvoidStep), v => S.AvoidStep = Mathf.Clamp(v, 2f, 50f));
                // A value row shows the current choice; each click advances it to the next entry
                // of its cycle.
                AddValueRow(rect, ref y, step, L("Position anchor", "固定位置"), AnchorText(S.PositionAnchor), () => { S.PositionAnchor = NextAnchor(S.PositionAnchor); });
                AddToggleRow(rect, ref y, step, L("Random position", "随机位置"), () => S.RandomPosition, () => { S.RandomPosition = !S.RandomPosition; });
                AddToggleRow(rect, ref y, step, L("Random angle", "随机旋转"), () => S.RandomAngle, () => { S.RandomAngle = !S.RandomAngle; });
            }
            else if (_page == 1)
            {
                // Color text runs through NormalizeColor with the current value as fallback, so a
                // blank entry keeps the previous color.
                AddTextRow(rect, ref y, step, L("Text color", "文字颜色"), S.TextColor, v => S.TextColor = NormalizeColor(v, S.TextColor));
                AddInputRow(rect, ref y, step, L("Font size", "字号"), F(S.FontSize), v => S.FontSize = Mathf.Clamp(v, 1f, 400f));
                AddInputRow(rect, ref y, step, L("Spacing", "字距"), F(S.Spacing), v => S.Spacing = Mathf.Clamp(v, -50f, 100f));
                AddTextRow(rect, ref y, step, L("Stroke color", "描边颜色"), S.StrokeColor, v => S.StrokeColor = NormalizeColor(v, S.StrokeColor));
                AddInputRow(rect, ref y, step, L("Stroke width", "描边宽度"), F(S.StrokeWidth), v => S.StrokeWidth = Mathf.Clamp(v, 0f, 50f));
                AddTextRow(rect, ref y, step, L("Glow color", "辉光颜色"), S.GlowColor, v => S.GlowColor = NormalizeColor(v, S.GlowColor));
                AddInputRow(rect, ref y, step, L("Glow size", "辉光大小"), F(S.GlowSize), v => S.GlowSize = Mathf.Clamp(v, 0f, 100f));
                AddInputRow(rect, ref y, step, L("Glow alpha", "辉光透明度"), F(S.GlowAlpha), v => S.GlowAlpha = Mathf.Clamp(v, 0f, 100f));
                AddToggleRow(rect, ref y, step, L("Glow", "辉光"), () => S.GlowEnabled, () => { S.GlowEnabled = !S.GlowEnabled; });
            }
            else if (_page == 2)
            {
                // _motionSubPage 1 shows the glitch options instead of the main motion rows; the
                // sub-page button toggles it and rebuilds.
                if (_motionSubPage == 1)
                {
                    // Glitch settings sub-page
                    AddToggleRow(rect, ref y, step, L("Glitch filter", "故障滤镜"), () => S.GlitchEnabled, () => { S.GlitchEnabled = !S.GlitchEnabled; });
                    AddInputRow(rect, ref y, step, L("Glitch intensity (0-100)", "故障强度 (0-100)"), F(S.GlitchIntensity), v => S.GlitchIntensity = Mathf.Clamp(v, 0f, 100f));
                    AddInputRow(rect, ref y, step, L("Glitch strobe speed (0.1-5)", "故障频闪速度 (0.1-5)"), F(S.GlitchSpeed), v => S.GlitchSpeed = Mathf.Clamp(v, 0.1f, 5f));
                    AddToggleRow(rect, ref y, step, L("Glitch on parry / hitstop", "弹反/顿帧触发故障"), () => S.GlitchReactiveEnabled, () => { S.GlitchReactiveEnabled = !S.GlitchReactiveEnabled; });
                    AddInputRow(rect, ref y, step, L("Parry/hitstop glitch strength (0-100)", "弹反/顿帧故障强度 (0-100)"), F(S.GlitchReactiveStrength), v => S.GlitchReactiveStrength = Mathf.Clamp(v, 0f, 100f));
                    AddInputRow(rect, ref y, step, L("Parry/hitstop glitch duration (s)", "弹反/顿帧故障持续时间 (秒)"), F(S.GlitchReactiveDuration), v => S.GlitchReactiveDuration = Mathf.Clamp(v, 0.05f, 1f));
                    // Reads strength and duration when clicked, so the preview uses the values
                    // just entered, including live previews not yet committed.
                    CreateButtonAt(rect, "GlitchTest", L("TEST TRIGGER", "预览触发"), new Vector2(0f, -54f), new Vector2(300f, 28f), () => LimbusCompanyLyrics.PreviewGlitch(S.GlitchReactiveStrength, S.GlitchReactiveDuration));
                }
                else
                {
                    // Main motion page
                    AddInputRow(rect, ref y, step, L("Shake intensity", "抖动强度"), F(S.ShakeIntensity), v => S.ShakeIntensity = Mathf.Clamp(v, 0f, 50f));
                    AddInputRow(rect, ref y, step, L("Shake speed", "抖动速度"), F(S.ShakeSpeed), v => S.ShakeSpeed = Mathf.Clamp(v, 0.1f, 1000f));
                    AddInputRow(rect, ref y, step, L("Fade speed", "淡入速度"), F(S.FadeSpeed), v => S.FadeSpeed = Mathf.Clamp(v, 0.1f, 60f));
                    AddInputRow(rect, ref y, step, L("Rise speed", "上飘速度"), F(S.RiseSpeed), v => S.RiseSpeed = Mathf.Clamp(v, -200f, 200f));
                    AddToggleRow(rect, ref y, step, L("Typewriter", "逐字显示"), () => S.TypewriterEnabled, () => { S.TypewriterEnabled = !S.TypewriterEnabled; });
                    AddInputRow(rect, ref y, step, L("Chars per second", "每秒字数"), F(S.TypewriterSpeed), v => S.TypewriterSpeed = Mathf.Clamp(v, 1f, 200f));
                    AddToggleRow(rect, ref y, step, L("Perspective", "透视"), () => S.PerspectiveEnabled, () => { S.PerspectiveEnabled = !S.PerspectiveEnabled; });
                    AddInputRow(rect, ref y, step, L("Persp X", "透视 X"), F(S.PerspXStrength), v => S.PerspXStrength = Mathf.Clamp(v, -90f, 90f));
                    AddInputRow(rect, ref y, step, L("Persp Y", "透视 Y"), F(S.PerspYStrength), v => S.PerspYStrength = Mathf.Clamp(v, -90f, 90f));
                    AddToggleRow(rect, ref y, step, L("Lyrics enabled", "启用歌词层"), () => S.Enabled, () => { S.Enabled = !S.Enabled; });
                    AddToggleRow(rect, ref y, step, L("Replace original subtitles", "替换原版字幕"), () => S.ReplaceOriginal, () => { S.ReplaceOriginal = !S.ReplaceOriginal; });
                }
                // Sub-navigation button
                CreateButtonAt(rect, "MotionSubPage", _motionSubPage == 1 ? L("BACK TO MOTION", "返回动态") : L("GLITCH SETTINGS", "故障设置"), new Vector2(0f, -196f), new Vector2(300f, 30f), () => { _motionSubPage = _motionSubPage == 0 ? 1 : 0; RebuildPanel(); });
            }
            else if (_page == 3)
            {
                // Translation rows; the sizes clamp independently, and the labels describe 0 as
                // automatic sizing.
                AddToggleRow(rect, ref y, step, L("Show translation line", "显示翻译歌词"), () => S.TranslationEnabled, () => { S.TranslationEnabled = !S.TranslationEnabled; });
                AddInputRow(rect, ref y, step, L("Translation font size (0=auto)", "翻译字号 (0=自动)"), F(S.TranslationFontSize), v => S.TranslationFontSize = Mathf.Clamp(v, 0f, 400f));
                AddInputRow(rect, ref y, step, L("Translation scale (auto)", "翻译字号比例 (自动)"), F(S.TranslationScale), v => S.TranslationScale = Mathf.Clamp(v, 0.1f, 3f));
                AddTextRow(rect, ref y, step, L("Translation color", "翻译文字颜色"), S.TranslationColor, v => S.TranslationColor = NormalizeColor(v, S.TranslationColor));
                AddValueRow(rect, ref y, step, L("Anti-overlap mode", "防交错方式"), ModeText(S.AntiOverlapMode), () => { S.AntiOverlapMode = NextMode(S.AntiOverlapMode); });
                AddInputRow(rect, ref y, step, L("Custom offset X (px)", "自定义偏移 X (像素)"), F(S.CustomOffsetX), v => S.CustomOffsetX = Mathf.Clamp(v, -2000f, 2000f));
                AddInputRow(rect, ref y, step, L("Custom offset Y (px)", "自定义偏移 Y (像素)"), F(S.CustomOffsetY), v => S.CustomOffsetY = Mathf.Clamp(v, -2000f, 2000f));
                // Explanatory text whose wrapping is turned on after creation, because
                // CreateLabelObject always builds labels unwrapped.
                CreateLabelObject(rect, "TransInfo", L("Add a sidecar SRT next to the track:\nTrack.zh.srt / Track.cn.srt / Track.ja.srt / Track.trans.srt\nModes: AUTO = lane avoidance, MIRROR = opposite point (x,y -> -x,-y), BELOW = under the main line, CUSTOM = main + offset.", "在音频旁再放一个同名翻译字幕：\nTrack.zh.srt / Track.cn.srt / Track.ja.srt / Track.trans.srt\n方式：自动=车道避让；镜像=对称点 (x,y -> -x,-y)；下方=主歌词正下方；自定义=主歌词+偏移。"), new Vector2(0f, -208f), new Vector2(470f, 88f), 13f, TextAlignmentOptions.TopLeft).enableWordWrapping = true;
            }
            else if (_page == 4)
            {
                AddToggleRow(rect, ref y, step, L("Audio visualizer", "音频可视化"), () => S.VisualizerEnabled, () => { S.VisualizerEnabled = !S.VisualizerEnabled; });
                AddInputRow(rect, ref y, step, L("Wave size (x)", "波动大小 (倍)"), F(S.VisualizerAmplitude), v => S.VisualizerAmplitude = Mathf.Clamp(v, 0.1f, 5f));
                // Only a lower bound of 1 applies here; any larger value is kept.
                AddInputRow(rect, ref y, step, L("Max extent (% screen, no cap)", "最大幅度 (屏幕%，无上限)"), F(S.VisualizerSize), v => S.VisualizerSize = Mathf.Max(1f, v));
                AddValueRow(rect, ref y, step, L("Position", "显示位置"), VisualizerPositionText(S.VisualizerPosition), () => { S.VisualizerPosition = NextVisualizerPosition(S.VisualizerPosition); });
                // The bar count is shown as an integer. Entries are rounded and then clamped to 8
                // to 512, so "100.6" becomes 101 and "4" becomes 8.
                AddInputRow(rect, ref y, step, L("Bar density (8-512)", "频谱密度 (8-512)"), Mathf.RoundToInt(S.VisualizerBars).ToString(System.Globalization.CultureInfo.InvariantCulture), v => S.VisualizerBars = Mathf.Clamp(Mathf.RoundToInt(v), 8, 512));
                AddInputRow(rect, ref y, step, L("Gradient range (0-1)", "渐变范围 (0-1)"), F(S.VisualizerGradientRange), v => S.VisualizerGradientRange = Mathf.Clamp(v, 0f, 1f));
                AddInputRow(rect, ref y, step, L("Gradient speed", "渐变强度 (速度)"), F(S.VisualizerGradientSpeed), v => S.VisualizerGradientSpeed = Mathf.Clamp(v, 0f, 2f));
                AddValueRow(rect, ref y, step, L("Gradient mode", "渐变模式"), GradientModeText(S.VisualizerGradientMode), () => { S.VisualizerGradientMode = NextGradientMode(S.VisualizerGradientMode); });
                // RGB text is normalized to clamped "R,G,B"; an unparsable entry keeps the current
                // value.
                AddTextRow(rect, ref y, step, L("Color A RGB", "颜色 A RGB"), S.VisualizerColorA, v => S.VisualizerColorA = NormalizeRgbText(v, S.VisualizerColorA));
                AddTextRow(rect, ref y, step, L("Color B RGB", "颜色 B RGB"), S.VisualizerColorB, v => S.VisualizerColorB = NormalizeRgbText(v, S.VisualizerColorB));
                // Each space-separated color is normalized on its own; invalid ones are dropped,
                // and the old list is kept if none are valid.
                AddTextRow(rect, ref y, step, L("Multi RGB (space separated)", "多色 RGB（空格分隔）"), S.VisualizerColors, v => S.VisualizerColors = NormalizeRgbList(v, S.VisualizerColors));
                AddToggleRow(rect, ref y, step, L("X mirror", "X 轴镜像"), () => S.VisualizerMirrorX, () => { S.VisualizerMirrorX = !S.VisualizerMirrorX; });
                CreateLabelObject(rect, "VisInfo", L("Modes: FIXED 2 = A→B flow; RANGE = A↔B sweep; MULTI = RGB stops.\nRGB: R,G,B using ',' or '，'. Multi colors are separated by spaces.\nRange 0 = solid A; Gradient speed = animation speed.", "模式：FIXED 2=双色流动；RANGE=双色来回；MULTI=多色色标。\nRGB 格式：R,G,B，用 , 或 ， 分隔；多色之间用空格。\n渐变范围 0=颜色 A 单色；渐变强度=渐变速度。"), new Vector2(0f, -205f), new Vector2(480f, 82f), 11.5f, TextAlignmentOptions.TopLeft).enableWordWrapping = true;
            }
            else
            {
                // The presets page places its own widgets and does not use the row cursor y.
                BuildPresetsPage(rect);
            }

            // Resets only the fields of the current page, then saves and requests a rebuild so the
            // widgets show the defaults.
            CreateButtonAt(rect, "Reset", L("RESET PAGE", "重置本页"), new Vector2(-110f, -286f), new Vector2(180f, 36f), () => { ResetCurrentPage(); SaveAndRefresh(); });
            // Closing here only hides the panel; it is not destroyed until the next rebuild.
            CreateButtonAt(rect, "Close", L("CLOSE", "关闭"), new Vector2(110f, -286f), new Vector2(180f, 36f), () => { _panelOpen = false; if (_panel != null) _panel.SetActive(false); });
            return panel;
        }

        /// <summary>
        /// Formats with invariant culture and at most three decimals, dropping trailing zeros: 0.15
        /// gives "0.15" and 12.34567 gives "12.346". Input rows parse with the same culture.
        /// </summary>
        private static string F(float value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Numeric row: a label on the left and an input on the right. Typing applies parsable
        /// values as a live preview without saving; ending the edit commits and saves or restores,
        /// as described inside. Advances y by step.
        /// </summary>
        private void AddInputRow(RectTransform parent, ref float y, float step, string label, string value, Action<float> apply)
        {
            CreateLabel(parent, "Row", label, new Vector2(-140f, y), new Vector2(270f, 28f), 15f, TextAlignmentOptions.Left);
            // Last committed text for this row only, captured by both callbacks; it lives until
            // the panel is rebuilt.
            string committed = value;
            CreateInput(parent, "Input", value, new Vector2(160f, y), new Vector2(180f, 28f), text =>
            {
                // When editing ends, a parsable value is applied and saved. Unparsable text saves
                // nothing, applies the last committed value again over any live preview, and
                // requests a rebuild, which puts that value back into the box.
                // Parsing uses invariant culture with NumberStyles.Float, so "1.5" and "1e2" are
                // accepted but "1,5" is not.
                if (float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed))
                {
                    apply(parsed);
                    // Only a successful parse moves the restore point, so later bad input returns
                    // to this value.
                    committed = text;
                    LimbusCompanyLyrics.SaveAllSettings();
                }
                else
                {
                    // Undoes any live preview applied while typing invalid text.
                    if (float.TryParse(committed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float kept))
                        apply(kept);
                    _rebuildPending = _panelOpen;
                }
            }, text =>
            {
                // Live preview only: settings change but nothing is saved, and unparsable partial
                // input such as "-" is ignored.
                if (float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed))
                    apply(parsed);
            });
            // Advancing by the caller's step keeps all rows on one page evenly spaced.
            y -= step;
        }

        /// <summary>
        /// Free-text row: apply runs only when editing ends, with no live preview, and the settings
        /// are saved every time. The callers' normalizers fall back to the current value on bad
        /// text, but no rebuild is requested, so the box keeps the typed text until the panel is
        /// rebuilt.
        /// </summary>
        private void AddTextRow(RectTransform parent, ref float y, float step, string label, string value, Action<string> apply)
        {
            CreateLabel(parent, "Row", label, new Vector2(-140f, y), new Vector2(270f, 28f), 15f, TextAlignmentOptions.Left);
            CreateInput(parent, "Input", value, new Vector2(160f, y), new Vector2(180f, 28f), text => { apply(text); LimbusCompanyLyrics.SaveAllSettings(); }, null);
            y -= step;
        }

        /// <summary>
        /// The button label is read from getter once at build time. A click toggles the setting,
        /// saves and requests a rebuild, which redraws the label.
        /// </summary>
        private void AddToggleRow(RectTransform parent, ref float y, float step, string label, Func<bool> getter, Action toggle)
        {
            CreateLabel(parent, "Row", label, new Vector2(-140f, y), new Vector2(270f, 28f), 15f, TextAlignmentOptions.Left);
            CreateButtonAt(parent, "Value", BoolText(getter()), new Vector2(160f, y), new Vector2(180f, 28f), () => { toggle(); SaveAndRefresh(); });
            y -= step;
        }

        /// <summary>
        /// Like a toggle row, but the button text is a precomputed label and a click advances the
        /// value through its cycle.
        /// </summary>
        private void AddValueRow(RectTransform parent, ref float y, float step, string label, string value, Action next)
        {
            CreateLabel(parent, "Row", label, new Vector2(-140f, y), new Vector2(270f, 28f), 15f, TextAlignmentOptions.Left);
            CreateButtonAt(parent, "Value", value, new Vector2(160f, y), new Vector2(180f, 28f), () => { next(); SaveAndRefresh(); });
            y -= step;
        }

        /// <summary>
        /// Returns the entry after the normalized current mode, wrapping round. Example: "custom"
        /// is at index 4, and (4 + 1) % 5 = 0 gives "strict". A value not in the list counts as
        /// index 0, so the next one is "auto".
        /// </summary>
        private static string NextMode(string mode)
        {
            int index = Array.IndexOf(Modes, LimbusCompanyLyricsSettings.NormalizeMode(mode));
            if (index < 0) index = 0;
            return Modes[(index + 1) % Modes.Length];
        }

        /// <summary>
        /// Any normalized value not listed shows as AUTO.
        /// </summary>
        private static string ModeText(string mode) => LimbusCompanyLyricsSettings.NormalizeMode(mode) switch
        {
            "strict" => L("STRICT", "分区"),
            "mirror" => L("MIRROR", "镜像"),
            "below" => L("BELOW", "下方"),
            "custom" => L("CUSTOM", "自定义"),
            _ => L("AUTO", "自动")
        };

        /// <summary>
        /// Same wrap-round stepping over the ten anchors: "bottom-right" at index 9 goes to
        /// "random" at index 0.
        /// </summary>
        private static string NextAnchor(string anchor)
        {
            int index = Array.IndexOf(Anchors, LimbusCompanyLyricsSettings.NormalizeAnchor(anchor));
            if (index < 0) index = 0;
            return Anchors[(index + 1) % Anchors.Length];
        }

        /// <summary>
        /// Values other than the nine named anchors show as RANDOM.
        /// </summary>
        private static string AnchorText(string anchor) => LimbusCompanyLyricsSettings.NormalizeAnchor(anchor) switch
        {
            "top-left" => L("TOP LEFT", "左上"),
            "top" => L("TOP", "上中"),
            "top-right" => L("TOP RIGHT", "右上"),
            "left" => L("LEFT", "左中"),
            "center" => L("CENTER", "居中"),
            "right" => L("RIGHT", "右中"),
            "bottom-left" => L("BOTTOM LEFT", "左下"),
            "bottom" => L("BOTTOM", "下中"),
            "bottom-right" => L("BOTTOM RIGHT", "右下"),
            _ => L("RANDOM", "全屏随机")
        };

        /// <summary>
        /// Steps through the three gradient modes: "multi" wraps round to "range", and an unknown
        /// value counts as "range" and goes to "fixed2".
        /// </summary>
        private static string NextGradientMode(string mode)
        {
            int index = Array.IndexOf(GradientModes, LimbusCompanyLyricsSettings.NormalizeGradientMode(mode));
            if (index < 0) index = 0;
            return GradientModes[(index + 1) % GradientModes.Length];
        }

        /// <summary>
        /// Any value other than fixed2 or multi shows as RANGE.
        /// </summary>
        private static string GradientModeText(string mode) => LimbusCompanyLyricsSettings.NormalizeGradientMode(mode) switch
        {
            "fixed2" => L("FIXED 2", "固定双色"),
            "multi" => L("MULTI RGB", "多色渐变"),
            _ => L("RANGE x~y", "区间渐变")
        };

        /// <summary>
        /// Accepts R,G,B with ASCII or full-width commas and clamps each part to 0 to 255. Example:
        /// " 300 , -5，10" becomes "255,0,10". Parts after the third are ignored. Fewer than three
        /// parts or a non-integer part returns fallback, which may be null.
        /// </summary>
        private static string NormalizeRgbText(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            value = value.Replace('，', ',');
            var parts = value.Split(',');
            if (parts.Length >= 3 && int.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int r) &&
                int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int g) &&
                int.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int b))
            {
                r = Mathf.Clamp(r, 0, 255);
                g = Mathf.Clamp(g, 0, 255);
                b = Mathf.Clamp(b, 0, 255);
                return string.Format("{0},{1},{2}", r, g, b);
            }
            return fallback;
        }

        /// <summary>
        /// Splits on spaces, tabs, ';' and '|', then normalizes each piece with a null fallback so
        /// invalid pieces can be dropped. Example: "255,0,0 bad 0,0,300" becomes "255,0,0 0,0,255".
        /// Pieces are split before parsing, so "255, 0, 0" becomes three invalid pieces.
        /// </summary>
        private static string NormalizeRgbList(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            var parts = value.Split(new[] { ' ', '\t', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            var normalized = new System.Collections.Generic.List<string>();
            foreach (var part in parts)
            {
                var rgb = NormalizeRgbText(part, null);
                if (!string.IsNullOrEmpty(rgb)) normalized.Add(rgb);
            }
            if (normalized.Count == 0) return fallback;
            return string.Join(" ", normalized);
        }

        /// <summary>
        /// Wrap-round stepping over the five positions: "edge" goes back to "bottom", and an
        /// unknown value counts as "bottom" and moves to "top".
        /// </summary>
        private static string NextVisualizerPosition(string position)
        {
            int index = Array.IndexOf(VisualizerPositions, LimbusCompanyLyricsSettings.NormalizePosition(position));
            if (index < 0) index = 0;
            return VisualizerPositions[(index + 1) % VisualizerPositions.Length];
        }

        /// <summary>
        /// Values other than top, left, right and edge show as BOTTOM.
        /// </summary>
        private static string VisualizerPositionText(string position) => LimbusCompanyLyricsSettings.NormalizePosition(position) switch
        {
            "top" => L("TOP", "顶部"),
            "left" => L("LEFT", "左侧"),
            "right" => L("RIGHT", "右侧"),
            "edge" => L("EDGE RING", "四周暗角"),
            _ => L("BOTTOM", "底部")
        };

        /// <summary>
        /// Panel button anchored and pivoted at the parent's center, so positions are offsets from
        /// the panel's middle. Unlike CreateButton, it returns nothing and chooses the label font
        /// from its text.
        /// </summary>
        private void CreateButtonAt(RectTransform parent, string name, string text, Vector2 position, Vector2 size, Action onClick)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            var image = go.AddComponent<Image>();
            image.color = new Color(0.08f, 0.08f, 0.09f, 1f);
            var outline = go.AddComponent<Outline>();
            outline.effectColor = Gold;
            outline.effectDistance = new Vector2(0.8f, -0.8f);
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => onClick());

            var labelGo = new GameObject("Label", typeof(RectTransform));
            var labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.SetParent(rect, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            var label = labelGo.AddComponent<TextMeshProUGUI>();
            label.font = MenuFont(text);
            label.fontSize = 15f;
            label.alignment = TextAlignmentOptions.Midline;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.color = Bone;
            label.text = text;
        }

        /// <summary>
        /// Single-line input centered at position. Its text area is inset 8 units left and right
        /// and 2 top and bottom. onEndEdit runs when editing is committed, and onValueChanged runs
        /// on each edit.
        /// </summary>
        private TMP_InputField CreateInput(RectTransform parent, string name, string value, Vector2 position, Vector2 size, Action<string> onEndEdit, Action<string> onValueChanged = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            var image = go.AddComponent<Image>();
            image.color = new Color(0.08f, 0.08f, 0.09f, 1f);
            var outline = go.AddComponent<Outline>();
            outline.effectColor = Gold;
            outline.effectDistance = new Vector2(0.8f, -0.8f);

            var textGo = new GameObject("Text", typeof(RectTransform));
            var textRect = textGo.GetComponent<RectTransform>();
            textRect.SetParent(rect, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(8f, 2f);
            textRect.offsetMax = new Vector2(-8f, -2f);
            var text = textGo.AddComponent<TextMeshProUGUI>();
            text.font = MenuFont(value);
            text.fontSize = 15f;
            text.alignment = TextAlignmentOptions.Left;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.color = Bone;

            // The input field is added after its text child exists so textComponent and
            // textViewport can be set right away.
            var input = go.AddComponent<TMP_InputField>();
            input.targetGraphic = image;
            input.textComponent = text;
            input.textViewport = textRect;
            input.lineType = TMP_InputField.LineType.SingleLine;
            // The initial text is set before the listeners are attached, so filling the box does
            // not trigger a live preview or a font callback.
            input.text = value;
            input.onEndEdit.AddListener(v => onEndEdit(v));
            // The font is chosen again on every edit so typed text in a different script stays
            // renderable; the optional callback runs after that.
            input.onValueChanged.AddListener(v => { text.font = MenuFont(v); onValueChanged?.Invoke(v); });
            return input;
        }

        /// <summary>
        /// Turns "R,G,B" text, with ASCII or full-width commas, into uppercase hex, so "216,165,35"
        /// gives "#D8A523" with each part clamped to 0 to 255. Any other text is trimmed and
        /// returned with '#' in front, as in "fffeef" giving "#fffeef". Blank input returns
        /// fallback.
        /// </summary>
        private static string NormalizeColor(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            value = value.Trim().Replace('，', ',');
            if (value.Contains(","))
            {
                var parts = value.Split(',');
                if (parts.Length >= 3 &&
                    int.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int r) &&
                    int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int g) &&
                    int.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int b))
                {
                    r = Mathf.Clamp(r, 0, 255); g = Mathf.Clamp(g, 0, 255); b = Mathf.Clamp(b, 0, 255);
                    return $"#{r:X2}{g:X2}{b:X2}";
                }
            }
            if (!value.StartsWith("#")) return "#" + value;
            return value;
        }

        /// <summary>
        /// Same as CreateLabelObject for callers that need no reference to the label.
        /// </summary>
        private static void CreateLabel(RectTransform parent, string name, string text, Vector2 position, Vector2 size, float fontSize, TextAlignmentOptions alignment)
        {
            CreateLabelObject(parent, name, text, position, size, fontSize, alignment);
        }

        /// <summary>
        /// Center-anchored label that is unwrapped and ignores raycasts; it is returned so callers
        /// can enable wrapping or update the text later.
        /// </summary>
        private static TextMeshProUGUI CreateLabelObject(RectTransform parent, string name, string text, Vector2 position, Vector2 size, float fontSize, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            var label = go.AddComponent<TextMeshProUGUI>();
            label.font = MenuFont(text);
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.color = Bone;
            label.text = text;
            return label;
        }

        /// <summary>
        /// Toggle button text in the current language.
        /// </summary>
        private static string BoolText(bool value) => IsChinese() ? (value ? "开" : "关") : (value ? "ON" : "OFF");

        /// <summary>
        /// Reloads the preset list from LimbusCompanyPresets on every build, so the list shows
        /// saves and deletes at once. With N names there are ceil(N/8) pages; for 17 names, (17 +
        /// 7) / 8 = 3. Rows sit at y = 84 - i*36, from 84 down to -168.
        /// </summary>
        private void BuildPresetsPage(RectTransform rect)
        {
            LimbusCompanyPresets.Refresh();
            var names = LimbusCompanyPresets.Names;

            CreateLabel(rect, "PresetTitle", L("PRESETS", "预设"), new Vector2(0f, 200f), new Vector2(480f, 28f), 18f, TextAlignmentOptions.Midline);
            // The end-edit callback does nothing; the name is read from the box only when SAVE
            // CURRENT is clicked.
            _presetNameInput = CreateInput(rect, "PresetName", string.Empty, new Vector2(-70f, 160f), new Vector2(300f, 30f), _ => { });
            CreateButtonAt(rect, "PresetSave", L("SAVE CURRENT", "保存当前"), new Vector2(190f, 160f), new Vector2(120f, 30f), SavePresetFromPanel);
            _presetStatusText = CreateLabelObject(rect, "PresetStatus", string.Empty, new Vector2(0f, 127f), new Vector2(480f, 24f), 12.5f, TextAlignmentOptions.Midline);

            if (names.Count == 0)
            {
                CreateLabel(rect, "PresetEmpty", L("No presets yet. Type a name and click SAVE CURRENT.", "还没有预设。输入名称后点“保存当前”。"), new Vector2(0f, 50f), new Vector2(480f, 40f), 14f, TextAlignmentOptions.Midline);
            }
            else
            {
                int pageCount = Mathf.Max(1, (names.Count + PresetsPerPage - 1) / PresetsPerPage);
                // Clamping keeps the page index valid after deletions shrink the list.
                _presetPage = Mathf.Clamp(_presetPage, 0, pageCount - 1);
                int start = _presetPage * PresetsPerPage;
                for (int i = 0; i < PresetsPerPage; i++)
                {
                    int index = start + i;
                    if (index >= names.Count) break;
                    // A fresh local on each pass, so each button's lambda keeps its own preset
                    // name.
                    string presetName = names[index];
                    float y = 84f - i * 36f;
                    CreateButtonAt(rect, "Preset", presetName, new Vector2(-40f, y), new Vector2(380f, 30f), () => ApplyPresetFromPanel(presetName));
                    CreateButtonAt(rect, "PresetDelete", L("DEL", "删除"), new Vector2(200f, y), new Vector2(60f, 30f), () => DeletePresetFromPanel(presetName));
                }
                // Paging buttons stop at the first and last page through the clamp in
                // ChangePresetPage.
                CreateButtonAt(rect, "PresetPrev", "<", new Vector2(-150f, -215f), new Vector2(100f, 28f), () => ChangePresetPage(-1));
                CreateLabel(rect, "PresetPage", (_presetPage + 1) + " / " + pageCount, new Vector2(0f, -215f), new Vector2(120f, 24f), 13f, TextAlignmentOptions.Midline);
                CreateButtonAt(rect, "PresetNext", ">", new Vector2(150f, -215f), new Vector2(100f, 28f), () => ChangePresetPage(1));
            }

            CreateLabelObject(rect, "PresetHint", L("Click a preset to apply; X deletes; saving with the same name overwrites.", "点击预设名称应用；X 删除；用相同名称保存会覆盖。"), new Vector2(0f, -252f), new Vector2(480f, 28f), 12f, TextAlignmentOptions.Midline).enableWordWrapping = true;
        }

        /// <summary>
        /// Blank names are refused with a message and no save. A successful save goes back to the
        /// first page and rebuilds, which also clears the name box and status. A failed save keeps
        /// the panel as it is and shows a message.
        /// </summary>
        private void SavePresetFromPanel()
        {
            string name = _presetNameInput != null ? _presetNameInput.text : string.Empty;
            if (string.IsNullOrWhiteSpace(name)) { SetPresetStatus(L("Enter a preset name.", "请输入预设名称。")); return; }
            if (LimbusCompanyPresets.Save(name)) { _presetPage = 0; RebuildPanel(); }
            else SetPresetStatus(L("Save failed.", "保存失败。"));
        }

        /// <summary>
        /// A successful apply rebuilds so every row shows the applied values; on failure only the
        /// status line changes.
        /// </summary>
        private void ApplyPresetFromPanel(string name)
        {
            if (LimbusCompanyPresets.Apply(name)) RebuildPanel();
            else SetPresetStatus(L("Apply failed.", "应用失败。"));
        }

        /// <summary>
        /// The result of Delete is not checked. The list goes back to its first page and is
        /// rebuilt, reloading names from the store.
        /// </summary>
        private void DeletePresetFromPanel(string name)
        {
            LimbusCompanyPresets.Delete(name);
            _presetPage = 0;
            RebuildPanel();
        }

        /// <summary>
        /// Counts pages from a fresh reload rather than from the last build, so paging stays in
        /// range even if presets changed in between.
        /// </summary>
        private void ChangePresetPage(int delta)
        {
            LimbusCompanyPresets.Refresh();
            int pageCount = Mathf.Max(1, (LimbusCompanyPresets.Names.Count + PresetsPerPage - 1) / PresetsPerPage);
            _presetPage = Mathf.Clamp(_presetPage + delta, 0, pageCount - 1);
            RebuildPanel();
        }

        /// <summary>
        /// The status label is absent until the presets page has been built.
        /// </summary>
        private void SetPresetStatus(string text)
        {
            if (_presetStatusText == null) return;
            _presetStatusText.font = MenuFont(text);
            _presetStatusText.text = text;
        }

        /// <summary>
        /// Resets only the page that is showing. The presets page (5) has no case, so its reset
        /// button changes nothing but still saves and rebuilds.
        /// </summary>
        private void ResetCurrentPage()
        {
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            switch (_page)
            {
                case 0: ResetLayout(s); break;
                case 1: ResetText(s); break;
                case 2: ResetMotion(s); break;
                case 3: ResetTranslation(s); break;
                case 4: ResetVisualizer(s); break;
            }
        }

        /// <summary>
        /// Layout defaults: full 0 to 100 position range, random anchor, random position and angle,
        /// and the anti-overlap values.
        /// </summary>
        private static void ResetLayout(LimbusCompanyLyricsSettings s)
        {
            s.PosXMin = 0f; s.PosXMax = 100f; s.PosYMin = 0f; s.PosYMax = 100f; s.PositionAnchor = "random"; s.RandomPosition = true; s.RandomAngle = true;
            s.Zoom = 100f; s.AngleMin = -10f; s.AngleMax = 10f; s.Delay = 0;
            s.AvoidWindow = 6f; s.AvoidGap = 30f; s.AvoidStep = 10f;
        }

        /// <summary>
        /// Text defaults; this also resets FontFamily, which has no row on the text page.
        /// </summary>
        private static void ResetText(LimbusCompanyLyricsSettings s)
        {
            s.TextColor = "#fffeef"; s.StrokeColor = "#d8a523"; s.StrokeWidth = 0.6f; s.Spacing = 4f;
            s.GlowColor = "#d8a523"; s.GlowEnabled = true; s.GlowSize = 13f; s.GlowAlpha = 23f;
            s.FontSize = 40f; s.FontFamily = "等线 Light";
        }

        /// <summary>
        /// Motion defaults for both motion sub-pages, including the glitch options and the Enabled
        /// and ReplaceOriginal toggles shown on the main motion page.
        /// </summary>
        private static void ResetMotion(LimbusCompanyLyricsSettings s)
        {
            s.ShakeIntensity = 1f; s.ShakeSpeed = 119f; s.FadeSpeed = 6f; s.RiseSpeed = 0f;
            s.TypewriterEnabled = false; s.TypewriterSpeed = 12f;
            s.PerspectiveEnabled = true; s.PerspXStrength = 10f; s.PerspYStrength = 0f;
            s.GlitchEnabled = false; s.GlitchIntensity = 35; s.GlitchSpeed = 1;
            s.GlitchReactiveEnabled = true; s.GlitchReactiveStrength = 70; s.GlitchReactiveDuration = 0.15f;
            s.Enabled = true; s.ReplaceOriginal = true;
        }

        /// <summary>
        /// Translation defaults, including anti-overlap mode "strict" and a custom offset that is
        /// zero in X and negative in Y.
        /// </summary>
        private static void ResetTranslation(LimbusCompanyLyricsSettings s)
        {
            s.TranslationEnabled = true; s.TranslationFontSize = 0f; s.TranslationScale = 0.75f; s.TranslationColor = "#d8d8d8";
            s.AntiOverlapMode = "strict"; s.CustomOffsetX = 0f; s.CustomOffsetY = -140f;
        }

        /// <summary>
        /// Visualizer defaults; the color strings use the same "R,G,B" and space-separated list
        /// forms that NormalizeRgbText and NormalizeRgbList produce.
        /// </summary>
        private static void ResetVisualizer(LimbusCompanyLyricsSettings s)
        {
            s.VisualizerEnabled = false; s.VisualizerAmplitude = 1f; s.VisualizerSize = 50f; s.VisualizerPosition = "bottom";
            s.VisualizerBars = 96; s.VisualizerGradientRange = 1f; s.VisualizerGradientSpeed = 0.08f; s.VisualizerGradientMode = "range";
            s.VisualizerColorA = "216,165,35"; s.VisualizerColorB = "0,229,255";
            s.VisualizerColors = "255,0,0 255,165,0 255,255,0 0,255,0 0,140,255 160,0,255";
            s.VisualizerMirrorX = false;
        }

        /// <summary>
        /// Saves all settings at once. The rebuild is deferred to Update and requested only while
        /// the panel is open, so changes made while it is closed do not recreate it.
        /// </summary>
        private void SaveAndRefresh(bool rebuild = true)
        {
            LimbusCompanyLyrics.SaveAllSettings();
            if (rebuild) _rebuildPending = _panelOpen;
        }
    }
}
