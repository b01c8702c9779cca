/*
 * Stores named snapshots of the settings fields in the user_presets object of the same config file
 * the settings were loaded from. Every operation re-reads the whole file, edits the parsed JSON,
 * and (for save and delete) writes it back indented as UTF-8 without a BOM, keeping all other
 * keys. Capture and ApplyFields reflect over the public instance fields and skip the Excluded
 * names. Names is a cache that Save and Delete rebuild through Refresh. All members need
 * LimbusCompanyLyrics.Settings to be loaded with an existing FilePath and otherwise return early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jukebox.LimbusCompany
{
    // 用户预设：整套调节参数的命名快照，存回 lyric_config.json 的 user_presets 节点。
    public static class LimbusCompanyPresets
    {
        /// <summary>
        /// Preset entries are keyed by the C# field names, not the snake_case keys that settings
        /// loading reads.
        /// </summary>
        public const string RootKey = "user_presets";

        // 不进预设的字段：文件路径/磁盘时间戳、语言、BGM 曲目与热键，以及程序开关类。
        private static readonly HashSet<string> Excluded = new HashSet<string>(StringComparer.Ordinal)
        {
            "FilePath", "LastWriteUtc", "Language",
            "BgmTrack",
            "BgmKeyToggle", "BgmKeyPrev", "BgmKeyNext", "BgmKeyReplace", "BgmKeyRestore",
            "BgmKeyLyrics", "BgmKeyNowPlaying", "BgmKeyLanguage",
            "Enabled", "ReplaceOriginal"
        };

        // 缓存的预设名列表。
        public static readonly List<string> Names = new List<string>();

        // 重新扫描预设名。
        public static void Refresh()
        {
            // The list is cleared first, so after any failure it is empty rather than stale.
            Names.Clear();
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null || string.IsNullOrEmpty(settings.FilePath) || !File.Exists(settings.FilePath))
            {
                return;
            }
            try
            {
                JObject root = JObject.Parse(File.ReadAllText(settings.FilePath, Encoding.UTF8));
                // A user_presets value that is not an object is treated as no presets.
                var presets = root[RootKey] as JObject;
                if (presets == null)
                {
                    return;
                }
                // Names are added in the order the properties appear in the file.
                foreach (JProperty property in presets.Properties())
                {
                    Names.Add(property.Name);
                }
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning("读取预设失败: " + ex.Message);
            }
        }

        // 把当前参数保存为预设；同名覆盖。
        public static bool Save(string name)
        {
            // Whitespace-only names are rejected. A 25-character name is cut to its first 20
            // characters, so long names with the same prefix overwrite each other.
            name = SanitizeName(name);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null || string.IsNullOrEmpty(settings.FilePath) || !File.Exists(settings.FilePath))
            {
                return false;
            }
            try
            {
                JObject root = JObject.Parse(File.ReadAllText(settings.FilePath, Encoding.UTF8));
                var presets = root[RootKey] as JObject;
                if (presets == null)
                {
                    presets = new JObject();
                    root[RootKey] = presets;
                }
                // Assigning the key replaces any existing preset of that name.
                presets[name] = Capture(settings);
                File.WriteAllText(settings.FilePath, root.ToString(Formatting.Indented), new UTF8Encoding(false));
                // Refresh re-reads the file just written to rebuild Names.
                Refresh();
                LimbusCompanyLyrics.Log?.LogInfo("已保存预设: " + name);
                return true;
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning("保存预设失败: " + ex.Message);
                return false;
            }
        }

        // 把预设覆盖到当前内存参数并落盘。
        // Excluded 字段不参与覆盖。
        public static bool Apply(string name)
        {
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null || string.IsNullOrEmpty(settings.FilePath) || !File.Exists(settings.FilePath))
            {
                return false;
            }
            try
            {
                JObject root = JObject.Parse(File.ReadAllText(settings.FilePath, Encoding.UTF8));
                var presets = root[RootKey] as JObject;
                // The name is looked up exactly as given: it is not sanitized, and the lookup is
                // case-sensitive.
                JObject preset = presets != null ? presets[name] as JObject : null;
                if (preset == null)
                {
                    return false;
                }
                // The in-memory fields change first, and SaveAllSettings then persists them
                // instead of this method writing the file itself.
                ApplyFields(settings, preset);
                LimbusCompanyLyrics.SaveAllSettings();
                LimbusCompanyLyrics.Log?.LogInfo("已应用预设: " + name);
                return true;
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning("应用预设失败: " + ex.Message);
                return false;
            }
        }

        // 删除指定预设。
        public static bool Delete(string name)
        {
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null || string.IsNullOrEmpty(settings.FilePath) || !File.Exists(settings.FilePath))
            {
                return false;
            }
            try
            {
                JObject root = JObject.Parse(File.ReadAllText(settings.FilePath, Encoding.UTF8));
                var presets = root[RootKey] as JObject;
                // A missing preset returns false and leaves the file untouched.
                if (presets == null || presets[name] == null)
                {
                    return false;
                }
                presets.Remove(name);
                File.WriteAllText(settings.FilePath, root.ToString(Formatting.Indented), new UTF8Encoding(false));
                Refresh();
                return true;
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning("删除预设失败: " + ex.Message);
                return false;
            }
        }

        // 预设名清洗：去首尾空白，限长(20)，空则返回空串。
        public static string SanitizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }
            name = name.Trim();
            return name.Length > 20 ? name.Substring(0, 20) : name;
        }

        /// <summary>
        /// Only string, bool, int, float and double values are written. Fields of any other type
        /// are skipped.
        /// </summary>
        private static JObject Capture(LimbusCompanyLyricsSettings settings)
        {
            var obj = new JObject();
            foreach (FieldInfo field in typeof(LimbusCompanyLyricsSettings).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (Excluded.Contains(field.Name))
                {
                    continue;
                }
                object value = field.GetValue(settings);
                if (value is string text)
                {
                    obj[field.Name] = text;
                }
                else if (value is bool flag)
                {
                    obj[field.Name] = flag;
                }
                else if (value is int number)
                {
                    obj[field.Name] = number;
                }
                else if (value is float floating)
                {
                    obj[field.Name] = floating;
                }
                else if (value is double dbl)
                {
                    obj[field.Name] = dbl;
                }
            }
            return obj;
        }

        /// <summary>
        /// Fields whose key is absent or null keep their current value. A conversion failure skips
        /// only that field. Values are set as stored, without the clamps and normalizing that
        /// settings loading applies.
        /// </summary>
        private static void ApplyFields(LimbusCompanyLyricsSettings settings, JObject preset)
        {
            foreach (FieldInfo field in typeof(LimbusCompanyLyricsSettings).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (Excluded.Contains(field.Name))
                {
                    continue;
                }
                JToken token = preset[field.Name];
                if (token == null || token.Type == JTokenType.Null)
                {
                    continue;
                }
                try
                {
                    if (field.FieldType == typeof(string))
                    {
                        field.SetValue(settings, token.Value<string>());
                    }
                    else if (field.FieldType == typeof(bool))
                    {
                        field.SetValue(settings, token.Value<bool>());
                    }
                    else if (field.FieldType == typeof(int))
                    {
                        field.SetValue(settings, token.Value<int>());
                    }
                    else if (field.FieldType == typeof(float))
                    {
                        field.SetValue(settings, token.Value<float>());
                    }
                    else if (field.FieldType == typeof(double))
                    {
                        field.SetValue(settings, token.Value<double>());
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
