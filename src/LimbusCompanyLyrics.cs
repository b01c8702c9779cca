/*
 * Holds the lyric settings and logger that the rest of the mod reads. Initialize creates the log
 * source and loads the JSON config from the LimbusCompany folder under the BepInEx config
 * directory. If loading fails, it falls back to default settings. Reload re-reads that file on
 * demand. SaveAllSettings writes every in-memory value back into the existing file and then raises
 * SettingsChanged. PreviewGlitch records a clamped strength and duration and bumps a counter that
 * marks a new preview request.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Jukebox.LimbusCompany {
    public static class LimbusCompanyLyrics {
        public const string Version = "3.0.1";
        public static LimbusCompanyLyricsSettings Settings { get; private set; }
        public static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Raised only by SaveAllSettings, after the file is written, so SetLanguage triggers it
        /// but Reload does not.
        /// </summary>
        public static event Action SettingsChanged;
        /// <summary>
        /// PreviewGlitch increments the token on each call, so code that remembers the last value
        /// it saw can spot a new request and then read the strength and duration fields.
        /// </summary>
        public static int GlitchPreviewToken; public static float GlitchPreviewStrength = 70f; public static float GlitchPreviewDuration = 0.5f;
        public static void PreviewGlitch(float strength, float duration) {
            // Clamping keeps values in range, e.g. a strength of 150 becomes 100 and a duration of
            // 0 becomes 0.05.
            GlitchPreviewStrength = Mathf.Clamp(strength, 0f, 100f);
            GlitchPreviewDuration = Mathf.Clamp(duration, 0.05f, 2f);
            // The token is bumped last, so by the time it changes the strength and duration
            // already hold the new values.
            GlitchPreviewToken++;
        }

        public static string ConfigDirectory => Path.Combine(Paths.ConfigPath, "LimbusCompany");
        /// <summary>
        /// Before Initialize has set Settings this is false, and it is true only when both Enabled
        /// and ReplaceOriginal are set.
        /// </summary>
        public static bool SuppressOriginal => Settings != null && Settings.Enabled && Settings.ReplaceOriginal;

        public static void Initialize() {
            try {
                Log = BepInEx.Logging.Logger.CreateLogSource("Jukebox LimbusCompany");
                Settings = LimbusCompanyLyricsSettings.Load(ConfigDirectory);
                Log.LogInfo($"配置已加载: {Path.Combine(ConfigDirectory, "lyric_config.json")}");

                // This inner try keeps a failure in the plugin checks from reaching the outer
                // catch, which would throw away settings that loaded successfully.
                try {
                    // Looks up plugin GUIDs registered with the BepInEx chainloader; a missing
                    // font plugin only produces a warning and never stops loading.
                    if (!Chainloader.PluginInfos.ContainsKey("greycsont.ultrakill.fffffff")) {
                        Log.LogWarning("未检测到 Fffffff（greycsont-Fffffff）。它是必需的字库前置，部分字符可能无法显示。");
                    }

                    if (Chainloader.PluginInfos.ContainsKey("dev.zeddevstuff.ustmanager")) {
                        Log.LogInfo("检测到 USTManager：F5 取代时会暂停/静音 MusicManager 下的多段 BGM 音源。");
                    }
                } catch (Exception) {
                    // metadata checks are informational only
                }
            } catch (Exception ex) {
                Log.LogError($"LimbusCompanyLyrics 读取配置失败，使用默认值: {ex}");
                // Defaults come from the parameterless constructor, so the mod keeps running with
                // built-in values rather than none.
                Settings = new LimbusCompanyLyricsSettings();
            }
        }

        public static void Reload() {
            try {
                // Settings is reassigned only if Load returns, so a failed reload leaves the
                // previous settings in place.
                Settings = LimbusCompanyLyricsSettings.Load(ConfigDirectory);
                Log.LogInfo("LimbusCompanyLyrics 配置已重新加载。");
            } catch (Exception ex) {
                Log.LogWarning("LimbusCompanyLyrics 重新加载配置失败: " + ex.Message);
            }
        }

        public static void SetLanguage(string language) {
            if (Settings == null) return;
            // The language is normalized before it is stored, and it is written to disk right away
            // instead of waiting for a later save.
            Settings.Language = LimbusCompanyLyricsSettings.NormalizeLanguage(language);
            SaveAllSettings();
        }

        public static void SaveAllSettings() {
            var s = Settings;
            // Saving only updates a file that already exists; it never creates one, and it returns
            // quietly when settings or the path are missing.
            if (s == null || string.IsNullOrEmpty(s.FilePath) || !File.Exists(s.FilePath)) return;
            try {
                // The file is parsed again so any keys not written below survive the save
                // unchanged.
                var root = JObject.Parse(File.ReadAllText(s.FilePath, Encoding.UTF8));
                // Values go into a nested "settings" object when the file has one, and otherwise
                // into the root object, so both layouts are supported.
                var p = root["settings"] as JObject ?? root;
                p["language"] = s.Language;
                p["bgm_track"] = s.BgmTrack;
                p["bgm_key_toggle"] = s.BgmKeyToggle;
                p["bgm_key_prev"] = s.BgmKeyPrev;
                p["bgm_key_next"] = s.BgmKeyNext;
                p["bgm_key_replace"] = s.BgmKeyReplace;
                p["bgm_key_restore"] = s.BgmKeyRestore;
                p["bgm_key_lyrics"] = s.BgmKeyLyrics;
                p["bgm_key_now_playing"] = s.BgmKeyNowPlaying;
                p["bgm_key_language"] = s.BgmKeyLanguage;
                p["now_playing_enabled"] = s.NowPlayingEnabled;
                p["cover_pos_x"] = s.CoverPosX;
                p["cover_pos_y"] = s.CoverPosY;
                p["title_pos_x"] = s.TitlePosX;
                p["title_pos_y"] = s.TitlePosY;
                p["cover_size"] = s.CoverSize;
                p["enabled"] = s.Enabled;
                p["replace_original"] = s.ReplaceOriginal;
                p["glow_enabled"] = s.GlowEnabled;
                p["random_position"] = s.RandomPosition;
                p["random_angle"] = s.RandomAngle;
                p["translation_enabled"] = s.TranslationEnabled;
                p["translation_scale"] = s.TranslationScale;
                p["translation_font_size"] = s.TranslationFontSize;
                p["translation_color"] = s.TranslationColor;
                p["font_size"] = s.FontSize;
                p["font_family"] = s.FontFamily;
                p["spacing"] = s.Spacing;
                p["text_color"] = s.TextColor;
                p["stroke_color"] = s.StrokeColor;
                p["stroke_width"] = s.StrokeWidth;
                p["glow_color"] = s.GlowColor;
                p["glow_size"] = s.GlowSize;
                p["glow_alpha"] = s.GlowAlpha;
                p["shake_intensity"] = s.ShakeIntensity;
                p["shake_speed"] = s.ShakeSpeed;
                p["fade_speed"] = s.FadeSpeed;
                p["rise_speed"] = s.RiseSpeed;
                p["typewriter_enabled"] = s.TypewriterEnabled;
                p["typewriter_speed"] = s.TypewriterSpeed;
                p["glitch_enabled"] = s.GlitchEnabled;
                p["glitch_intensity"] = s.GlitchIntensity;
                p["glitch_speed"] = s.GlitchSpeed;
                p["glitch_reactive_enabled"] = s.GlitchReactiveEnabled;
                p["glitch_reactive_strength"] = s.GlitchReactiveStrength;
                p["glitch_reactive_duration"] = s.GlitchReactiveDuration;
                p["angle_min"] = s.AngleMin;
                p["angle_max"] = s.AngleMax;
                p["delay"] = s.Delay;
                p["pos_x_min"] = s.PosXMin;
                p["pos_x_max"] = s.PosXMax;
                p["pos_y_min"] = s.PosYMin;
                p["pos_y_max"] = s.PosYMax;
                p["position_anchor"] = s.PositionAnchor;
                p["zoom"] = s.Zoom;
                p["anti_overlap_mode"] = s.AntiOverlapMode;
                p["avoid_window"] = s.AvoidWindow;
                p["avoid_gap"] = s.AvoidGap;
                p["avoid_step"] = s.AvoidStep;
                p["custom_offset_x"] = s.CustomOffsetX;
                p["custom_offset_y"] = s.CustomOffsetY;
                p["visualizer_enabled"] = s.VisualizerEnabled;
                p["visualizer_amplitude"] = s.VisualizerAmplitude;
                p["visualizer_size"] = s.VisualizerSize;
                p["visualizer_position"] = s.VisualizerPosition;
                p["visualizer_bars"] = s.VisualizerBars;
                p["visualizer_gradient_range"] = s.VisualizerGradientRange;
                p["visualizer_gradient_speed"] = s.VisualizerGradientSpeed;
                p["visualizer_gradient_mode"] = s.VisualizerGradientMode;
                p["visualizer_color_a"] = s.VisualizerColorA;
                p["visualizer_color_b"] = s.VisualizerColorB;
                p["visualizer_colors"] = s.VisualizerColors;
                p["visualizer_mirror_x"] = s.VisualizerMirrorX;
                p["perspective_enabled"] = s.PerspectiveEnabled;
                p["persp_x_strength"] = s.PerspXStrength;
                p["persp_y_strength"] = s.PerspYStrength;
                // Output is indented and written as UTF-8 without a byte order mark.
                File.WriteAllText(s.FilePath, root.ToString(Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
                // An exception thrown by a handler lands in the catch below, and then LastWriteUtc
                // is not updated.
                SettingsChanged?.Invoke();
                // Stores the timestamp this save produced, so comparing it with the file's current
                // write time shows only changes made after this save.
                s.LastWriteUtc = File.GetLastWriteTimeUtc(s.FilePath);
            } catch (Exception ex) {
                // Parse, I/O and handler errors are all logged as warnings and are never rethrown
                // to the caller.
                Log.LogWarning("LimbusCompany 保存设置失败: " + ex.Message);
            }
        }
    }
}
