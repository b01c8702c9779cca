/*
 * Loads and holds the settings for the lyric overlay, audio visualizer, now-playing window and BGM
 * hotkeys as public fields with built-in defaults. Load makes sure lyric_config.json exists in the
 * given directory, reads it, and records its path and write time. It then parses the JSON and
 * hands either the "settings" child or the whole root object to Apply. Apply copies each
 * snake_case key onto its field, clamping numbers and mapping string aliases to canonical names
 * through the static Normalize helpers. A key that is missing, null or not convertible keeps the
 * field's current value, and unparsable JSON leaves every field at its default. HasFileChanged
 * lets a caller poll the file's write time after loading.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Jukebox.LimbusCompany
{
    public class LimbusCompanyLyricsSettings
    {
        /// <summary>
        /// The field initializers are the defaults. Apply overwrites a field only when its key is
        /// present, non-null and convertible; colour strings are stored as written and never
        /// validated.
        /// </summary>
        public string TextColor = "#fffeef";
        public string StrokeColor = "#d8a523";
        public string GlowColor = "#d8a523";
        public bool GlowEnabled = true;
        public float GlowSize = 13f;
        public float GlowAlpha = 23f;

        public string FontFamily = "等线 Light";
        public float FontSize = 40f;
        public float StrokeWidth = 0.6f;
        public float Spacing = 4f;

        public float ShakeIntensity = 1f;
        public float ShakeSpeed = 119f;
        public float FadeSpeed = 6f;
        public float RiseSpeed = 0f;
        public bool TypewriterEnabled = false;
        public float TypewriterSpeed = 12f;
        public bool GlitchEnabled = false;
        public float GlitchIntensity = 35f;
        public float GlitchSpeed = 1f;
        public bool GlitchReactiveEnabled = true;
        public float GlitchReactiveStrength = 70f;
        public float GlitchReactiveDuration = 0.15f;
        public float AngleMin = -10f;
        public float AngleMax = 10f;
        public int Delay = 0;
        public bool PerspectiveEnabled = true;
        public float PerspXStrength = 10f;
        public float PerspYStrength = 0f;
        public float PosXMin = 0f;
        public float PosXMax = 100f;
        public float PosYMin = 0f;
        public float PosYMax = 100f;
        /// <summary>
        /// After Apply this is "random" or one of the nine anchor names that NormalizeAnchor
        /// accepts.
        /// </summary>
        public string PositionAnchor = "random"; // 方位锚点

        public float Zoom = 100f; // 缩放：100 = 保持估算值，10~400
        /// <summary>
        /// After Apply this is strict, mirror, below, custom or auto. Any unrecognised text becomes
        /// auto.
        /// </summary>
        public string AntiOverlapMode = "strict"; // 压黑条叠歌词: strict/auto/mirror/below/custom
        public float AvoidWindow = 6f;
        public float AvoidGap = 30f;
        public float AvoidStep = 10f;
        public float CustomOffsetX = 0f; // 像素：相对企划卡中心水平平移（负左 / 正右），-2000~2000
        public float CustomOffsetY = -140f; // 像素：相对企划卡中心垂直平移（负下 / 正上），-2000~2000

        public bool VisualizerEnabled = false;
        public bool VisualizerMirrorX = false;
        public float VisualizerAmplitude = 1f;
        public float VisualizerSize = 50f;
        /// <summary>
        /// After Apply this is bottom, top, left, right or edge.
        /// </summary>
        public string VisualizerPosition = "bottom";
        public int VisualizerBars = 96;
        public float VisualizerGradientRange = 1f;
        public float VisualizerGradientSpeed = 0.08f;
        public string VisualizerGradientMode = "range";
        /// <summary>
        /// Colours A and B are "r,g,b" strings with components from 0 to 255. Older configs that
        /// hold hex values under other keys are converted by LegacyHexToRgb.
        /// </summary>
        public string VisualizerColorA = "216,165,35";
        public string VisualizerColorB = "0,229,255";
        /// <summary>
        /// A space-separated list of "r,g,b" triples, stored without being checked.
        /// </summary>
        public string VisualizerColors =
            "255,0,0 255,165,0 255,255,0 0,255,0 0,140,255 160,0,255";

        public bool Enabled = true;
        public bool ReplaceOriginal = true;
        public bool RandomPosition = true;
        public bool RandomAngle = true;
        public bool TranslationEnabled = true;
        public float TranslationScale = 0.75f;
        public float TranslationFontSize = 0f; // 像素：0~400
        public string TranslationColor = "#d8d8d8";
        public string Language = "en";
        /// <summary>
        /// Load sets FilePath and LastWriteUtc from the file itself, never from JSON.
        /// HasFileChanged compares the file against LastWriteUtc, and presets exclude both fields.
        /// </summary>
        public string FilePath = "";
        public DateTime LastWriteUtc = DateTime.MinValue;

        public string BgmTrack = "";
        /// <summary>
        /// Key names are stored as raw strings; Apply does not check them against any key list.
        /// </summary>
        public string BgmKeyToggle = "F5";
        public string BgmKeyPrev = "LeftBracket";
        public string BgmKeyNext = "RightBracket";
        public string BgmKeyReplace = "Enter";
        public string BgmKeyRestore = "Backspace";
        public string BgmKeyLyrics = "L";
        public string BgmKeyNowPlaying = "N";
        public string BgmKeyLanguage = "G";
        public bool NowPlayingEnabled = true;
        public float CoverPosX = 2f;
        public float CoverPosY = 90f;
        public float TitlePosX = 84f;
        public float TitlePosY = 38f;
        public float CoverSize = 32f;

        /// <summary>
        /// Creates the config when it is absent, then builds an instance whose fields start at
        /// their defaults. Only the keys found in the file override those defaults.
        /// </summary>
        public static LimbusCompanyLyricsSettings Load(string directory)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "lyric_config.json");
            // An existing file is never overwritten here; seeding happens only on first run.
            if (!File.Exists(path))
            {
                try
                {
                    // A config at this fixed absolute location is copied when it exists. Otherwise
                    // the embedded default is written as UTF-8 without a BOM.
                    const string bundled = @"E:\084music\lyric_config.json";
                    if (File.Exists(bundled))
                    {
                        File.Copy(bundled, path);
                    }
                    else
                    {
                        File.WriteAllText(path, ReadDefaultJson(), new UTF8Encoding(false));
                    }
                }
                catch (Exception)
                {
                    // If the copy throws, the embedded default is written instead. An exception
                    // from this second write is not caught and leaves Load.
                    File.WriteAllText(path, ReadDefaultJson(), new UTF8Encoding(false));
                }
            }

            // Reading with UTF8 accepts files with or without a BOM.
            string text = File.ReadAllText(path, Encoding.UTF8);
            // The write time is taken right after the read, so HasFileChanged returns false until
            // the file is written again.
            var settings = new LimbusCompanyLyricsSettings
            {
                FilePath = path,
                LastWriteUtc = File.GetLastWriteTimeUtc(path),
            };

            JToken root;
            try
            {
                JObject obj = JObject.Parse(text);
                // Accepts both a wrapped {"settings": {...}} layout and a flat object. In the flat
                // layout, keys such as user_presets sit beside the settings and are ignored
                // because Apply reads only named keys.
                root = obj["settings"] ?? obj;
            }
            catch (Exception)
            {
                // On a JSON parse failure every field keeps its default, but FilePath and
                // LastWriteUtc are still set, so change polling keeps working.
                return settings;
            }

            settings.Apply(root);
            return settings;
        }

        /// <summary>
        /// Each getter receives the field's current value as its fallback, so an absent or bad key
        /// leaves that field unchanged. Only the visualizer colour block depends on the order of
        /// the steps.
        /// </summary>
        private void Apply(JToken s)
        {
            TextColor = GetString(s, "text_color", TextColor);
            StrokeColor = GetString(s, "stroke_color", StrokeColor);
            GlowColor = GetString(s, "glow_color", GlowColor);
            GlowEnabled = GetBool(s, "glow_enabled", GlowEnabled);
            GlowSize = GetFloat(s, "glow_size", GlowSize);
            GlowAlpha = GetFloat(s, "glow_alpha", GlowAlpha);

            FontFamily = GetString(s, "font_family", FontFamily);
            // Lower bounds: font size at least 1, stroke and shake not negative, shake speed at
            // least 1, fade speed at least 0.1.
            FontSize = Mathf.Max(1f, GetFloat(s, "font_size", FontSize));
            StrokeWidth = Mathf.Max(0f, GetFloat(s, "stroke_width", StrokeWidth));
            Spacing = GetFloat(s, "spacing", Spacing);

            ShakeIntensity = Mathf.Max(0f, GetFloat(s, "shake_intensity", ShakeIntensity));
            ShakeSpeed = Mathf.Max(1f, GetFloat(s, "shake_speed", ShakeSpeed));
            FadeSpeed = Mathf.Max(0.1f, GetFloat(s, "fade_speed", FadeSpeed));
            RiseSpeed = GetFloat(s, "rise_speed", RiseSpeed);
            TypewriterEnabled = GetBool(s, "typewriter_enabled", TypewriterEnabled);
            // Two-sided clamps, for example typewriter_speed 500 gives 200 and 0 gives 1.
            TypewriterSpeed = Mathf.Clamp(GetFloat(s, "typewriter_speed", TypewriterSpeed), 1f, 200f);
            GlitchEnabled = GetBool(s, "glitch_enabled", GlitchEnabled);
            GlitchIntensity = Mathf.Clamp(GetFloat(s, "glitch_intensity", GlitchIntensity), 0f, 100f);
            GlitchSpeed = Mathf.Clamp(GetFloat(s, "glitch_speed", GlitchSpeed), 0.1f, 5f);
            GlitchReactiveEnabled = GetBool(s, "glitch_reactive_enabled", GlitchReactiveEnabled);
            GlitchReactiveStrength = Mathf.Clamp(
                GetFloat(s, "glitch_reactive_strength", GlitchReactiveStrength), 0f, 100f);
            GlitchReactiveDuration = Mathf.Clamp(
                GetFloat(s, "glitch_reactive_duration", GlitchReactiveDuration), 0.05f, 1f);
            AngleMin = GetFloat(s, "angle_min", AngleMin);
            AngleMax = GetFloat(s, "angle_max", AngleMax);
            // Read as a float and then truncated: 2.9 gives 2, and -3 becomes 0 before the cast.
            Delay = (int)Mathf.Max(0f, GetFloat(s, "delay", Delay));
            PerspectiveEnabled = GetBool(s, "perspective_enabled", PerspectiveEnabled);
            PerspXStrength = GetFloat(s, "persp_x_strength", PerspXStrength);
            PerspYStrength = GetFloat(s, "persp_y_strength", PerspYStrength);
            PosXMin = GetFloat(s, "pos_x_min", PosXMin);
            PosXMax = GetFloat(s, "pos_x_max", PosXMax);
            PosYMin = GetFloat(s, "pos_y_min", PosYMin);
            PosYMax = GetFloat(s, "pos_y_max", PosYMax);
            PositionAnchor = NormalizeAnchor(GetString(s, "position_anchor", PositionAnchor));
            // A zoom of 5 becomes 10 and 1000 becomes 400.
            Zoom = Mathf.Clamp(GetFloat(s, "zoom", Zoom), 10f, 400f);
            AntiOverlapMode = NormalizeMode(GetString(s, "anti_overlap_mode", AntiOverlapMode));
            AvoidWindow = Mathf.Clamp(GetFloat(s, "avoid_window", AvoidWindow), 0f, 30f);
            AvoidGap = Mathf.Clamp(GetFloat(s, "avoid_gap", AvoidGap), 0f, 300f);
            AvoidStep = Mathf.Clamp(GetFloat(s, "avoid_step", AvoidStep), 2f, 50f);
            CustomOffsetX = Mathf.Clamp(GetFloat(s, "custom_offset_x", CustomOffsetX), -2000f, 2000f);
            CustomOffsetY = Mathf.Clamp(GetFloat(s, "custom_offset_y", CustomOffsetY), -2000f, 2000f);

            VisualizerEnabled = GetBool(s, "visualizer_enabled", VisualizerEnabled);
            VisualizerAmplitude = Mathf.Clamp(GetFloat(s, "visualizer_amplitude", VisualizerAmplitude), 0.1f, 5f);
            VisualizerSize = Mathf.Max(1f, GetFloat(s, "visualizer_size", VisualizerSize));
            VisualizerPosition = NormalizePosition(GetString(s, "visualizer_position", VisualizerPosition));
            // The value is truncated before clamping: 1000.7 gives 512 and 4 gives 8.
            VisualizerBars = Mathf.Clamp((int)GetFloat(s, "visualizer_bars", VisualizerBars), 8, 512);
            // The older visualizer_gradient flag only changes the fallback. When it is false and
            // visualizer_gradient_range is absent, the range becomes 0, while an explicit range
            // key wins either way.
            bool gradient = GetBool(s, "visualizer_gradient", true);
            VisualizerGradientRange = Mathf.Clamp(
                GetFloat(s, "visualizer_gradient_range", gradient ? VisualizerGradientRange : 0f), 0f, 1f);
            VisualizerGradientSpeed = Mathf.Clamp(
                GetFloat(s, "visualizer_gradient_speed", VisualizerGradientSpeed), 0f, 2f);
            VisualizerGradientMode = NormalizeGradientMode(
                GetString(s, "visualizer_gradient_mode", VisualizerGradientMode));
            VisualizerColorA = GetString(s, "visualizer_color_a", VisualizerColorA);
            VisualizerColorB = GetString(s, "visualizer_color_b", VisualizerColorB);
            VisualizerColors = GetString(s, "visualizer_colors", VisualizerColors);

            // The legacy hex keys are read only when the new key is missing entirely; a JSON null
            // under the new key still blocks them. For example, visualizer_color_from "#FF8000"
            // gives "255,128,0".
            if (s["visualizer_color_a"] == null)
            {
                VisualizerColorA = LegacyHexToRgb(GetString(s, "visualizer_color_from", null), VisualizerColorA);
            }
            if (s["visualizer_color_b"] == null)
            {
                VisualizerColorB = LegacyHexToRgb(GetString(s, "visualizer_color_to", null), VisualizerColorB);
            }
            VisualizerMirrorX = GetBool(s, "visualizer_mirror_x", VisualizerMirrorX);
            Enabled = GetBool(s, "enabled", Enabled);
            ReplaceOriginal = GetBool(s, "replace_original", ReplaceOriginal);
            RandomPosition = GetBool(s, "random_position", RandomPosition);
            RandomAngle = GetBool(s, "random_angle", RandomAngle);
            TranslationEnabled = GetBool(s, "translation_enabled", TranslationEnabled);
            TranslationScale = Mathf.Clamp(GetFloat(s, "translation_scale", TranslationScale), 0.1f, 3f);
            // 0 is allowed here, at the bottom of the 0 to 400 range.
            TranslationFontSize = Mathf.Clamp(GetFloat(s, "translation_font_size", TranslationFontSize), 0f, 400f);
            TranslationColor = GetString(s, "translation_color", TranslationColor);
            // Anything starting with "zh" becomes "zh"; every other value becomes "en".
            Language = NormalizeLanguage(GetString(s, "language", Language));
            BgmTrack = GetString(s, "bgm_track", BgmTrack);
            BgmKeyToggle = GetString(s, "bgm_key_toggle", BgmKeyToggle);
            BgmKeyPrev = GetString(s, "bgm_key_prev", BgmKeyPrev);
            BgmKeyNext = GetString(s, "bgm_key_next", BgmKeyNext);
            BgmKeyReplace = GetString(s, "bgm_key_replace", BgmKeyReplace);
            BgmKeyRestore = GetString(s, "bgm_key_restore", BgmKeyRestore);
            BgmKeyLyrics = GetString(s, "bgm_key_lyrics", BgmKeyLyrics);
            BgmKeyNowPlaying = GetString(s, "bgm_key_now_playing", BgmKeyNowPlaying);
            BgmKeyLanguage = GetString(s, "bgm_key_language", BgmKeyLanguage);
            NowPlayingEnabled = GetBool(s, "now_playing_enabled", NowPlayingEnabled);
            CoverPosX = Mathf.Clamp(GetFloat(s, "cover_pos_x", CoverPosX), -100f, 200f);
            CoverPosY = Mathf.Clamp(GetFloat(s, "cover_pos_y", CoverPosY), -100f, 200f);
            TitlePosX = Mathf.Clamp(GetFloat(s, "title_pos_x", TitlePosX), 0f, 100f);
            TitlePosY = Mathf.Clamp(GetFloat(s, "title_pos_y", TitlePosY), 0f, 100f);
            // A cover_size above 120 is reset to 32 rather than capped. So 150 gives 32, 120 stays
            // 120, and 5 is raised to 10.
            float coverSize = GetFloat(s, "cover_size", CoverSize);
            if (coverSize > 120f)
            {
                coverSize = 32f;
            }
            CoverSize = Mathf.Clamp(coverSize, 10f, 120f);
        }

        /// <summary>
        /// Maps fixed2, fixed and two to "fixed2", and multi and multiple to "multi". Everything
        /// else, including empty text, gives "range". Matching ignores case and surrounding
        /// whitespace.
        /// </summary>
        public static string NormalizeGradientMode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "range";
            }
            switch (value.Trim().ToLowerInvariant())
            {
                case "fixed2":
                case "fixed":
                case "two":
                    return "fixed2";
                case "multi":
                case "multiple":
                    return "multi";
                default:
                    return "range";
            }
        }

        /// <summary>
        /// Turns a hex string into the "r,g,b" form using Unity's HTML colour parser, dropping
        /// alpha. Each channel is scaled by 255 and rounded. Empty or unparsable input returns the
        /// fallback unchanged.
        /// </summary>
        private static string LegacyHexToRgb(string hex, string fallback)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return fallback;
            }
            if (!ColorUtility.TryParseHtmlString(hex, out Color color))
            {
                return fallback;
            }
            return string.Format(
                "{0},{1},{2}",
                Mathf.RoundToInt(color.r * 255f),
                Mathf.RoundToInt(color.g * 255f),
                Mathf.RoundToInt(color.b * 255f));
        }

        /// <summary>
        /// Canonical anchor names come back trimmed and lowercased. Aliases fold into them: "
        /// Middle " gives "center" and "top_center" gives "top". Unknown or empty text gives
        /// "random".
        /// </summary>
        public static string NormalizeAnchor(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "random";
            }
            switch (value.Trim().ToLowerInvariant())
            {
                case "top-left":
                case "top":
                case "top-right":
                case "left":
                case "center":
                case "bottom":
                case "right":
                case "bottom-left":
                case "bottom-right":
                    return value.Trim().ToLowerInvariant();
                case "top-center":
                case "top_center":
                    return "top";
                case "bottom-center":
                case "bottom_center":
                    return "bottom";
                case "middle-left":
                    return "left";
                case "middle":
                    return "center";
                case "middle-right":
                    return "right";
                default:
                    return "random";
            }
        }

        /// <summary>
        /// The five canonical names pass through. around, circle, ring, frame and vignette all map
        /// to "edge", and anything else gives "bottom".
        /// </summary>
        public static string NormalizePosition(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "bottom";
            }
            switch (value.Trim().ToLowerInvariant())
            {
                case "bottom":
                case "top":
                case "left":
                case "edge":
                case "right":
                    return value.Trim().ToLowerInvariant();
                case "around":
                case "circle":
                case "ring":
                case "frame":
                case "vignette":
                    return "edge";
                default:
                    return "bottom";
            }
        }

        /// <summary>
        /// Empty input gives "strict", but unknown text gives "auto". For example "Mirror " gives
        /// "mirror" and "xyz" gives "auto".
        /// </summary>
        public static string NormalizeMode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "strict";
            }
            string normalized = value.Trim().ToLowerInvariant();
            if (normalized == "strict" || normalized == "mirror" || normalized == "below" || normalized == "custom")
            {
                return normalized;
            }
            return "auto";
        }

        /// <summary>
        /// Example: "zh-CN" is lowercased to "zh-cn", which starts with "zh" and returns "zh".
        /// </summary>
        public static string NormalizeLanguage(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "en";
            }
            value = value.Trim().ToLowerInvariant();
            if (value.StartsWith("zh") || value == "chinese" || value == "中文")
            {
                return "zh";
            }
            return "en";
        }

        /// <summary>
        /// Returns true once per change because it stores the new time before returning. Any
        /// difference counts, even an earlier time, while a missing file or unset path returns
        /// false and stores nothing.
        /// </summary>
        public bool HasFileChanged()
        {
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            {
                return false;
            }
            DateTime write = File.GetLastWriteTimeUtc(FilePath);
            if (write == LastWriteUtc)
            {
                return false;
            }
            LastWriteUtc = write;
            return true;
        }

        // 嵌入程序集的默认配置：首次生成 lyric_config.json 时使用。
        private static string ReadDefaultJson()
        {
            // When the embedded resource is missing, minimal JSON with an empty settings object is
            // returned. Apply then keeps every default.
            using (Stream s = typeof(LimbusCompanyLyricsSettings).Assembly
                .GetManifestResourceStream("Jukebox.limbuscompany.default.json"))
            {
                if (s == null)
                {
                    return "{ \"settings\": { } }";
                }
                using (var reader = new StreamReader(s, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Null tokens and failed conversions, such as non-numeric text, both return the fallback.
        /// </summary>
        private static float GetFloat(JToken s, string key, float fallback)
        {
            JToken t = s[key];
            if (t == null || t.Type == JTokenType.Null)
            {
                return fallback;
            }
            try { return t.Value<float>(); } catch (Exception) { return fallback; }
        }

        /// <summary>
        /// Same pattern as GetFloat: a null token or a failed conversion returns the fallback.
        /// </summary>
        private static bool GetBool(JToken s, string key, bool fallback)
        {
            JToken t = s[key];
            if (t == null || t.Type == JTokenType.Null)
            {
                return fallback;
            }
            try { return t.Value<bool>(); } catch (Exception) { return fallback; }
        }

        /// <summary>
        /// Empty strings also fall back, so a config cannot clear a string field. For example
        /// "bgm_track": "" keeps the existing value.
        /// </summary>
        private static string GetString(JToken s, string key, string fallback)
        {
            JToken t = s[key];
            if (t == null || t.Type == JTokenType.Null)
            {
                return fallback;
            }
            string value = t.Value<string>();
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
