/*
 * Picks TextMeshPro font assets for menu text by script. MenuFont sends text with any character in
 * the listed CJK ranges to Resolve and all other text to ResolveLatin. Each resolver keeps a
 * non-null result in its own static field and walks an ordered chain until one step yields a font:
 * loaded assets matched by name, an Addressables key (Latin only), the subtitles panel's font, and
 * TMP's default font. The Asian path adds a font built from an installed OS font, and it accepts
 * the default or an OS font early only if HasAsianGlyphs passes. Results depend on which assets
 * are loaded at the first call.
 */
using System;
using System.Collections.Generic;
using Jukebox.UI.Subtitles;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Jukebox.LimbusCompany
{
    /// <summary>
    /// 菜单字体：
    /// - 英文 / 拉丁 → ULTRAKILL Subtitles 的 VCR/OSD 字体（压缩等宽风格）
    /// - 日文 / 中文 / 韩文 → Limbus 游戏里的像素字体 "Fusion Pixel..." / "Unifont..."
    /// 优先级：TMP_FontAsset(名字含 Fusion Pixel / Unifont) → SubtitlesPanel.text.font → TMP 默认字体
    /// → Font.CreateDynamicFontFromOSFont 兜底。
    /// </summary>
    public static class LimbusCompanyFonts
    {
        /// <summary>
        /// Cache for Resolve. Once non-null it is returned without another search, so fonts that
        /// load later are never considered.
        /// </summary>
        private static TMP_FontAsset _cached;
        /// <summary>
        /// Cache for ResolveLatin. If a resolution ends with null, nothing is cached and the next
        /// call searches again.
        /// </summary>
        private static TMP_FontAsset _latin;

        /// <summary>英文 / 拉丁 → ULTRAKILL Subtitles 的 VCR/OSD 风格字体。</summary>
        public static TMP_FontAsset ResolveLatin()
        {
            if (_latin != null) return _latin;

            // anyFont remembers the first non-null loaded asset, whatever its name, as the
            // fallback before TMP's default.
            TMP_FontAsset anyFont = null;
            TMP_FontAsset vcrFont = null;
            var assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (var i = 0; i < assets.Length; i++)
            {
                var font = assets[i];
                if (font == null) continue;
                // The object cast makes this a plain reference check and bypasses
                // UnityEngine.Object's overloaded equality.
                if ((object)anyFont == null) anyFont = font;
                var name = font.name ?? string.Empty;
                // Case-insensitive substring match on any of the three tokens. The first match in
                // array order wins, and the break stops the scan.
                if (name.IndexOf("vcr", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("ultrakill", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("osd", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    vcrFont = font;
                    break;
                }
            }

            if (vcrFont != null)
            {
                _latin = vcrFont;
                return _latin;
            }

            // 内存里还没有，尝试从元数据目录的 Addressables 异步加载
            try
            {
                // WaitForCompletion blocks until the load finishes. A failure such as an unknown
                // key lands in the catch and falls through to the panel font.
                var handle = Addressables.LoadAssetAsync<TMP_FontAsset>("Assets/Jukebox/Fonts/VCR_OSD_MONO.asset");
                var loaded = handle.WaitForCompletion();
                if (loaded != null)
                {
                    _latin = loaded;
                    LimbusCompanyLyrics.Log?.LogInfo("LimbusCompany 英文字体: VCR_OSD_MONO (ULTRAKILL)");
                    return _latin;
                }
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning($"LimbusCompany 加载 ULTRAKILL 字体失败: {ex.Message}");
            }

            // The panel font is used only when the panel, its text component and that component's
            // font all exist.
            var panel = UnityEngine.Object.FindObjectOfType<SubtitlesPanel>();
            if (panel != null && panel.text != null && panel.text.font != null)
            {
                _latin = panel.text.font;
                return _latin;
            }

            // If no assets were loaded and TMP has no default, this is null and stays uncached.
            _latin = anyFont ?? TMP_Settings.defaultFontAsset;
            return _latin;
        }

        /// <summary>
        /// 按文本脚本选择菜单字体：含日/中/韩用游戏内像素字体
        /// （Fusion Pixel / Unifont），纯英文用 ULTRAKILL Subtitles 的
        /// VCR/OSD 字体。
        /// </summary>
        public static TMP_FontAsset MenuFont(string text)
        {
            // "Hello" goes to ResolveLatin, while "Hello 世界" goes to Resolve, because a single
            // in-range character is enough. Null or empty text counts as Latin.
            return IsCjkText(text) ? Resolve() : ResolveLatin();
        }

        public static bool IsCjkText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var c in text)
            {
                // Tests UTF-16 code units one at a time. Surrogate halves (0xD800 and up) fall
                // outside every range, so a character from a supplementary plane counts only if
                // another character matches.
                if ((c >= 0x2E80 && c <= 0x9FFF) || // CJK Radicals, Ext-A, Kanji
                    (c >= 0xAC00 && c <= 0xD7AF) || // Hangul Syllables
                    (c >= 0xF900 && c <= 0xFAFF) || // CJK Compatibility Ideographs
                    (c >= 0xFF00 && c <= 0xFFEF))   // Halfwidth/Fullwidth Forms
                    return true;
            }
            return false;
        }

        public static TMP_FontAsset Resolve()
        {
            if (_cached != null) return _cached;

            // 1. 优先用游戏内的像素字体
            var gameFont = FindGreycsontFont();
            // A name-matched pixel font is taken without a glyph check.
            if (gameFont != null)
            {
                _cached = gameFont;
                return _cached;
            }

            // 2. 退回 ULTRAKILL Subtitles 字体（依赖系统字体回退；
            //    运行时创建的系统字体图集里日文回退可能缺失）
            var panel = UnityEngine.Object.FindObjectOfType<SubtitlesPanel>();
            // The panel font is also accepted without checking glyphs, unlike the default asset
            // below.
            if (panel != null && panel.text != null && panel.text.font != null)
                _cached = panel.text.font;

            // TMP's default font is taken at this step only if it has both test characters.
            if (_cached == null && TMP_Settings.defaultFontAsset != null
                && HasAsianGlyphs(TMP_Settings.defaultFontAsset))
                _cached = TMP_Settings.defaultFontAsset;

            if (_cached == null)
                _cached = CreateSystemFont();

            // Last resort: the default font whether or not it has the glyphs. It may still be
            // null.
            if (_cached == null)
                _cached = TMP_Settings.defaultFontAsset;

            return _cached;
        }

        /// <summary>
        /// 在已加载的 TMP_FontAsset 中按名字与 familyName 查找游戏内像素字体。
        /// 优先 Fusion Pixel，其次 Unifont，再次名字含 font1 / font2 的字体。
        /// 两者都存在时把 Unifont 加入 Fusion Pixel 的回退表。
        /// </summary>
        private static TMP_FontAsset FindGreycsontFont()
        {
            TMP_FontAsset fusion = null;
            TMP_FontAsset unifont = null;
            TMP_FontAsset anyGreycsont = null;
            try
            {
                var assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                for (var i = 0; i < assets.Length; i++)
                {
                    var font = assets[i];
                    if (font == null) continue;
                    var name = font.name ?? string.Empty;
                    var family = string.Empty;
                    // If reading faceInfo throws, family stays empty and only the asset name is
                    // matched.
                    try { family = font.faceInfo.familyName ?? string.Empty; }
                    catch (Exception) { }
                    // Name and family name are joined and lowercased, so a token in either one
                    // matches. Because of the else-if chain, each font fills at most one slot,
                    // tried in the order of the three checks.
                    var id = (name + " " + family).ToLowerInvariant();
                    if (id.Contains("fusion pixel"))
                    {
                        if ((object)fusion == null) fusion = font;
                    }
                    else if (id.Contains("unifont"))
                    {
                        if ((object)unifont == null) unifont = font;
                    }
                    else if (id.Contains("font1") || id.Contains("font2"))
                    {
                        if ((object)anyGreycsont == null) anyGreycsont = font;
                    }
                }
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning($"查找 pixelmod 字体失败: {ex.Message}");
            }

            // Priority follows the slot order. Within each slot, the first asset in array order is
            // kept.
            var result = fusion ?? unifont ?? anyGreycsont;
            // Adds the second-priority font to the first one's fallback table, so characters
            // missing from the first font can render from the second. The Contains check prevents
            // a duplicate entry on a repeated search.
            if (fusion != null && unifont != null && fusion != unifont)
            {
                try
                {
                    if (fusion.fallbackFontAssetTable == null)
                        fusion.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    if (!fusion.fallbackFontAssetTable.Contains(unifont))
                        fusion.fallbackFontAssetTable.Add(unifont);
                }
                catch (Exception) { }
            }
            if (result != null)
                LimbusCompanyLyrics.Log?.LogInfo($"LimbusCompany 非英文字体: pixelmod {result.name}");
            return result;
        }

        private static TMP_FontAsset CreateSystemFont()
        {
            // A user-configured family, if the settings exist and set one, is tried before the
            // built-in names.
            var settings = LimbusCompanyLyrics.Settings;
            string[] installed;
            // If enumeration throws, the list is empty, ContainsName rejects every candidate, and
            // the method returns null.
            try { installed = Font.GetOSInstalledFontNames(); }
            catch (Exception) { installed = Array.Empty<string>(); }

            var candidates = new[]
            {
                settings != null ? settings.FontFamily : null,
                "Yu Gothic UI", "Yu Gothic", "Microsoft YaHei UI", "Microsoft YaHei",
                "Noto Sans JP", "Noto Sans SC", "Noto Sans KR", "Noto Sans CJK JP", "Noto Sans CJK SC",
                "Noto Sans CJK KR", "Malgun Gothic", "等线 Light", "等线", "DengXian", "MS Gothic",
                "Meiryo", "Arial Unicode MS", "Segoe UI",
            };

            TMP_FontAsset fallback = null;
            foreach (var name in candidates)
            {
                // A candidate is tried only if it equals an installed font name, ignoring case.
                if (string.IsNullOrEmpty(name) || !ContainsName(installed, name))
                    continue;
                try
                {
                    var unityFont = Font.CreateDynamicFontFromOSFont(name, 96);
                    if (unityFont == null) continue;

                    var tmpFont = TMP_FontAsset.CreateFontAsset(unityFont);
                    if (tmpFont == null) continue;
                    tmpFont.name = "JukeboxLimbusCompany-" + name;

                    // The first font with both test characters is returned at once. Otherwise the
                    // first font created is kept, so a font lacking them can still be returned
                    // when no candidate passes.
                    if (HasAsianGlyphs(tmpFont))
                    {
                        LimbusCompanyLyrics.Log.LogInfo("LimbusCompany 字体: " + name);
                        return tmpFont;
                    }
                    if ((object)fallback == null)
                        fallback = tmpFont;
                }
                catch (Exception ex)
                {
                    // A candidate that throws is logged and skipped, and the loop goes on to the
                    // next name.
                    LimbusCompanyLyrics.Log.LogWarning($"LimbusCompany 加载系统字体失败 ({name}): {ex.Message}");
                }
            }
            // Null when no candidate was installed or no font could be created.
            return fallback;
        }

        private static bool ContainsName(string[] installed, string name)
        {
            // Linear scan using whole-name comparison, not substring matching.
            foreach (var item in installed)
            {
                if (string.Equals(item, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool HasAsianGlyphs(TMP_FontAsset font)
        {
            try
            {
                // Both characters must be present: one hiragana and one Han ideograph. Fallback
                // tables are searched, and a dynamic atlas may add them, since one just made from
                // an OS font starts with an empty character table. A Korean-only font therefore
                // fails.
                return font.HasCharacter('\u3042', true, true) && font.HasCharacter('\u4E2D', true, true);
            }
            catch (Exception)
            {
                // Any exception during the lookup is treated as the font lacking the glyphs.
                return false;
            }
        }
    }
}
