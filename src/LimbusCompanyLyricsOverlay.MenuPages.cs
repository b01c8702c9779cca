/*
 * Builds the pages of an in-game BGM menu panel from Unity UI objects created at runtime, and
 * handles their callbacks. The playback controls bind a seek slider, a time label and a pause
 * button to _bgmSource, and UpdateBgmPlaybackUi pushes audio state back into them without firing
 * their listeners. The display page edits LimbusCompanyLyrics.Settings: most handlers clamp the
 * value, call SaveAllSettings, refresh their own widgets and then call UpdateBgmPanelStatus.
 * Preset, track, language and restore actions change state and call RebuildBgmPanelUi, so page
 * positions survive in _presetPage and _bgmListOffset. Cached strings such as _bgmLastTimeText let
 * repeated refreshes skip TextMeshPro updates when nothing changed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jukebox.LimbusCompany
{
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour
    {
        /// <summary>
        /// Hand-builds the seek slider with the same layout as CreateUiSlider, but its listener
        /// seeks audio. The slider, time label and pause label go into fields that
        /// UpdateBgmPlaybackUi reads, and that method runs at the end to sync them with the current
        /// source.
        /// </summary>
        private void BuildBgmPlaybackControls(RectTransform parent)
        {
            var seekHost = CreateUiObject("SeekBar", parent, new Vector2(0f, -120f), new Vector2(600f, 16f));
            var seekBg = seekHost.gameObject.AddComponent<Image>();
            seekBg.color = new Color(0.16f, 0.16f, 0.18f, 1f);
            seekBg.raycastTarget = true;
            // Zero offsets and 0..1 anchors stretch the fill area and the fill over the whole bar,
            // so the Slider can resize the fill to show progress.
            var seekFillArea = CreateUiObject("FillArea", seekHost, Vector2.zero, new Vector2(600f, 16f));
            seekFillArea.anchorMin = Vector2.zero;
            seekFillArea.anchorMax = Vector2.one;
            seekFillArea.offsetMin = Vector2.zero;
            seekFillArea.offsetMax = Vector2.zero;
            var seekFill = CreateUiObject("Fill", seekFillArea, Vector2.zero, new Vector2(600f, 16f));
            seekFill.anchorMin = Vector2.zero;
            seekFill.anchorMax = Vector2.one;
            seekFill.offsetMin = Vector2.zero;
            seekFill.offsetMax = Vector2.zero;
            var seekFillImg = seekFill.gameObject.AddComponent<Image>();
            seekFillImg.color = new Color(0.847f, 0.647f, 0.137f, 1f);
            seekFillImg.raycastTarget = false;
            var seek = seekHost.gameObject.AddComponent<Slider>();
            seek.fillRect = seekFill;
            // There is no handle. The background image is the raycast target, so clicking or
            // dragging anywhere on the bar moves the value.
            seek.handleRect = null;
            seek.targetGraphic = seekBg;
            seek.direction = Slider.Direction.LeftToRight;
            seek.minValue = 0f;
            seek.maxValue = 1f;
            // The value is set before the listener is attached, so building the bar never seeks.
            // The 0..1 range is replaced with the clip length by UpdateBgmPlaybackUi.
            seek.value = 0f;
            seek.onValueChanged.AddListener(OnBgmSeekChanged);
            _bgmSeekSlider = seek;
            _bgmTimeText = CreateUiLabel(parent, "--:-- / --:--",
                new Vector2(0f, -148f), new Vector2(600f, 24f),
                14f, TextAlignmentOptions.Center);

            var pauseButton = CreateUiButton(parent, IsZh ? "暂停" : "PAUSE", new Vector2(0f, -186f), new Vector2(180f, 36f),
                ToggleBgmPlayback, 15f);
            // The label is kept so its text and font can be swapped between PAUSE and RESUME
            // without rebuilding the button.
            _bgmPauseLabel = pauseButton.GetComponentInChildren<TextMeshProUGUI>();
            UpdateBgmPlaybackUi();
        }

        /// <summary>
        /// Only user input reaches here in practice, because UpdateBgmPlaybackUi moves the slider
        /// with SetValueWithoutNotify. Example: for a 10 s clip at 44100 Hz, a value of 10 clamps
        /// to 10 - 1/44100, about 9.99998 s.
        /// </summary>
        private void OnBgmSeekChanged(float value)
        {
            if (_bgmSource == null || _bgmSource.clip == null) return;
            // The slider value is used directly as seconds, which holds because
            // UpdateBgmPlaybackUi sets maxValue to the clip length. The end itself is outside the
            // clip's playable range, so the right end seeks to its last sample.
            _bgmSource.time = Mathf.Clamp(value, 0f, Mathf.Max(0f, _bgmSource.clip.length - 1f / _bgmSource.clip.frequency));
        }

        /// <summary>
        /// Pauses a playing source and unpauses any other one, then refreshes at once so the button
        /// label flips without waiting for the next refresh.
        /// </summary>
        private void ToggleBgmPlayback()
        {
            if (_bgmSource == null || _bgmSource.clip == null) return;
            if (_bgmSource.isPlaying) _bgmSource.Pause();
            else _bgmSource.UnPause();
            UpdateBgmPlaybackUi();
        }

        /// <summary>
        /// Returns early until the playback controls exist, so it can be called before or without
        /// BuildBgmPlaybackControls.
        /// </summary>
        private void UpdateBgmPlaybackUi()
        {
            if (_bgmSeekSlider == null) return;
            var src = _bgmSource;
            var hasClip = src != null && src.clip != null;

            if (hasClip)
            {
                // The 0.01 floor keeps the slider range non-empty for a zero-length clip.
                var len = Mathf.Max(0.01f, src.clip.length);
                // maxValue is written only when it differs, so repeated refreshes don't reassign
                // it.
                if (!Mathf.Approximately(_bgmSeekSlider.maxValue, len)) _bgmSeekSlider.maxValue = len;
                var t = Mathf.Clamp(src.time, 0f, len);
                // Without notify, moving the slider to the playback time would call
                // OnBgmSeekChanged and seek to where the audio already is.
                _bgmSeekSlider.SetValueWithoutNotify(t);
                // Example: time 75.4 s on a 200 s clip gives "01:15 / 03:20". The text is only
                // written when it differs from the last string sent.
                var next = FormatPlaybackTime(t) + " / " + FormatPlaybackTime(len);
                if (next != _bgmLastTimeText && _bgmTimeText != null) { _bgmLastTimeText = next; _bgmTimeText.text = next; }
            }
            else
            {
                // With no clip, the slider resets to 0..1 at 0 and the label shows the
                // placeholder, written only once.
                _bgmSeekSlider.maxValue = 1f;
                _bgmSeekSlider.SetValueWithoutNotify(0f);
                if (_bgmTimeText != null && _bgmLastTimeText != "--:-- / --:--")
                {
                    _bgmLastTimeText = "--:-- / --:--";
                    _bgmTimeText.text = _bgmLastTimeText;
                }
            }

            // The label names the action a click would take: PAUSE while playing, RESUME when
            // paused, stopped or without a clip.
            var pauseText = hasClip && src.isPlaying
                ? (IsZh ? "暂停" : "PAUSE")
                : (IsZh ? "继续" : "RESUME");
            if (_bgmPauseLabel != null && pauseText != _bgmLastPauseText)
            {
                _bgmLastPauseText = pauseText;
                // The font is chosen from the text itself, so Chinese and English labels each get
                // a font that MenuFont picks for them.
                _bgmPauseLabel.font = LimbusCompanyFonts.MenuFont(pauseText);
                _bgmPauseLabel.text = pauseText;
            }
        }

        /// <summary>
        /// Negative, NaN and infinite input give the placeholder. Otherwise the value is floored to
        /// whole seconds. Minutes do not wrap into hours, so 3725 s formats as "62:05".
        /// </summary>
        private static string FormatPlaybackTime(float seconds)
        {
            if (seconds < 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)) return "--:--";
            var total = Mathf.FloorToInt(seconds);
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        // "⚙ 设置" card: the standalone Settings host (LimbusCompanyLocalization).
        private void BuildBgmSettingsPage(RectTransform parent)
        {
            var host = CreateUiObject("SettingsHost", parent, new Vector2(0f, -10f), new Vector2(560f, 660f));
            // The settings component is looked up once and cached. If this GameObject has none,
            // the page is left as an empty host.
            if (_settingsUi is null) _settingsUi = GetComponent<LimbusCompanyLocalization>();
            _settingsUi?.OpenStandalone(host);
        }

        // "🎵 桌面 BGM" card: language, lyrics toggles, now-playing layout/size,
        // glitch filter.
        private void BuildBgmDisplayPage(RectTransform parent)
        {
            // Settings may be null. Every widget below then falls back to a fixed default instead
            // of failing.
            var s = LimbusCompanyLyrics.Settings;

            // 界面语言 (UI language)
            CreateUiLabel(parent, IsZh ? "界面语言" : "LANGUAGE",
                new Vector2(0f, 260f), new Vector2(280f, 30f),
                16f, TextAlignmentOptions.Center);
            // The active language's button gets the dark gold tint. Passing null keeps the
            // button's default color.
            CreateUiButton(parent, "中文", new Vector2(0f, 212f), new Vector2(240f, 40f),
                () => SetUiLanguage("zh"), 16f, IsZh ? new Color(0.24f, 0.2f, 0.08f, 1f) : (Color?)null);
            CreateUiButton(parent, "ENGLISH", new Vector2(0f, 162f), new Vector2(240f, 40f),
                () => SetUiLanguage("en"), 16f, IsZh ? (Color?)null : new Color(0.24f, 0.2f, 0.08f, 1f));

            // 歌词显示 (lyrics on/off) + 曲绘/歌名 (now-playing on/off)
            var lyricsOn = s == null || s.Enabled;
            // With no settings loaded, lyrics are labeled ON but now-playing is labeled OFF. These
            // labels are fixed when the page is built.
            var nowPlayingOn = s != null && s.NowPlayingEnabled;
            CreateUiButton(parent, (IsZh ? "歌词显示：" : "LYRICS: ") + (lyricsOn ? "ON" : "OFF"),
                new Vector2(0f, 100f), new Vector2(240f, 40f),
                ToggleLyricsDisplay, 16f);
            CreateUiButton(parent, (IsZh ? "曲绘 / 歌名：" : "NOW PLAYING: ") + (nowPlayingOn ? "ON" : "OFF"),
                new Vector2(0f, 50f), new Vector2(240f, 40f),
                ToggleNowPlaying, 16f);

            CreateUiLabel(parent, IsZh ? "曲绘 / 文字大小" : "COVER / TEXT SIZE",
                new Vector2(0f, -10f), new Vector2(320f, 28f),
                15f, TextAlignmentOptions.Center);
            // The 10..120 range and the fallback of 32 match the clamps in OnNpSizeChanged and
            // UpdateNpSizeUi and the default in ResetNowPlayingLayout.
            _npSizeSlider = CreateUiSlider(parent, new Vector2(0f, -40f), new Vector2(320f, 18f),
                10f, 120f, s != null ? s.CoverSize : 32f, OnNpSizeChanged);
            // The label starts empty. UpdateNpSizeUi fills it at the end of the build and after
            // each change.
            _npSizeValueText = CreateUiLabel(parent, string.Empty, new Vector2(0f, -66f), new Vector2(200f, 24f),
                13f, TextAlignmentOptions.Center);
            CreateUiButton(parent, IsZh ? "重置位置与大小" : "RESET POSITION & SIZE", new Vector2(0f, -106f), new Vector2(280f, 34f),
                ResetNowPlayingLayout, 14f);
            CreateUiButton(parent, IsZh ? "调整曲绘" : "ADJUST COVER", new Vector2(230f, -106f), new Vector2(160f, 34f),
                EnterNowPlayingMouseAdjust, 14f);

            CreateUiLabel(parent, IsZh ? "故障滤镜" : "GLITCH FILTER",
                new Vector2(0f, -140f), new Vector2(320f, 28f),
                15f, TextAlignmentOptions.Center);
            // The button text starts empty. UpdateGlitchUi sets it to ON or OFF.
            _glitchToggleButton = CreateUiButton(parent, string.Empty, new Vector2(0f, -172f), new Vector2(240f, 36f),
                ToggleGlitchFilter, 15f);
            CreateUiLabel(parent, IsZh ? "故障强度" : "GLITCH INTENSITY", new Vector2(0f, -206f), new Vector2(320f, 26f),
                14f, TextAlignmentOptions.Center);
            _glitchSlider = CreateUiSlider(parent, new Vector2(0f, -230f), new Vector2(320f, 18f),
                0f, 100f, s != null ? s.GlitchIntensity : 35f, OnGlitchIntensityChanged);
            _glitchValueText = CreateUiLabel(parent, string.Empty, new Vector2(0f, -254f), new Vector2(200f, 24f),
                13f, TextAlignmentOptions.Center);
            CreateUiLabel(parent, IsZh ? "故障频闪速度" : "GLITCH STROBE SPEED", new Vector2(0f, -280f), new Vector2(320f, 26f),
                14f, TextAlignmentOptions.Center);
            _glitchSpeedSlider = CreateUiSlider(parent, new Vector2(0f, -304f), new Vector2(320f, 18f),
                0.1f, 5f, s != null ? s.GlitchSpeed : 1f, OnGlitchSpeedChanged);
            _glitchSpeedValueText = CreateUiLabel(parent, string.Empty, new Vector2(0f, -328f), new Vector2(200f, 24f),
                13f, TextAlignmentOptions.Center);

            CreateUiLabel(parent, IsZh ? "频谱位置" : "VISUALIZER POSITION", new Vector2(-80f, -356f), new Vector2(180f, 26f), 14f, TextAlignmentOptions.Center);
            // The label is computed once at build time. CycleVisualizerPosition calls
            // RefreshBgmUiForChange to show the new value.
            CreateUiButton(parent, VisualizerPositionLabel(), new Vector2(-80f, -384f), new Vector2(170f, 34f),
                CycleVisualizerPosition, 14f);

            // These run last, because they need the sliders and value labels created above.
            UpdateNpSizeUi();
            UpdateGlitchUi();
        }

        /// <summary>
        /// Builds a bar slider with a stretched gold fill and no handle. The starting value is
        /// clamped into min..max.
        /// </summary>
        private Slider CreateUiSlider(RectTransform parent, Vector2 position, Vector2 size,
            float min, float max, float value, Action<float> onChange)
        {
            var host = CreateUiObject("Slider", parent, position, size);
            var bg = host.gameObject.AddComponent<Image>();
            bg.color = new Color(0.16f, 0.16f, 0.18f, 1f);
            bg.raycastTarget = true;
            var fillArea = CreateUiObject("FillArea", host, Vector2.zero, size);
            fillArea.anchorMin = Vector2.zero;
            fillArea.anchorMax = Vector2.one;
            fillArea.offsetMin = Vector2.zero;
            fillArea.offsetMax = Vector2.zero;
            var fill = CreateUiObject("Fill", fillArea, Vector2.zero, size);
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;
            var fillImg = fill.gameObject.AddComponent<Image>();
            fillImg.color = new Color(0.847f, 0.647f, 0.137f, 1f);
            fillImg.raycastTarget = false;
            var slider = host.gameObject.AddComponent<Slider>();
            slider.fillRect = fill;
            slider.handleRect = null;
            slider.targetGraphic = bg;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            // Setting the start value without notify keeps building the page from calling
            // onChange, which would otherwise save settings.
            slider.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
            slider.onValueChanged.AddListener(v => onChange(v));
            return slider;
        }

        /// <summary>
        /// Drag events fire for each value change, so settings are saved on every step of a drag.
        /// </summary>
        private void OnNpSizeChanged(float value)
        {
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            s.CoverSize = Mathf.Clamp(value, 10f, 120f);
            LimbusCompanyLyrics.SaveAllSettings();
            // UpdateNpSizeUi writes the slider back without notify, so this does not call itself
            // again.
            UpdateNpSizeUi();
            UpdateBgmPanelStatus();
        }

        private void UpdateNpSizeUi()
        {
            if (_npSizeSlider == null) return;
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            // The label shows the clamped size rounded to an integer, e.g. 32.6 shows "33". The
            // text is only written when it changed.
            var v = Mathf.Clamp(s.CoverSize, 10f, 120f);
            _npSizeSlider.SetValueWithoutNotify(v);
            if (_npSizeValueText != null)
            {
                var text = Mathf.RoundToInt(v).ToString();
                if (_npSizeValueText.text != text) _npSizeValueText.text = text;
            }
        }

        // Restores the default cover size and snaps the cover back to its home spot.
        private void ResetNowPlayingLayout()
        {
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            // Position and size are written together and saved once, then the slider and panel
            // status refresh to the defaults.
            s.CoverPosX = 2f;
            s.CoverPosY = 90f;
            s.CoverSize = 32f;
            LimbusCompanyLyrics.SaveAllSettings();
            UpdateNpSizeUi();
            UpdateBgmPanelStatus();
        }

        private void ToggleGlitchFilter()
        {
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            // Flips the stored flag, saves it, and refreshes so the button shows the new ON or OFF
            // state.
            s.GlitchEnabled = !s.GlitchEnabled;
            LimbusCompanyLyrics.SaveAllSettings();
            UpdateGlitchUi();
            UpdateBgmPanelStatus();
        }

        private void OnGlitchIntensityChanged(float value)
        {
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            // The 0..100 clamp matches the slider range and the clamps used in UpdateGlitchUi.
            s.GlitchIntensity = Mathf.Clamp(value, 0f, 100f);
            LimbusCompanyLyrics.SaveAllSettings();
            UpdateGlitchUi();
            UpdateBgmPanelStatus();
        }

        private void OnGlitchSpeedChanged(float value)
        {
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            // The 0.1..5 clamp matches the speed slider range, so the stored speed never leaves
            // it.
            s.GlitchSpeed = Mathf.Clamp(value, 0.1f, 5f);
            LimbusCompanyLyrics.SaveAllSettings();
            UpdateGlitchUi();
            UpdateBgmPanelStatus();
        }

        private void CycleVisualizerPosition()
        {
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            // Each click advances one step and wraps around. Example: "left" is at index 2, so it
            // becomes "right"; "edge" at index 4 wraps to "bottom". A value not in the list counts
            // as index 0, so it becomes "top".
            var order = new[] { "bottom", "top", "left", "right", "edge" };
            var index = Array.IndexOf(order, LimbusCompanyLyricsSettings.NormalizePosition(s.VisualizerPosition));
            if (index < 0) index = 0;
            s.VisualizerPosition = order[(index + 1) % order.Length];
            LimbusCompanyLyrics.SaveAllSettings();
            RefreshBgmUiForChange();
        }

        private string VisualizerPositionLabel()
        {
            // Missing settings or a null position fall back to "bottom". Any value other than top,
            // left, right or edge also shows the bottom label. The current UI language is listed
            // first.
            switch (LimbusCompanyLyricsSettings.NormalizePosition(LimbusCompanyLyrics.Settings?.VisualizerPosition ?? "bottom"))
            {
                case "top": return IsZh ? "顶部 / TOP" : "TOP / 顶部";
                case "left": return IsZh ? "左侧 / LEFT" : "LEFT / 左侧";
                case "right": return IsZh ? "右侧 / RIGHT" : "RIGHT / 右侧";
                case "edge": return IsZh ? "四周暗角 / EDGE" : "EDGE / 四周暗角";
                default: return IsZh ? "底部 / BOTTOM" : "BOTTOM / 底部";
            }
        }

        /// <summary>
        /// Each widget is null-checked on its own, so this works on pages where only some of them
        /// were built.
        /// </summary>
        private void UpdateGlitchUi()
        {
            if (_glitchSlider == null) return;
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            _glitchSlider.SetValueWithoutNotify(Mathf.Clamp(s.GlitchIntensity, 0f, 100f));
            if (_glitchToggleButton != null)
            {
                // The label is looked up on every call because only the button itself is stored.
                var label = _glitchToggleButton.GetComponentInChildren<TextMeshProUGUI>();
                if (label != null) label.text = s.GlitchEnabled ? (IsZh ? "开启" : "ON") : (IsZh ? "关闭" : "OFF");
            }
            if (_glitchValueText != null)
            {
                var text = Mathf.RoundToInt(Mathf.Clamp(s.GlitchIntensity, 0f, 100f)).ToString();
                if (_glitchValueText.text != text) _glitchValueText.text = text;
            }
            if (_glitchSpeedSlider != null)
            {
                _glitchSpeedSlider.SetValueWithoutNotify(Mathf.Clamp(s.GlitchSpeed, 0.1f, 5f));
            }
            if (_glitchSpeedValueText != null)
            {
                // The speed shows one decimal place, e.g. 1.04 shows "1.0". The text is only
                // written when it changed.
                var text = Mathf.Clamp(s.GlitchSpeed, 0.1f, 5f).ToString("0.0");
                if (_glitchSpeedValueText.text != text) _glitchSpeedValueText.text = text;
            }
        }

        private void BuildBgmPresetsPage(RectTransform parent)
        {
            // Refresh runs before Names is read, so the list shows the presets as they are now.
            LimbusCompanyPresets.Refresh();
            var names = LimbusCompanyPresets.Names;

            CreateUiLabel(parent, IsZh ? "预设" : "PRESETS",
                new Vector2(0f, 260f), new Vector2(600f, 32f),
                20f, TextAlignmentOptions.Center);

            _presetNameInput = CreateUiInput(parent, string.Empty, new Vector2(-90f, 205f), new Vector2(380f, 36f));
            CreateUiButton(parent, IsZh ? "保存当前" : "SAVE CURRENT", new Vector2(225f, 205f), new Vector2(150f, 36f),
                SavePresetFromUi, 15f);
            _presetStatusText = CreateUiLabel(parent, string.Empty, new Vector2(0f, 160f), new Vector2(600f, 26f), 13f,
                TextAlignmentOptions.Center);

            if (names.Count == 0)
            {
                CreateUiLabel(parent, IsZh ? "还没有预设。输入名称后点“保存当前”。" : "No presets yet. Type a name and click SAVE CURRENT.",
                    new Vector2(0f, 60f), new Vector2(600f, 40f),
                    15f, TextAlignmentOptions.Center);
            }
            else
            {
                // Ceiling division by 8 rows per page, with a minimum of one page. Example: 17
                // presets give (17+7)/8 = 3 pages.
                var pages = Mathf.Max(1, (names.Count + 8 - 1) / 8);
                // The stored page is clamped because the list may have shrunk since the page was
                // chosen.
                _presetPage = Mathf.Clamp(_presetPage, 0, pages - 1);
                var start = _presetPage * 8;
                for (var row = 0; row < 8; row++)
                {
                    var index = start + row;
                    if (index >= names.Count) break;
                    var name = names[index];
                    // Rows step 44 units down from y = 110, so the eighth row sits at 110 - 7*44 =
                    // -198, above the pager row at -260.
                    var y = 110f - row * 44f;
                    CreateUiButton(parent, name, new Vector2(-60f, y), new Vector2(440f, 36f),
                        () => ApplyPresetFromUi(name), 14f);
                    CreateUiButton(parent, IsZh ? "删除" : "DEL", new Vector2(245f, y), new Vector2(60f, 36f),
                        () => DeletePresetFromUi(name), 12.5f, new Color(0.32f, 0.09f, 0.09f, 1f));
                }
                CreateUiButton(parent, IsZh ? "上一页" : "< PAGE", new Vector2(-190f, -260f), new Vector2(160f, 36f),
                    () => ChangePresetPage(-1), 14f);
                CreateUiLabel(parent, (_presetPage + 1) + " / " + pages, new Vector2(0f, -260f), new Vector2(160f, 28f),
                    14f, TextAlignmentOptions.Center);
                CreateUiButton(parent, IsZh ? "下一页" : "PAGE >", new Vector2(190f, -260f), new Vector2(160f, 36f),
                    () => ChangePresetPage(1), 14f);
            }
            CreateUiLabel(parent, IsZh ? "点击预设名称应用；X 删除；用相同名称保存会覆盖。" : "Click a preset to apply; X deletes; saving with the same name overwrites.",
                new Vector2(0f, -305f), new Vector2(600f, 32f),
                12.5f, TextAlignmentOptions.Center, true);
        }

        /// <summary>
        /// Builds a single-line TextMeshPro input field. The text is inset 8 units left and right
        /// and 2 units top and bottom inside an outlined dark box.
        /// </summary>
        private TMP_InputField CreateUiInput(RectTransform parent, string value, Vector2 position, Vector2 size)
        {
            var host = CreateUiObject("Input", parent, position, size);
            var image = host.gameObject.AddComponent<Image>();
            image.color = new Color(0.09f, 0.09f, 0.1f, 1f);
            var outline = host.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.776f, 0.635f, 0.29f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);

            var textObj = CreateUiObject("Text", host, Vector2.zero, size);
            textObj.anchorMin = Vector2.zero;
            textObj.anchorMax = Vector2.one;
            textObj.offsetMin = new Vector2(8f, 2f);
            textObj.offsetMax = new Vector2(-8f, -2f);
            var text = textObj.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = LimbusCompanyFonts.MenuFont(value);
            text.fontSize = 15f;
            text.color = new Color(0.937f, 0.902f, 0.812f, 1f);
            text.alignment = TextAlignmentOptions.Left;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;

            var input = host.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = image;
            input.textComponent = text;
            input.textViewport = textObj;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.text = value;
            // The font is re-picked from the typed text on each change, so switching between Latin
            // and Chinese characters keeps a font that MenuFont selects for that text.
            input.onValueChanged.AddListener(v => text.font = LimbusCompanyFonts.MenuFont(v));
            return input;
        }

        private void SavePresetFromUi()
        {
            var name = _presetNameInput != null ? _presetNameInput.text : string.Empty;
            // A blank or whitespace-only name is rejected with a status message before
            // LimbusCompanyPresets is called.
            if (string.IsNullOrWhiteSpace(name))
            {
                SetPresetStatus(IsZh ? "请输入预设名称。" : "Enter a preset name.");
                return;
            }
            if (LimbusCompanyPresets.Save(name))
            {
                // After a successful save the list returns to its first page and the panel is
                // rebuilt.
                _presetPage = 0;
                RebuildBgmPanelUi();
            }
            else SetPresetStatus(IsZh ? "保存失败。" : "Save failed.");
        }

        private void ApplyPresetFromUi(string name)
        {
            // A successful apply rebuilds the whole panel, so every widget shows the new settings.
            // On failure, only the status line changes.
            if (LimbusCompanyPresets.Apply(name))
                RebuildBgmPanelUi();
            else
                SetPresetStatus(IsZh ? "应用失败。" : "Apply failed.");
        }

        private void DeletePresetFromUi(string name)
        {
            // The result of Delete is not checked. The list always returns to the first page and
            // the panel is rebuilt.
            LimbusCompanyPresets.Delete(name);
            _presetPage = 0;
            RebuildBgmPanelUi();
        }

        private void ChangePresetPage(int delta)
        {
            LimbusCompanyPresets.Refresh();
            // The page count is computed from a fresh list with the same ceiling division as the
            // presets page. The new page is clamped to 0..pages-1.
            var pages = Mathf.Max(1, (LimbusCompanyPresets.Names.Count + 8 - 1) / 8);
            _presetPage = Mathf.Clamp(_presetPage + delta, 0, pages - 1);
            RebuildBgmPanelUi();
        }

        private void SetPresetStatus(string text)
        {
            if (_presetStatusText == null) return;
            _presetStatusText.font = LimbusCompanyFonts.MenuFont(text);
            _presetStatusText.text = text;
        }

        private void SelectBgmTrack(int index)
        {
            // Out-of-range indices are ignored. Otherwise the chosen track is stored in settings
            // (when they exist) and the panel is rebuilt.
            if (index < 0 || index >= _bgmTracks.Length) return;
            _bgmIndex = index;
            var s = LimbusCompanyLyrics.Settings;
            if (s != null)
            {
                s.BgmTrack = _bgmTracks[index];
                LimbusCompanyLyrics.SaveAllSettings();
            }
            RebuildBgmPanelUi();
        }

        private void ChangeBgmTrackPage(int delta)
        {
            if (_bgmTracks.Length == 0) return;
            // _bgmListOffset is always kept at a multiple of 8. Example: 20 tracks give 3 pages;
            // from offset 16, delta +1 clamps to page 2, so the offset stays 16.
            var pages = Mathf.Max(1, (_bgmTracks.Length + 8 - 1) / 8);
            var page = Mathf.Clamp(_bgmListOffset / 8 + delta, 0, pages - 1);
            _bgmListOffset = page * 8;
            RebuildBgmPanelUi();
        }

        private void RestoreBgmFromUi()
        {
            // Stops the replacement first, so the rebuilt panel shows the state after the stop.
            StopBgmReplacement();
            RebuildBgmPanelUi();
        }

        private void SetUiLanguage(string language)
        {
            // The panel is rebuilt because every label chooses its text from IsZh only when it is
            // built.
            LimbusCompanyLyrics.SetLanguage(language);
            RebuildBgmPanelUi();
        }

        /// <summary>
        /// Null when no canvas exists. Otherwise it is the canvas's RectTransform.
        /// </summary>
        internal RectTransform NowPlayingCanvasRect => _canvas != null ? _canvas.GetComponent<RectTransform>() : null;

        /// <summary>
        /// Returns the stored cover position, or (84, 18) when no settings are loaded.
        /// </summary>
        internal Vector2 GetNowPlayingAnchorPercent()
        {
            var s = LimbusCompanyLyrics.Settings;
            return new Vector2(s != null ? s.CoverPosX : 84f, s != null ? s.CoverPosY : 18f);
        }
    }
}
