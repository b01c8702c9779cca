/*
 * Runs the overlay's side work: a spectrum bar visualizer, styling for the main and translation
 * lyric lines, lyric text cleanup and color parsing, and timed polling. The polling attaches to
 * the music player, reloads a changed settings file, blanks the original subtitle panels and logs
 * overlap warnings. Settings are read from LimbusCompanyLyrics.Settings on each call, so a reload
 * takes effect at the next call or ApplyStyle. Subtitle events either start a line at once or park
 * it in _pendingText with a due time, and the stop and song-switch paths clear that pending state
 * along with the shown lines and the _recent position records. Each Poll/Check method throttles
 * itself with a next-time field compared against Time.unscaledTime, so it can be called every
 * frame, does work only once its interval has passed, and keeps running while game time is scaled
 * or paused.
 */
using System;
using System.Collections.Generic;
using Jukebox.Components;
using Jukebox.UI.Subtitles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jukebox.LimbusCompany
{
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour
    {
        /// <summary>
        /// Reads the spectrum of the source picked by GetVisualizerSource, then sizes, places and
        /// colors each pooled bar. It hides the root outside a playable level or when disabled. It
        /// logs state only when visibility or the source changes, and logs one spectrum peak per
        /// shown stretch.
        /// </summary>
        private void UpdateVisualizer()
        {
            if (_visRoot == null)
                return;
            // Leaving a playable level resets the change-tracking fields, so the first frame back
            // logs state and the spectrum peak again.
            if (!IsInPlayableLevel())
            {
                _visWasShown = false;
                _visLastSource = null;
                _visSpectrumLogged = false;
                if (_visRoot.activeSelf)
                    _visRoot.SetActive(false);
                return;
            }
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            AudioSource source = GetVisualizerSource(settings);
            bool show = settings != null && settings.VisualizerEnabled && source != null;
            // Logging happens only on a transition, not every frame, so a steady state adds
            // nothing to the log.
            if (show != _visWasShown || source != _visLastSource)
            {
                _visWasShown = show;
                _visLastSource = source;
                LimbusCompanyLyrics.Log?.LogInfo(
                    $"音频可视化: show={show}, enabled={settings?.VisualizerEnabled}, " +
                    $"source={(source != null ? source.gameObject.name : "(null)")}, " +
                    $"clip={(source?.clip != null ? source.clip.name : "(null)")}, " +
                    $"playing={source?.isPlaying}, volume={source?.volume}, " +
                    $"themes={GetGameMusicThemes(false).Length}, sceneThemes={_sceneThemeSources.Count}");
            }
            if (!show)
            {
                // Clearing the flag here makes the next time the bars are shown log a fresh
                // spectrum peak.
                _visSpectrumLogged = false;
                if (_visRoot.activeSelf)
                    _visRoot.SetActive(false);
                return;
            }

            if (!_visRoot.activeSelf)
                _visRoot.SetActive(true);
            // _spectrum is filled in place; Unity requires its length to be a power of two from 64
            // to 8192, and the bin split below divides that length among the bars.
            source.GetSpectrumData(_spectrum, 0, FFTWindow.BlackmanHarris);
            if (!_visSpectrumLogged)
            {
                _visSpectrumLogged = true;
                float peak = 0f;
                for (int i = 0; i < _spectrum.Length; i++)
                    if (_spectrum[i] > peak)
                        peak = _spectrum[i];
                LimbusCompanyLyrics.Log?.LogInfo($"频谱峰值: {peak:0.000000} (source={source.gameObject.name})");
            }
            // A zero-size rect, such as before layout has run, falls back to screen pixels so the
            // bars still get a usable area.
            Vector2 canvasSize = _visRoot.GetComponent<RectTransform>().rect.size;
            float canvasW = canvasSize.x > 0f ? canvasSize.x : Screen.width;
            float canvasH = canvasSize.y > 0f ? canvasSize.y : Screen.height;
            string visMode = LimbusCompanyLyricsSettings.NormalizePosition(settings.VisualizerPosition);
            if (_visVignette != null)
            {
                bool wantVignette = visMode == "edge";
                if (_visVignette.gameObject.activeSelf != wantVignette)
                    _visVignette.gameObject.SetActive(wantVignette);
            }
            bool horizontal = visMode == "bottom" || visMode == "top";
            float axisLen = horizontal ? canvasH : canvasW;
            // Example: horizontal mode with canvas height 1080 and VisualizerSize 20 gives maxLen
            // 216; sizes below 1 are treated as 1 percent.
            float maxLen = axisLen * Mathf.Max(1f, settings.VisualizerSize) / 100f;
            float amplitude = Mathf.Clamp(settings.VisualizerAmplitude, 0.1f, 5f);
            // Bar indices at or above activeBars are deactivated in the loop, so lowering the
            // setting hides bars from the pool instead of destroying them.
            int activeBars = Mathf.Clamp(settings.VisualizerBars, 8, _visBars.Length);
            // Leaves a 16-unit margin at each end of the run. Example: width 1920 with 64 bars
            // gives span 1888, step 29.5 and bar thickness about 18.3.
            float span = (horizontal ? canvasW : canvasH) - 32f;
            float step = span / activeBars;
            float barThickness = Mathf.Max(1.5f, step * 0.62f);
            bool glitch = UpdateGlitchBurst(settings, out float glitchGlobal, out float glitchPhase);
            for (int i = 0; i < _visBars.Length; i++)
            {
                bool keep = i < activeBars;
                if (_visBars[i].gameObject.activeSelf != keep)
                    _visBars[i].gameObject.SetActive(keep);
                if (!keep)
                    continue;
                // With mirroring, bar i and bar activeBars-1-i read the same band. Example with 10
                // bars: bars 0 and 9 both use band 0, and bars 4 and 5 both use band 4. The lowest
                // frequencies then sit at both ends, and only the lower half of the spectrum is
                // sampled.
                int shape = settings.VisualizerMirrorX ? Mathf.Min(i, activeBars - 1 - i) : i;
                // Bins are split evenly among the bars. Example: 512 bins and 64 bars give band 3
                // the bins 24 to 31. end is at least begin+1, so each bar reads one bin even when
                // there are more bars than bins.
                int begin = shape * _spectrum.Length / activeBars;
                int end = Mathf.Max(begin + 1, (shape + 1) * _spectrum.Length / activeBars);
                float sum = 0f;
                float peak = 0f;
                for (int b = begin; b < end; b++)
                {
                    float value = _spectrum[b];
                    sum += value;
                    if (value > peak)
                        peak = value;
                }
                float average = sum / (end - begin);
                // The mix leans 55 percent toward the band peak, so narrow spikes still show while
                // the average keeps the bar steady.
                float mixed = Mathf.Lerp(average, peak, 0.55f);
                // The square root lifts quiet bands. Example: mixed 0.0004 times 100 is 0.04,
                // whose root is 0.2, and amplitude 1.5 gives level 0.3, clamped to 1 at most.
                float level = Mathf.Clamp01(Mathf.Sqrt(mixed * 100f) * amplitude);
                level = ApplyReactiveSpectrumBoost(level);
                float length = level * maxLen;
                Image bar = _visBars[i];
                float gRange = Mathf.Clamp(settings.VisualizerGradientRange, 0f, 1f);
                string gMode = LimbusCompanyLyricsSettings.NormalizeGradientMode(settings.VisualizerGradientMode);
                Color colorA = ParseColor(settings.VisualizerColorA, new Color(0.847f, 0.647f, 0.137f));
                Color colorB = ParseColor(settings.VisualizerColorB, new Color(0f, 0.898f, 1f));
                // barPos runs from 0 to 1 across the bands and feeds the gradient offset; with
                // mirroring it reaches only about 0.5.
                float barPos = activeBars > 1 ? (float)shape / (activeBars - 1) : 0f;
                // A gradient range at or near zero means a solid bar in color A at alpha 0.9.
                if (gRange <= 0.001f)
                {
                    colorA.a = 0.9f;
                    bar.color = colorA;
                }
                else
                {
                    // flow is time times speed plus a per-bar offset, wrapped into [0,1). Example:
                    // speed 0.5 at 3.2 s gives 1.6, and barPos 0.5 with range 0.4 adds 0.2; the
                    // sum 1.8 wraps to 0.8.
                    float flow = Mathf.Repeat(Time.unscaledTime * Mathf.Clamp(settings.VisualizerGradientSpeed, 0f, 2f) +
                                              barPos * gRange, 1f);
                    if (gMode == "multi")
                    {
                        List<Color> stops = ParseColorList(settings.VisualizerColors);
                        Color sample;
                        // With fewer than two parsed stops there is nothing to blend, so the bar
                        // takes color A or the single stop.
                        if (stops.Count == 0)
                            sample = colorA;
                        else if (stops.Count == 1)
                            sample = stops[0];
                        else
                            sample = SampleColorStops(stops, flow);
                        sample.a = 0.9f;
                        bar.color = sample;
                    }
                    else if (gMode == "fixed2")
                    {
                        // fixed2 runs A to B and then jumps back to A when flow wraps.
                        Color sample = Color.Lerp(colorA, colorB, flow);
                        sample.a = 0.9f;
                        bar.color = sample;
                    }
                    else
                    {
                        // Any other mode uses a triangle wave, going A to B and back, so there is
                        // no jump at the wrap. Example: flow 0.25 and flow 0.75 both give t 0.5,
                        // and flow 0.5 gives pure B.
                        float fixedT = flow <= 0.5f ? flow * 2f : (1f - flow) * 2f;
                        Color sample = Color.Lerp(colorA, colorB, fixedT);
                        sample.a = 0.9f;
                        bar.color = sample;
                    }
                }
                RectTransform rt = bar.rectTransform;
                if (visMode == "edge")
                {
                    // Edge mode places bars around a ring. Each bar's base sits on the canvas
                    // border along its angle, and the bar grows inward toward an inner circle of
                    // radius 28 percent of the smaller canvas side.
                    float innerR = Mathf.Min(canvasW, canvasH) * 0.28f;
                    // Angles start straight down at -pi/2 and advance counterclockwise, one equal
                    // slice per bar, using the bar index rather than the mirrored band.
                    float ang = -Mathf.PI / 2f + Mathf.PI * 2f * i / activeBars;
                    Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    float ax = Mathf.Abs(dir.x);
                    float ay = Mathf.Abs(dir.y);
                    float tX = ax > 0.0001f ? (canvasW * 0.5f) / ax : float.MaxValue;
                    float tY = ay > 0.0001f ? (canvasH * 0.5f) / ay : float.MaxValue;
                    // edgeR is the distance from the center to the canvas border along dir.
                    // Example on 1920x1080 at the first angle: tY is 540 and tX is unbounded, so
                    // edgeR is 540. innerR is 302.4, which leaves 233.6 units of room.
                    float edgeR = Mathf.Min(tX, tY);
                    float barEdgeRoom = Mathf.Max(0f, edgeR - innerR - 4f);
                    float barThick = Mathf.Max(1.5f, Mathf.PI * 2f * innerR / activeBars * 0.55f);
                    // A silent band still draws 12 percent of the room, so the ring outline stays
                    // visible.
                    float barLen = barEdgeRoom * Mathf.Lerp(0.12f, 1f, Mathf.Clamp01(level));
                    rt.pivot = new Vector2(0.5f, 0f);
                    rt.anchoredPosition = dir * edgeR;
                    rt.sizeDelta = new Vector2(barThick, barLen);
                    // Rotating by the angle plus 90 degrees points the bar's up axis at -dir, so
                    // with the bottom pivot on the border the bar extends toward the center.
                    rt.localRotation = Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg + 90f);
                    if (glitch)
                        ApplyVisualizerGlitch(rt, bar, i, activeBars, glitchGlobal, glitchPhase, false);
                }
                else
                {
                    // Rotation is reset because an earlier edge-mode frame may have left the bar
                    // turned.
                    rt.localRotation = Quaternion.identity;
                    if (horizontal)
                    {
                        // The offsets treat the canvas center as the origin; bar i is centered in
                        // its slot, starting 16 units in from the left edge.
                        float posX = -canvasW * 0.5f + 16f + step * (i + 0.5f);
                        if (visMode == "bottom")
                        {
                            // Pinning the pivot at the bar's bottom on the lower edge makes length
                            // grow upward; the top mode pins the bar's top edge so it grows
                            // downward.
                            rt.pivot = new Vector2(0.5f, 0f);
                            rt.anchoredPosition = new Vector2(posX, -canvasH * 0.5f);
                        }
                        else
                        {
                            rt.pivot = new Vector2(0.5f, 1f);
                            rt.anchoredPosition = new Vector2(posX, canvasH * 0.5f);
                        }
                        rt.sizeDelta = new Vector2(barThickness, length);
                        if (glitch)
                            ApplyVisualizerGlitch(rt, bar, i, activeBars, glitchGlobal, glitchPhase, true);
                    }
                    else
                    {
                        float posY = -canvasH * 0.5f + 16f + step * (i + 0.5f);
                        // Any vertical mode other than left is laid out on the right edge, with
                        // the pivot on the edge side so the bar grows inward.
                        if (visMode == "left")
                        {
                            rt.pivot = new Vector2(0f, 0.5f);
                            rt.anchoredPosition = new Vector2(-canvasW * 0.5f, posY);
                        }
                        else
                        {
                            rt.pivot = new Vector2(1f, 0.5f);
                            rt.anchoredPosition = new Vector2(canvasW * 0.5f, posY);
                        }
                        rt.sizeDelta = new Vector2(length, barThickness);
                        if (glitch)
                            ApplyVisualizerGlitch(rt, bar, i, activeBars, glitchGlobal, glitchPhase, false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Case-insensitive linear search of installed names; it returns false when nothing
        /// matches.
        /// </summary>
        private static bool ContainsName(string[] installed, string name)
        {
            foreach (string f in installed)
                if (string.Equals(f, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
        /// <summary>
        /// Requires both a kana and a CJK ideograph. Any exception, including one from a null font,
        /// counts as lacking the glyphs.
        /// </summary>
        private static bool HasAsianGlyphs(TMP_FontAsset font)
        {
            try
            {
                return font.HasCharacter('あ') && font.HasCharacter('中');
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reapplies both text styles, then re-measures and re-places whichever lines are showing.
        /// The styles come first so that ForceMeshUpdate measures the new font size and spacing.
        /// </summary>
        private void ApplyStyle()
        {
            LimbusCompanyLyricsSettings s = LimbusCompanyLyrics.Settings;
            if (s == null || _text == null)
                return;
            ApplyMainStyle();
            ApplyTransStyle();

            if (_shownText != null)
            {
                _text.ForceMeshUpdate();
                // Half extents come from the text's preferred size, with negatives clamped to
                // zero, and feed the overlap checks and position records.
                _halfExtents = new Vector2(Mathf.Max(0f, _text.preferredWidth) / 2f,
                    Mathf.Max(0f, _text.preferredHeight) / 2f);
                Rect effectiveRect = _canvas != null ? _canvas.GetComponent<RectTransform>().rect : new Rect();
                float worldWidth = effectiveRect.width > 0f ? effectiveRect.width : Screen.width;
                float worldHeight = effectiveRect.height > 0f ? effectiveRect.height : Screen.height;
                // A style change re-rolls the main line's position, because its size may have
                // changed. The line's own record is swapped for the new one, so it does not count
                // against the line.
                _recent.RemoveAll(p => p.Position == _basePosition);
                _basePosition = ChooseMainPosition(s, worldWidth, worldHeight);
                AddRecent(_basePosition, _halfExtents, _lineAngle);
                // The current position and the anchored position are set together, so the overlap
                // diagnostics see the new spot right away.
                _mainCurrentPosition = _basePosition;
                _rect.anchoredPosition = _basePosition;
            }
            if (_transShown != null && _transText != null)
            {
                _transText.ForceMeshUpdate();
                _transHalfExtents = new Vector2(Mathf.Max(0f, _transText.preferredWidth) / 2f,
                    Mathf.Max(0f, _transText.preferredHeight) / 2f);
                // The translation is placed after the main line has moved and its own size has
                // been re-measured.
                PlaceTranslation();
            }
        }

        // 主歌词
        private void ApplyMainStyle()
        {
            // Font size is the base size scaled by the Zoom percentage. Example: FontSize 36 at
            // Zoom 150 gives 54, clamped to the range 1 to 400.
            LimbusCompanyLyricsSettings s = LimbusCompanyLyrics.Settings;
            if (s == null || _text == null)
                return;
            float size = Mathf.Clamp(s.FontSize * s.Zoom / 100f, 1f, 400f);
            ApplyTextStyle(_text, s, size, ParseColor(s.TextColor, Color.white));
        }

        // 翻译歌词（TranslationFontSize > 0 时单独指定大小，否则按 TranslationScale 比例）
        private void ApplyTransStyle()
        {
            // Example for the scale branch: FontSize 36, Zoom 100 and TranslationScale 0.6 give
            // 21.6.
            LimbusCompanyLyricsSettings s = LimbusCompanyLyrics.Settings;
            if (s == null || _transText == null)
                return;
            float size = s.TranslationFontSize > 0f
                ? Mathf.Clamp(s.TranslationFontSize * s.Zoom / 100f, 1f, 400f)
                : Mathf.Clamp(s.FontSize * s.Zoom / 100f * s.TranslationScale, 1f, 400f);
            ApplyTextStyle(_transText, s, size, ParseColor(s.TranslationColor, Color.white));
        }

        /// <summary>
        /// Overwrites layout properties each time, so any other setting of them on these texts is
        /// replaced. Outline and glow go on text.fontMaterial, which TextMeshPro gives as a
        /// per-text material instance, so other texts sharing the font are unaffected.
        /// </summary>
        private static void ApplyTextStyle(TMP_Text text, LimbusCompanyLyricsSettings s, float fontSize, Color color)
        {
            if (text == null)
                return;
            text.fontSize = Mathf.Clamp(fontSize, 1f, 400f);
            text.characterSpacing = s.Spacing;
            text.color = color;
            text.fontStyle = FontStyles.Normal;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = false;

            // Without a font there is no material to hold outline or glow, so only the basic
            // properties are applied.
            if (text.font == null)
                return;
            Material material = text.fontMaterial;
            if (material == null)
                return;
            material.EnableKeyword("OUTLINE_ON");
            material.SetColor("_OutlineColor", ParseColor(s.StrokeColor, Color.white));
            // Stroke width is scaled into the shader's range of 0 to 1. Example: 6 gives 0.5, and
            // 12 or more gives the full width.
            material.SetFloat("_OutlineWidth", Mathf.Clamp(s.StrokeWidth / 12f, 0f, 1f));
            if (s.GlowEnabled)
            {
                Color glow = ParseColor(s.GlowColor, Color.white);
                // GlowAlpha is a percentage, so 60 gives alpha 0.6.
                glow.a = Mathf.Clamp01(s.GlowAlpha / 100f);
                material.EnableKeyword("UNDERLAY_ON");
                material.SetColor("_UnderlayColor", glow);
                // Zero offsets center the underlay under the glyphs, so it acts as a glow instead
                // of a drop shadow. Example: GlowSize 20 gives dilate 0.5.
                material.SetFloat("_UnderlayOffsetX", 0f);
                material.SetFloat("_UnderlayOffsetY", 0f);
                material.SetFloat("_UnderlayDilate", Mathf.Clamp01(s.GlowSize / 40f));
                material.SetFloat("_UnderlaySoftness", 0.55f);
            }
            else
            {
                // Turning the keyword off removes a glow left from an earlier style when it is
                // disabled.
                material.DisableKeyword("UNDERLAY_ON");
            }
            // Padding is recomputed so the outline and underlay are not clipped by the mesh
            // bounds, and the flag makes the text rebuild on its next update.
            text.UpdateMeshPadding();
            text.havePropertiesChanged = true;
        }

        /// <summary>把歌词文本归一化（NFKC），并摘掉控制字符、替换符 U+FFFD 与变体选择符。</summary>
        private static string NormalizeLyricText(string text)
        {
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(text))
                return text;

            string normalized;
            try
            {
                // NFKC folds compatibility forms, such as full-width Latin letters into ASCII.
                // Normalize throws on invalid code points such as lone surrogates, and the raw
                // text is then used.
                normalized = text.Normalize(System.Text.NormalizationForm.FormKC);
            }
            catch (Exception)
            {
                normalized = text;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder(normalized.Length);
            // changed records any difference from the input, so the log line is written only when
            // something was altered.
            bool changed = !string.Equals(normalized, text, StringComparison.Ordinal);
            foreach (char c in normalized)
            {
                if (c == '\r')
                {
                    // \r 一律摘掉，换行靠 \n 保留。
                    changed = true;
                    continue;
                }
                if (c == '\n' || c == '\t')
                {
                    sb.Append(c);
                    continue;
                }
                // Works per UTF-16 char. It drops C0 control characters other than newline and
                // tab, U+FFFD and the variation selectors U+FE00 to U+FE0F, while surrogate pairs
                // pass through. Example: "a\r\nb" becomes "a\nb".
                bool unsafeChar = c < ' ' || c == 0xFFFD ||
                                  (c >= 0xFE00 && c <= 0xFE0F);
                if (unsafeChar)
                {
                    changed = true;
                    continue;
                }
                sb.Append(c);
            }
            string result = sb.ToString();
            if (changed)
                LimbusCompanyLyrics.Log?.LogInfo($"歌词字符已归一化: \"{text}\" -> \"{result}\"");
            return result;
        }

        /// <summary>颜色列表字符串 "255,255,255 0,229,255 ..." → 颜色列表（渐变色采样用）。
        /// 每段也可以是 #RRGGBB 这样的 HTML 颜色。</summary>
        private static List<Color> ParseColorList(string text)
        {
            // Tokens are split on spaces, tabs, semicolons and pipes, so an R,G,B triple must not
            // contain spaces. A token that is neither a triple nor an HTML color is skipped, and
            // empty input gives an empty list.
            List<Color> stops = new List<Color>();
            if (string.IsNullOrEmpty(text))
                return stops;
            string[] parts = text.Split(new[] { ' ', '\t', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string[] rgb = part.Replace('，', ',').Split(',');
                if (rgb.Length >= 3
                    && int.TryParse(rgb[0].Trim(), out int r)
                    && int.TryParse(rgb[1].Trim(), out int g)
                    && int.TryParse(rgb[2].Trim(), out int b))
                {
                    // Channels above 255 or below 0 are clamped, and alpha is always 1.
                    stops.Add(new Color(Mathf.Clamp01(r / 255f), Mathf.Clamp01(g / 255f), Mathf.Clamp01(b / 255f), 1f));
                }
                else if (ColorUtility.TryParseHtmlString(part, out Color hex))
                {
                    hex.a = 1f;
                    stops.Add(hex);
                }
            }
            return stops;
        }

        /// <summary>停靠点等距法采样（0..1）。</summary>
        private static Color SampleColorStops(List<Color> stops, float t)
        {
            // Stops are spaced evenly over 0 to 1, and the caller passes at least one stop.
            // Example: 4 stops at t 0.5 give 1.5, which blends halfway between stops 1 and 2. At t
            // 1 the index is held at 2 with fraction 1, which returns the last stop.
            if (stops.Count == 1)
                return stops[0];
            t = Mathf.Clamp01(t) * (stops.Count - 1);
            int i = Mathf.Min(Mathf.FloorToInt(t), stops.Count - 2);
            return Color.Lerp(stops[i], stops[i + 1], t - i);
        }

        /// <summary>
        /// Accepts a full-width comma as a separator. Text with commas but bad numbers still gets
        /// an HTML parse attempt. Alpha is forced to 1 either way. Example: "255,128,0" gives (1,
        /// 0.502, 0).
        /// </summary>
        private static Color ParseColor(string html, Color fallback)
        {
            // 先识别 "R,G,B"（0..255），再回落到 #RRGGBB，最后回 fallback。
            if (!string.IsNullOrEmpty(html))
            {
                html = html.Trim().Replace('，', ',');
                if (html.Contains(","))
                {
                    string[] parts = html.Split(',');
                    if (parts.Length >= 3
                        && int.TryParse(parts[0].Trim(), out int cr)
                        && int.TryParse(parts[1].Trim(), out int cg)
                        && int.TryParse(parts[2].Trim(), out int cb))
                    {
                        return new Color(Mathf.Clamp01(cr / 255f), Mathf.Clamp01(cg / 255f), Mathf.Clamp01(cb / 255f), 1f);
                    }
                }
                if (ColorUtility.TryParseHtmlString(html, out Color color))
                {
                    color.a = 1f;
                    return color;
                }
            }
            return fallback;
        }

        /// <summary>
        /// While there is no player, it builds the UI and keeps the overlay hidden unless
        /// BgmReplacing. Every 0.75 s it searches the scene for a player. On the first find it
        /// subscribes the handlers; since _player is then set, this branch and the subscription do
        /// not run again while it stays non-null.
        /// </summary>
        private void PollPlayer()
        {
            if (_player == null)
            {
                BuildUi();
                if (!BgmReplacing)
                    HideImmediate();
                if (Time.unscaledTime < _nextPlayerScan)
                    return;
                _nextPlayerScan = Time.unscaledTime + 0.75f;
                JukeboxMusicPlayer player = FindObjectOfType<JukeboxMusicPlayer>();
                if (player == null)
                    return;
                _player = player;
                _player.OnSubtitleChanged += OnSubtitleChanged;
                _player.OnStop += OnStopped;
                LimbusCompanyLyrics.Log.LogInfo("LimbusCompanyLyrics 已连接 Jukebox 播放器。");
                return;
            }
            // 已连接：推迟下一次扫描。
            _nextPlayerScan = Time.unscaledTime + 0.75f;
        }

        /// <summary>
        /// Checks the settings file at most once per second, and reloads and restyles only when the
        /// file has changed.
        /// </summary>
        private void PollConfig()
        {
            if (Time.unscaledTime < _nextConfigCheck)
                return;
            _nextConfigCheck = Time.unscaledTime + 1f;
            LimbusCompanyLyricsSettings s = LimbusCompanyLyrics.Settings;
            if (s == null || !s.HasFileChanged())
                return;
            LimbusCompanyLyrics.Reload();
            ApplyStyle();
        }

        /// <summary>
        /// Logs warnings only. Apart from the scan timers, its one state change is
        /// _lastDuplicatedText, and it runs at most once per second.
        /// </summary>
        private void CheckOverlapDiagnostics()
        {
            if (Time.unscaledTime < _nextOverlapCheck)
                return;
            _nextOverlapCheck = Time.unscaledTime + 1f;

            // 1) 是否有别处也在显示同一行歌词。文本对象集合每 2 秒重扫一次，其余时候复用缓存。
            if (Time.unscaledTime >= _nextTextScan)
            {
                _nextTextScan = Time.unscaledTime + 2f;
                _allTexts = Resources.FindObjectsOfTypeAll<TMP_Text>();
            }
            // _lastDuplicatedText limits the duplicate warning to one per distinct lyric line.
            if (!string.IsNullOrEmpty(_shownText) && _lastDuplicatedText != _shownText)
            {
                foreach (TMP_Text t in _allTexts)
                {
                    if (t == null || t == _text || t == _transText)
                        continue;
                    // FindObjectsOfTypeAll also returns assets and prefabs that are not in a
                    // loaded scene; those are skipped.
                    if (!t.gameObject.scene.IsValid())
                        continue;
                    string objName = t.gameObject.name;
                    // The overlay's own ghost and glitch copies would otherwise match the shown
                    // line.
                    if (objName == "LyricGhost" || (objName != null && objName.StartsWith("Glitch", StringComparison.Ordinal)))
                        continue;
                    if (string.IsNullOrEmpty(t.text) || t.text.IndexOf(_shownText, StringComparison.Ordinal) < 0)
                        continue;
                    _lastDuplicatedText = _shownText;
                    LimbusCompanyLyrics.Log?.LogWarning(
                        $"检测到另一处相同歌词文本 \"{t.text}\" 来自 {t.gameObject.name}");
                    break;
                }
            }

            // 2) 主歌词 vs 留下的残影
            if (_shownText != null)
            {
                for (int i = 0; i < _ghosts.Count; i++)
                {
                    GhostLine g = _ghosts[i];
                    // Ghosts that are inactive or nearly faded out are not worth a warning.
                    if (g.Go == null || !g.Go.activeSelf || g.Alpha <= 0.05f)
                        continue;
                    if (RectOverlaps(g.Rect.anchoredPosition, g.Half, g.Angle, _mainCurrentPosition, _halfExtents, _lineAngle, 12f))
                    {
                        LimbusCompanyLyrics.Log?.LogWarning(
                            $"新歌词与渐隐残影仍重叠 main={_mainCurrentPosition} ghost={g.Rect.anchoredPosition}");
                    }
                }
            }

            // 3) 主歌词 vs 翻译
            LimbusCompanyLyricsSettings s = LimbusCompanyLyrics.Settings;
            if (s == null || _transShown == null || _shownText == null || _transRect == null)
                return;
            // The main line and the translation are tested with the same margin as the ghost
            // check, and the warning carries the active anti-overlap mode.
            if (RectOverlaps(_transRect.anchoredPosition, _transHalfExtents, _transAngle, _mainCurrentPosition, _halfExtents, _lineAngle, 12f))
            {
                LimbusCompanyLyrics.Log?.LogWarning(
                    $"仍检测到歌词重叠 mode={s.AntiOverlapMode} main={_mainCurrentPosition} trans={_transRect.anchoredPosition}");
            }
        }

        /// <summary>
        /// Runs only when SuppressOriginal is set. The panel list is refreshed every 0.25 s, but
        /// every call clears the panel text, disables each panel and zeroes its group alpha, so
        /// text the game writes between scans is removed.
        /// </summary>
        private void PollPanelSuppression()
        {
            if (!LimbusCompanyLyrics.SuppressOriginal)
                return;
            if (Time.unscaledTime >= _nextPanelScan)
            {
                _nextPanelScan = Time.unscaledTime + 0.25f;
                _panels = Resources.FindObjectsOfTypeAll<SubtitlesPanel>();
                if (_panels.Length != _lastPanelCount)
                {
                    _lastPanelCount = _panels.Length;
                    LimbusCompanyLyrics.Log?.LogInfo($"原版字幕面板数量: {_panels.Length}");
                }
            }
            string sampled = null;
            foreach (SubtitlesPanel panel in _panels)
            {
                if (panel == null)
                {
                    continue;
                }

                // Skips panels that are assets or prefabs outside a loaded scene.
                if (!panel.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (panel.text != null && !string.IsNullOrEmpty(panel.text.text))
                {
                    // Collects text before it is cleared, for the log. Example: "PanelA:hi |
                    // PanelB:yo".
                    sampled = (sampled == null ? string.Empty : sampled + " | ") + panel.gameObject.name + ":" + panel.text.text;
                    panel.text.text = string.Empty;
                }
                if (panel.enabled)
                {
                    panel.enabled = false;
                }
                if (panel.panelGroup != null && panel.panelGroup.alpha > 0f)
                {
                    panel.panelGroup.alpha = 0f;
                }
            }
            // The warning is limited to one per second even though clearing happens every call.
            if (sampled != null && Time.unscaledTime >= _nextPanelLog)
            {
                _nextPanelLog = Time.unscaledTime + 1f;
                LimbusCompanyLyrics.Log?.LogWarning($"原版字幕面板仍在显示，已清空: {sampled}");
            }
        }

        private void OnSubtitleChanged(string contents)
        {
            LimbusCompanyLyricsSettings s = LimbusCompanyLyrics.Settings;
            if (s == null || !s.Enabled) return;
            // Empty contents cancel any pending line and fade the current one out.
            if (string.IsNullOrEmpty(contents))
            {
                _pendingText = null;
                _targetAlpha = 0f;
                return;
            }
            // Delay is in milliseconds, so 500 means the line starts 0.5 s later. A new subtitle
            // before then replaces the pending one.
            if (s.Delay > 0)
            {
                _pendingText = contents;
                _pendingAt = Time.unscaledTime + s.Delay / 1000f;
            }
            else
            {
                BeginLine(contents);
            }
        }

        private void OnStopped()
        {
            // Unlike a song switch, stopping also forgets the current song.
            _pendingText = null;
            _targetAlpha = 0f;
            _transTargetAlpha = 0f;
            _currentSong = null;
            _translationTrack = null;
            _translationIndex = -1;
            HideImmediate();
            _recent.Clear();
        }

        // 切歌时整套状态归零
        private void ResetForSongSwitch()
        {
            // Keeps _currentSong. Several of the assignments below repeat what HideImmediate has
            // already set.
            HideImmediate();
            _recent.Clear();
            _translationTrack = null;
            _translationIndex = -1;
            _transTargetAlpha = 0f;
            _transShown = null;
            _transTyping = false;
            _hasLastPosition = false;
        }

        /// <summary>
        /// Blanks both lines at once, with no fade, and hides the ghosts.
        /// </summary>
        private void HideImmediate()
        {
            HideGhosts();
            if (_text != null && _shownText != null)
                _text.text = string.Empty;
            _shownText = null;
            _pendingText = null;
            _hasLastPosition = false;
            _alpha = 0f;
            _targetAlpha = 0f;
            if (_group != null)
                _group.alpha = 0f;
            // 翻译层一并清空
            if (_transText != null)
            {
                _transText.text = string.Empty;
                // The typewriter reveal limit is lifted so the next text is not cut short by a
                // count left over from an earlier reveal.
                _transText.maxVisibleCharacters = 99999;
            }
            _transShown = null;
            _transTyping = false;
            _transAlpha = 0f;
            _transTargetAlpha = 0f;
            if (_transGroup != null)
                _transGroup.alpha = 0f;
            if (_text != null)
                _text.maxVisibleCharacters = 99999;
            _typing = false;
        }

        private GhostLine CreateGhost()
        {
            // Builds a hidden, non-interactive text object under _canvas, so _canvas must already
            // exist. Center anchors make anchoredPosition an offset from the canvas center,
            // matching the main line.
            GameObject obj = new GameObject("LyricGhost", typeof(RectTransform));
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.SetParent(_canvas.transform, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // A large box with overflow keeps long lines from being clipped or wrapped.
            rect.sizeDelta = new Vector2(1800f, 600f);
            CanvasGroup group = obj.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            TextMeshProUGUI text = obj.AddComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            // Rich text is off, so lyric text with angle brackets shows as written.
            text.richText = false;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = false;
            text.text = string.Empty;
            obj.SetActive(false);
            return new GhostLine { Go = obj, Rect = rect, Text = text, Group = group };
        }
    }
}
