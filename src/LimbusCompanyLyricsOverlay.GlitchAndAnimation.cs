/*
 * Animates the lyric overlay each frame: it starts new lines, fades snapshot "ghosts" of earlier
 * lines, reveals characters typewriter-style, raises the line over time, and draws a red/cyan
 * channel-split glitch. Animate is the per-frame entry point. It fades ghosts, starts any pending
 * line whose time has come, moves the main alpha toward its target, positions the text and its
 * translation, then runs shake and glitch. Glitch state lives in shared fields
 * (_forcedGlitchUntil, _forcedGlitchStrength, _glitchOffset, _forcedBarSeed). TriggerForcedGlitch
 * writes them, and the burst, spectrum, bar and visualizer helpers read them. Placement helpers
 * gather boxes to avoid and pick translation spots clear of the main line, all timed with unscaled
 * time.
 */
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace Jukebox.LimbusCompany
{
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour
    {
        /// <summary>
        /// Snapshots the visible main line into a ghost that fades in place. An inactive ghost is
        /// reused first. Otherwise a new one is created while fewer than 6 exist, and past that the
        /// faintest active ghost is overwritten. Text, visible-character count, pose and alpha are
        /// copied, along with the placement data (half extents, angle, elapsed, base position) that
        /// CollectAvoidBoxes later reads.
        /// </summary>
        private void SpawnGhost()
        {
            if (_canvas == null || _text == null || _group == null || _rect == null) return;
            // An alpha of 0.02 or less counts as invisible here, the same cutoff CollectAvoidBoxes
            // uses to skip ghosts, so near-invisible lines never become ghosts.
            if (_shownText == null || _alpha <= 0.02f) return;
            GhostLine ghost = null;
            foreach (var existing in _ghosts)
            {
                if (existing.Go.activeSelf) continue;
                ghost = existing;
                break;
            }
            if (ghost == null)
            {
                if (_ghosts.Count < 6)
                {
                    ghost = CreateGhost();
                    _ghosts.Add(ghost);
                }
                else
                {
                    // 槽位用完：挤掉最淡的那条
                    ghost = _ghosts[0];
                    foreach (var existing in _ghosts)
                        if (existing.Alpha < ghost.Alpha) ghost = existing;
                }
            }
            var settings = LimbusCompanyLyrics.Settings;
            ghost.Go.SetActive(true);
            // Index 0 puts the ghost first among its siblings, so it renders before them.
            ghost.Rect.SetSiblingIndex(0);
            ghost.Text.font = _text.font;
            if (settings != null)
                ApplyTextStyle(ghost.Text, settings, _text.fontSize, _text.color);
            ghost.Text.text = _text.text;
            ghost.Text.maxVisibleCharacters = _text.maxVisibleCharacters;
            ghost.Text.ForceMeshUpdate();
            ghost.Rect.anchoredPosition = _rect.anchoredPosition;
            ghost.Rect.localEulerAngles = _rect.localEulerAngles;
            ghost.Rect.localScale = Vector3.one;
            // The ghost starts at the main group's on-screen alpha, so its fade continues from
            // what the viewer already sees.
            ghost.Alpha = _group.alpha;
            ghost.Group.alpha = ghost.Alpha;
            ghost.Half = _halfExtents;
            ghost.Angle = _lineAngle;
            ghost.Elapsed = _elapsed;
            ghost.BasePosition = _basePosition;
            LimbusCompanyLyrics.Log?.LogInfo($"残影 \"{_shownText}\" pos={ghost.Rect.anchoredPosition} alpha={ghost.Alpha:F2}");
        }

        /// <summary>
        /// Fades each active ghost linearly toward zero at FadeSpeed per second. The rate is
        /// floored at 0.1, so a zero or negative setting still clears ghosts. For example,
        /// FadeSpeed 2 takes a ghost from alpha 1 to zero in 0.5 s.
        /// </summary>
        private void UpdateGhosts(LimbusCompanyLyricsSettings s, float dt)
        {
            var fade = Mathf.Max(0.1f, s.FadeSpeed);
            foreach (var ghost in _ghosts)
            {
                if (ghost.Go == null || !ghost.Go.activeSelf) continue;
                ghost.Alpha = Mathf.MoveTowards(ghost.Alpha, 0f, dt * fade);
                ghost.Group.alpha = ghost.Alpha;
                // At 0.001 or less the ghost is emptied and deactivated, which makes it the first
                // pick for reuse in SpawnGhost.
                if (ghost.Alpha <= 0.001f)
                {
                    ghost.Text.text = string.Empty;
                    ghost.Go.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Clears every ghost at once rather than fading it; BeginLine calls this so no afterimage
        /// outlives the line change.
        /// </summary>
        private void HideGhosts()
        {
            foreach (var ghost in _ghosts)
            {
                if (ghost.Go != null && ghost.Go.activeSelf) ghost.Go.SetActive(false);
                ghost.Alpha = 0f;
                if (ghost.Text != null) ghost.Text.text = string.Empty;
            }
        }

        /// <summary>
        /// Resets per-line state so the new line fades from 0 toward 1, its rise restarts at
        /// _elapsed 0, and the typewriter restarts. Clearing _pendingText keeps Animate from
        /// starting the same line again.
        /// </summary>
        private void BeginLine(string contents)
        {
            contents = NormalizeLyricText(contents);
            HideGhosts();
            _pendingText = null;
            _shownText = contents;
            _elapsed = 0f;
            _alpha = 0f;
            _targetAlpha = 1f;
            var settings = LimbusCompanyLyrics.Settings;
            _typing = settings != null && settings.TypewriterEnabled;
            if (_group != null) _group.alpha = 0f;
            _text.maxVisibleCharacters = _typing ? 0 : 99999;
            _text.text = string.Empty;
            _text.ForceMeshUpdate();
            _text.text = contents;
            ApplyFontFor(_text, contents);
            ApplyMainStyle();
            _text.ForceMeshUpdate();
            // Half extents come from the preferred size measured after font and style are applied.
            // For example, a 400×60 layout gives (200, 30). Placement and every overlap test use
            // these values.
            _halfExtents = new Vector2(
                Mathf.Max(0f, _text.preferredWidth) * 0.5f,
                Mathf.Max(0f, _text.preferredHeight) * 0.5f);
            _typeElapsed = 0f;
            // Reapplied after restyling and the mesh rebuild: 0 visible characters while typing,
            // otherwise 99999, which shows the whole line.
            _text.maxVisibleCharacters = _typing ? 0 : 99999;
            ApplyPlacement();
            // Alpha is forced to 0 again after placement, so the line always enters from
            // invisible.
            if (_group != null) _group.alpha = 0f;
            // The translation is re-placed because the main line's size and position have just
            // changed.
            if (_transShown != null) PlaceTranslation();
            LimbusCompanyLyrics.Log?.LogInfo($"歌词 \"{contents}\" pos={_basePosition} mode={settings?.AntiOverlapMode}");
        }

        #region Glitch

        // Flat CanvasGroup ghosts for red/cyan channel split.
        private static void CopyRect(RectTransform from, RectTransform to)
        {
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.pivot = from.pivot;
            to.anchoredPosition = from.anchoredPosition;
            to.sizeDelta = from.sizeDelta;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
        }

        /// <summary>
        /// Builds a sibling of the source with the same rect, a CanvasGroup at alpha 0 that ignores
        /// raycasts, and plain unwrapped TMP text in one tint. It returns null, and sets group to
        /// null, when there is no source.
        /// </summary>
        private TextMeshProUGUI CreateGlitchGhost(TMP_Text source, string name, Color color, out CanvasGroup group)
        {
            group = null;
            if (source == null) return null;
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(source.transform.parent, false);
            // Taking the source's sibling index inserts the ghost just before the source, so the
            // ghost renders behind the real text.
            go.transform.SetSiblingIndex(source.transform.GetSiblingIndex());
            var rect = go.GetComponent<RectTransform>();
            CopyRect(source.rectTransform, rect);

            group = go.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            var text = go.AddComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            text.richText = false;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = false;
            text.color = color;
            text.text = string.Empty;
            return text;
        }

        /// <summary>
        /// Creates four ghosts: one red and one cyan copy for the main text, and one of each for
        /// the translation.
        /// </summary>
        private void BuildGlitchGhosts()
        {
            var red = new Color(1f, 0.12f, 0.12f, 1f);
            var cyan = new Color(0.12f, 1f, 1f, 1f);
            _glitchMainR = CreateGlitchGhost(_text, "GlitchMainR", red, out _glitchMainRGroup);
            _glitchMainC = CreateGlitchGhost(_text, "GlitchMainC", cyan, out _glitchMainCGroup);
            _glitchTransR = CreateGlitchGhost(_transText, "GlitchTransR", red, out _glitchTransRGroup);
            _glitchTransC = CreateGlitchGhost(_transText, "GlitchTransC", cyan, out _glitchTransCGroup);
        }

        /// <summary>
        /// Mirrors the source's text, visible count, font settings and rect onto the ghost, shifted
        /// by offset, and sets its alpha. A null source only hides the ghost. Text and font are
        /// assigned only when they differ.
        /// </summary>
        private static void SyncGlitchGhost(TextMeshProUGUI ghost, TMP_Text source, CanvasGroup group, Vector2 offset, float alpha, Color color)
        {
            if (ghost == null || group == null) return;
            if (source == null)
            {
                group.alpha = 0f;
                return;
            }
            if (ghost.text != source.text) ghost.text = source.text;
            ghost.maxVisibleCharacters = source.maxVisibleCharacters;
            if (ghost.font != source.font) ghost.font = source.font;
            ghost.fontSize = source.fontSize;
            ghost.characterSpacing = source.characterSpacing;
            ghost.fontStyle = source.fontStyle;
            ghost.color = color;
            var from = source.rectTransform;
            var to = ghost.rectTransform;
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.pivot = from.pivot;
            to.anchoredPosition = from.anchoredPosition + offset;
            to.sizeDelta = from.sizeDelta;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            group.alpha = alpha;
        }

        private void HideGlitchGhosts()
        {
            if (_glitchMainRGroup != null) _glitchMainRGroup.alpha = 0f;
            if (_glitchMainCGroup != null) _glitchMainCGroup.alpha = 0f;
            if (_glitchTransRGroup != null) _glitchTransRGroup.alpha = 0f;
            if (_glitchTransCGroup != null) _glitchTransCGroup.alpha = 0f;
        }

        /// <summary>
        /// Reads an instance field or property by name, public or not, trying the field first. It
        /// returns null for a null instance, a missing member, or any exception thrown while
        /// reading.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            if (instance == null) return null;
            try
            {
                var type = instance.GetType();
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(instance);
                var prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return prop?.GetValue(instance);
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Names are tried in order, and the first float or double found wins. If none match, the
        /// result is 0, which the caller treats as "no stop".
        /// </summary>
        private static float ReadFloatMember(object instance, params string[] names)
        {
            foreach (var name in names)
            {
                var value = ReadMember(instance, name);
                if (value is float f) return f;
                if (value is double d) return (float)d;
            }
            return 0f;
        }

        /// <summary>
        /// A changed preview token fires one forced glitch even when reactive glitching is
        /// disabled.
        /// </summary>
        private void PollReactiveGlitch()
        {
            var s = LimbusCompanyLyrics.Settings;
            if (s == null) return;
            if (LimbusCompanyLyrics.GlitchPreviewToken != _seenGlitchPreviewToken)
            {
                _seenGlitchPreviewToken = LimbusCompanyLyrics.GlitchPreviewToken;
                TriggerForcedGlitch(LimbusCompanyLyrics.GlitchPreviewStrength, LimbusCompanyLyrics.GlitchPreviewDuration);
            }
            // While reactive mode is off the edge state is reset, so the first poll after
            // re-enabling compares against "no flash, no stop".
            if (!s.GlitchReactiveEnabled) { _prevParryFlash = false; _prevStop = 0f; return; }
            try
            {
                var time = MonoSingleton<TimeController>.Instance;
                var camera = MonoSingleton<CameraController>.Instance;
                bool flashOn = false;
                if (ReadMember(time, "parryFlash") is GameObject tpf) flashOn |= tpf.activeInHierarchy;
                if (ReadMember(camera, "parryFlash") is GameObject cpf) flashOn |= cpf.activeInHierarchy;
                // Uses the larger stop value of the two controllers, trying several member names
                // on each.
                float stop = Mathf.Max(ReadFloatMember(time, "currentStop", "hitStop", "hitstop", "stopTime"), ReadFloatMember(camera, "currentStop", "hitStop", "hitstop", "stopTime"));
                // A stop counts as starting when it is above 0.01 and either rose since the last
                // poll or was at most 0.01 before. From 0 to 0.2 fires. From 0.2 down to 0.15 does
                // not. From 0.15 up to 0.3 fires again.
                bool stopBegan = stop > 0.01f && (stop > _prevStop + 0.001f || _prevStop <= 0.01f);
                // A flash fires only on its rising edge (off last poll, on now), not on every
                // frame it stays active.
                bool fire = (flashOn && !_prevParryFlash) || stopBegan;
                _prevParryFlash = flashOn;
                _prevStop = stop;
                if (fire) TriggerForcedGlitch(s.GlitchReactiveStrength, s.GlitchReactiveDuration);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Converts percent to 0–1 and clamps the window to 0.05–2 s. For example, (50, 0.3) gives
        /// strength 0.5, a 0.3 s window and magnitude Lerp(14, 48, 0.5) = 31, so the offset is up
        /// to ±31 horizontally and ±13.95 vertically.
        /// </summary>
        private void TriggerForcedGlitch(float strengthPercent, float duration)
        {
            // 强度传 0 直接跳过（不开窗）。
            float strength = Mathf.Clamp01(strengthPercent / 100f);
            if (strength <= 0.001f) return;
            float now = Time.unscaledTime;
            float dur = Mathf.Clamp(duration, 0.05f, 2f);
            _forcedGlitchUntil = now + dur;
            // 强制反转窗口一定有可见的可视化器抖动。
            _reactiveBarUntil = _forcedGlitchUntil;
            _forcedBarSeed = UnityEngine.Random.Range(0, 99991);
            // Overlapping triggers keep the strongest strength until the window ends, when
            // UpdateGlitchBurst resets it.
            _forcedGlitchStrength = Mathf.Max(_forcedGlitchStrength, strength);
            float magnitude = Mathf.Lerp(14f, 48f, strength);
            _glitchOffset = new Vector2(
                UnityEngine.Random.Range(-magnitude, magnitude),
                UnityEngine.Random.Range(-magnitude * 0.45f, magnitude * 0.45f));
            // The first re-roll comes 20 ms later; after that UpdateGlitchBurst spaces re-rolls
            // 18–42 ms apart.
            _nextForcedOffsetAt = now + 0.02f;
        }

        /// <summary>
        /// Reports whether the glitch shows this frame, plus its intensity (0–1) and speed (0.1–5).
        /// A forced window overrides both a disabled setting and an intensity of zero.
        /// </summary>
        private bool UpdateGlitchBurst(LimbusCompanyLyricsSettings s, out float intensity, out float speed)
        {
            intensity = 0f;
            speed = 1f;
            if (s == null) return false;
            float now = Time.unscaledTime;
            bool forced = now < _forcedGlitchUntil;
            // Once the window has passed, the strength is cleared, so the next trigger starts from
            // its own value instead of an old maximum.
            if (!forced) _forcedGlitchStrength = 0f;
            if (!forced && !s.GlitchEnabled) return false;
            if (!forced && s.GlitchIntensity <= 0f) return false;
            intensity = Mathf.Clamp01(s.GlitchIntensity / 100f);
            speed = Mathf.Clamp(s.GlitchSpeed, 0.1f, 5f);
            if (forced)
            {
                intensity = Mathf.Max(intensity, _forcedGlitchStrength);
                if (now >= _nextForcedOffsetAt)
                {
                    float magnitude = Mathf.Lerp(16f, 52f, _forcedGlitchStrength);
                    _glitchOffset = new Vector2(
                        UnityEngine.Random.Range(-magnitude, magnitude),
                        UnityEngine.Random.Range(-magnitude * 0.45f, magnitude * 0.45f));
                    _nextForcedOffsetAt = now + UnityEngine.Random.Range(0.018f, 0.042f);
                }
                return true;
            }
            // Regular bursts last 0.05–0.16 s divided by speed. The wait until the next burst
            // blends from a long gap (0.55–1.4 s) toward a short one (0.06–0.28 s) as intensity
            // rises. At intensity 1 and speed 2, a burst lasts 0.025–0.08 s and the wait is
            // 0.03–0.14 s.
            if (now >= _nextGlitchBurstAt)
            {
                _glitchBurstUntil = now + UnityEngine.Random.Range(0.05f, 0.16f) / speed;
                float magnitude = Mathf.Lerp(1.5f, 12f, intensity);
                _glitchOffset = new Vector2(
                    UnityEngine.Random.Range(-magnitude, magnitude),
                    UnityEngine.Random.Range(-magnitude * 0.3f, magnitude * 0.3f));
                float wait = Mathf.Lerp(UnityEngine.Random.Range(0.55f, 1.4f), UnityEngine.Random.Range(0.06f, 0.28f), intensity) / speed;
                _nextGlitchBurstAt = _glitchBurstUntil + wait;
            }
            return now < _glitchBurstUntil;
        }

        // 强制反转窗口里：把可视化器频谱值整体拉高 + 注入噪点，
        // 让可视化器也明显变"满/乱"，不止是位置抖。窗口外原样返回。
        private float ApplyReactiveSpectrumBoost(float value)
        {
            // For example, at strength 1 a value of 0.3 becomes 0.3 × 2.4 + 0.08 = 0.8; results
            // are clamped to 1.
            if (Time.unscaledTime >= _forcedGlitchUntil) return value;
            float strength = Mathf.Clamp01(_forcedGlitchStrength);
            if (strength <= 0.001f) return value;
            float gain = Mathf.Lerp(1.35f, 2.4f, strength);
            float noise = Mathf.Lerp(0.02f, 0.08f, strength);
            return Mathf.Clamp01(value * gain + noise);
        }

        /// <summary>
        /// Deterministic pseudo-random value in [0, 1) from a seed and an input. Fixed inputs give
        /// the same result for the whole window, so the chosen rows stay stable instead of
        /// flickering.
        /// </summary>
        private static float Hash01(int seed, int value)
        {
            float x = Mathf.Sin(value * 12.9898f + seed * 78.233f) * 43758.5453f;
            return x - Mathf.Floor(x);
        }

        // 强制反转窗口里：按行组挑出一小批 bar，把长度拉到 ceiling 附近。
        private float ApplyReactiveBarStretch(int index, int count, float extent, float ceiling, bool radial = false)
        {
            // Bars are split into at most 10 groups (12 when radial). With 64 linear bars,
            // groupSize is ceil(6.4) = 7 and groupCount is ceil(64/7) = 10, so bar 20 falls in
            // group 2.
            if (Time.unscaledTime >= _reactiveBarUntil || ceiling <= extent) return extent;
            float strength = Mathf.Clamp01(_forcedGlitchStrength);
            if (strength <= 0.001f) return extent;
            int maxRows = radial ? 12 : 10;
            int groupSize = Mathf.Max(1, Mathf.CeilToInt(count / (float)maxRows));
            int groupCount = Mathf.Max(1, Mathf.CeilToInt(count / (float)groupSize));
            int group = index / groupSize;

            // 左右可视化器是横向结构，必须按“行组”抖；否则每个 bar 独立抖会变成碎点。
            int start = Mathf.Clamp(Mathf.FloorToInt(Hash01(_forcedBarSeed, 101) * groupCount), 0, groupCount - 1);
            int max = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(1f, radial ? 3f : 2f, strength)), 1, groupCount);
            // The band covers max consecutive groups from start, wrapping around. At strength 1 on
            // a linear layout, max is 2, so start 9 selects groups 9 and 0.
            bool band = ((group - start + groupCount) % groupCount) < max;
            float noiseChance = Mathf.Lerp(0.08f, radial ? 0.45f : 0.32f, strength);
            bool noisy = !band && Hash01(_forcedBarSeed, group + 500) < noiseChance;
            if (!band && !noisy) return extent;

            // Band bars reach the ceiling, while noisy bars reach 75–95% of it. The result never
            // drops below the bar's own extent.
            float upper = band ? 1f : Mathf.Lerp(0.75f, 0.95f, strength);
            float stretched = ceiling * upper;
            return Mathf.Clamp(Mathf.Max(extent, stretched), extent, ceiling);
        }

        /// <summary>
        /// Moves each bar by a group-wide displacement plus a small per-bar one, then tints it red
        /// or cyan by index parity with a time-based flicker.
        /// </summary>
        private void ApplyVisualizerGlitch(RectTransform rect, UnityEngine.UI.Image bar, int index, int count, float intensity, float speed, bool horizontal)
        {
            if (rect == null || bar == null) return;
            // 时间在 intensity 窗口内也抖动，而不只是 offset 切换。
            float shuffle = _glitchBurstUntil * 0.73f + _glitchOffset.x * 0.11f;
            int group = Mathf.Max(1, count / 10);
            float groupHash = Mathf.Sin((index / group) * 4.898f + shuffle * 53.13f) * 43758.5453f;
            groupHash -= Mathf.Floor(groupHash);
            float indexHash = Mathf.Sin(index * 12.9898f + shuffle * 78.233f) * 43758.5453f;
            indexHash -= Mathf.Floor(indexHash);
            bool forced = Time.unscaledTime < _forcedGlitchUntil;
            float magnitude = Mathf.Lerp(2f, 22f, intensity) * (0.4f + groupHash) * (forced ? 2.2f : 1f);
            float mainBand = (groupHash - 0.5f) * 2f * magnitude;
            float sub = (indexHash - 0.5f) * magnitude * 0.4f;
            // Horizontal bars take their main displacement along x; vertical bars take it along y.
            if (horizontal) rect.anchoredPosition += new Vector2(mainBand * 0.7f, sub);
            else rect.anchoredPosition += new Vector2(sub, mainBand * 0.7f);

            var color = bar.color;
            var tint = index % 2 == 0 ? new Color(1f, 0.1f, 0.1f, color.a) : new Color(0.1f, 1f, 1f, color.a);
            float flicker = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * (6f + speed * 12f)));
            float blend = Mathf.Lerp(0.12f, 0.7f, intensity) * (0.5f + 0.5f * indexHash) * (forced ? 1.4f : 1f);
            color = Color.Lerp(color, tint, blend);
            // flicker scales alpha between 0.55 and 1.
            color.a *= flicker;
            bar.color = color;
        }

        private void UpdateGlitchEffect(LimbusCompanyLyricsSettings s, float dt)
        {
            if (!UpdateGlitchBurst(s, out float intensity, out _) || _shownText == null)
            {
                HideGlitchGhosts();
                return;
            }
            bool forced = Time.unscaledTime < _forcedGlitchUntil;
            // The red and cyan copies get opposite offsets. Vertical randomness is added only
            // inside a forced window, where the horizontal randomness is also 8 times larger.
            Vector2 jitter = _glitchOffset * (forced ? 1.5f : 1f) + new Vector2(
                UnityEngine.Random.Range(-0.6f, 0.6f) * intensity * (forced ? 8f : 1f),
                UnityEngine.Random.Range(-0.3f, 0.3f) * (forced ? 10f : 0f));

            // At intensity 0.5 the alpha is 0.40, and a forced window raises it to 0.72. It is clamped to
            // 1.
            float mainAlpha = Mathf.Clamp01(Mathf.Lerp(0.18f, 0.62f, intensity) * (forced ? 1.8f : 1f));
            SyncGlitchGhost(_glitchMainR, _text, _glitchMainRGroup, jitter, mainAlpha, new Color(1f, 0.12f, 0.12f, 1f));
            SyncGlitchGhost(_glitchMainC, _text, _glitchMainCGroup, -jitter, mainAlpha, new Color(0.12f, 1f, 1f, 1f));
            if (_transShown != null)
            {
                // Translation copies use 75% of the offset and 80% of the alpha.
                SyncGlitchGhost(_glitchTransR, _transText, _glitchTransRGroup, jitter * 0.75f, mainAlpha * 0.8f, new Color(1f, 0.12f, 0.12f, 1f));
                SyncGlitchGhost(_glitchTransC, _transText, _glitchTransCGroup, -jitter * 0.75f, mainAlpha * 0.8f, new Color(0.12f, 1f, 1f, 1f));
            }
            else
            {
                if (_glitchTransRGroup != null) _glitchTransRGroup.alpha = 0f;
                if (_glitchTransCGroup != null) _glitchTransCGroup.alpha = 0f;
            }
        }

        #endregion

        /// <summary>
        /// The order matters: a pending line starts before the alpha update so its reset alpha is
        /// used, and positions are set before the translation follows and before shake and glitch
        /// add their offsets.
        /// </summary>
        private void Animate()
        {
            var settings = LimbusCompanyLyrics.Settings;
            if (settings == null || _text == null) return;
            float dt = Time.unscaledDeltaTime;
            if (!settings.Enabled)
            {
                HideImmediate();
                return;
            }

            UpdateGhosts(settings, dt);

            if (_pendingText != null && Time.unscaledTime >= _pendingAt)
                BeginLine(_pendingText);
            if (!Mathf.Approximately(_alpha, _targetAlpha))
            {
                _alpha = Mathf.MoveTowards(_alpha, _targetAlpha, dt * settings.FadeSpeed);
                _group.alpha = _alpha;
            }
            // Once fully faded out, the shown line is dropped, which skips the remaining steps and
            // hides glitch copies on later frames.
            if (_targetAlpha <= 0f && _alpha <= 0.001f && _shownText != null)
            {
                _text.text = string.Empty;
                _shownText = null;
            }
            if (_shownText == null)
            {
                HideGlitchGhosts();
                return;
            }

            _elapsed += dt;
            Vector2 rise = Vector2.zero;
            if (!Mathf.Approximately(settings.RiseSpeed, 0f))
                rise.y = settings.RiseSpeed * _elapsed;
            var pos = ClampToScreen(_basePosition + rise);
            _rect.anchoredPosition = pos;
            _mainCurrentPosition = pos;

            if (_typing && _shownText != null)
            {
                _typeElapsed += dt;
                // Characters per second are at least 1. At speed 12 after 0.5 s, 6 characters
                // show. On reaching the text length, the whole line is shown and typing stops.
                int visible = Mathf.FloorToInt(_typeElapsed * Mathf.Max(1f, settings.TypewriterSpeed));
                if (visible >= _shownText.Length)
                {
                    _text.maxVisibleCharacters = 99999;
                    _typing = false;
                }
                else
                {
                    _text.maxVisibleCharacters = visible;
                }
            }

            FollowMainWithTranslation();
            ApplyShake(settings);
            UpdateGlitchEffect(settings, dt);
            // Inside a forced window an extra random shake is added after glitching.
            // _mainCurrentPosition is updated so later overlap checks use the shaken spot, and the
            // translation moves by 70% of it.
            if (Time.unscaledTime < _forcedGlitchUntil)
            {
                float strength = Mathf.Clamp01(_forcedGlitchStrength);
                Vector2 rail = new Vector2(
                    UnityEngine.Random.Range(-1f, 1f) * Mathf.Lerp(8f, 40f, strength),
                    UnityEngine.Random.Range(-0.5f, 0.5f) * Mathf.Lerp(3f, 16f, strength));
                _rect.anchoredPosition += rail;
                _mainCurrentPosition = _rect.anchoredPosition;
                if (_transShown != null && _transRect != null)
                    _transRect.anchoredPosition += rail * 0.7f;
            }
        }

        private void FollowMainWithTranslation()
        {
            if (_transShown == null || _transRect == null) return;
            // The translation's base position is clamped to the bottom zone and then to the
            // screen. Only if it still overlaps the main line with a 12-unit gap does the fallback
            // search run.
            Vector2 next = ClampToBottomZone(_transBasePosition, _transHalfExtents, _transAngle);
            next = ClampToScreen(next, _transHalfExtents, _transAngle);
            if (RectOverlaps(next, _transHalfExtents, _transAngle, _mainCurrentPosition, _halfExtents, _lineAngle, 12f))
                next = MainFreeFallback(next, 12f);
            _transRect.anchoredPosition = next;
        }

        // 翻译沉到底边后还和主歌词重叠（歌词又长又高）——把翻译平移到主歌词上方/下方没挡住的位置；
        // 都容不下时就贴屏幕下沿作为兜底。
        private Vector2 MainFreeFallback(Vector2 preferred, float gap)
        {
            // A zero-sized canvas rect falls back to screen dimensions.
            var c = _canvas.GetComponent<RectTransform>().rect;
            float sw = c.width > 0 ? c.width : Screen.width;
            float sh = c.height > 0 ? c.height : Screen.height;
            var mainEnv = RotatedHalf(_halfExtents, _lineAngle);
            var transEnv = RotatedHalf(_transHalfExtents, _transAngle);
            // Centers are spaced by the sum of both rotated half extents plus the gap, so touching
            // envelopes still keep gap apart.
            float vDist = mainEnv.y + transEnv.y + gap;
            float hDist = mainEnv.x + transEnv.x + gap;
            Vector2[] candidates =
            {
                new Vector2(_mainCurrentPosition.x, _mainCurrentPosition.y - vDist), // 主歌词下方
                new Vector2(_mainCurrentPosition.x, _mainCurrentPosition.y + vDist), // 主歌词上方
                new Vector2(_mainCurrentPosition.x - hDist, _mainCurrentPosition.y), // 左侧
                new Vector2(_mainCurrentPosition.x + hDist, _mainCurrentPosition.y), // 右侧
                new Vector2(preferred.x, sh * 0.5f - transEnv.y - gap), // 屏幕最上方
                new Vector2(preferred.x, -sh * 0.5f + transEnv.y + gap), // 贴底边（兜底）
            };
            // The first candidate that stays clear of the main line after clamping wins. If none
            // does, the clamped bottom-edge candidate is used even though it overlaps.
            foreach (var candidate in candidates)
            {
                var test = ClampToScreen(candidate, _transHalfExtents, _transAngle);
                if (!RectOverlaps(test, _transHalfExtents, _transAngle, _mainCurrentPosition, _halfExtents, _lineAngle, gap))
                    return test;
            }
            return ClampToScreen(candidates[candidates.Length - 1], _transHalfExtents, _transAngle);
        }

        private bool HasTranslationTrack()
        {
            var s = LimbusCompanyLyrics.Settings;
            return s != null && s.TranslationEnabled && _translationTrack != null && _translationTrack.Lines.Count > 0;
        }

        /// <summary>
        /// Linear pick between min and max; Random.value includes 1, so max itself can be returned.
        /// </summary>
        private static float RandomRange(float min, float max)
            => min + UnityEngine.Random.value * (max - min);

        private List<AvoidBox> CollectAvoidBoxes()
        {
            var list = new List<AvoidBox>();
            float now = Time.unscaledTime;
            // Recent placements older than 4 s are dropped here before use.
            _recent.RemoveAll(p => now - p.Time > 4f);
            foreach (var ghost in _ghosts)
            {
                // Only active ghosts above 0.02 alpha are avoided; fainter ones no longer block
                // placement.
                if (ghost.Go == null || !ghost.Go.activeSelf || ghost.Alpha <= 0.02f) continue;
                list.Add(new AvoidBox { Position = ghost.Rect.anchoredPosition, Half = ghost.Half, Angle = ghost.Angle });
            }
            foreach (var p in _recent)
                list.Add(new AvoidBox { Position = p.Position, Half = p.Half, Angle = p.Angle });
            // 当前行自己的翻译矩形也要避开，否则下方翻译的包围框会把混合候选全部判作重叠。
            if (_transShown != null && _transRect != null)
                list.Add(new AvoidBox { Position = _transRect.anchoredPosition, Half = _transHalfExtents, Angle = _transAngle });
            return list;
        }

        private bool OverlapsAny(Vector2 position, List<AvoidBox> boxes)
        {
            // Tests with the current line's half extents and angle and a fixed 12-unit gap; an
            // empty list means no overlap.
            foreach (var box in boxes)
                if (RectOverlaps(position, _halfExtents, _lineAngle, box.Position, box.Half, box.Angle, 12f))
                    return true;
            return false;
        }

        // 位置到"避开包围盒"的最小矩形分离量（负 = 重叠）。
        private static float SeparationTo(Vector2 position, Vector2 half, float angle, List<AvoidBox> boxes)
        {
            // For each box, the axis gaps between the rotated envelopes are compared. The larger
            // gap decides, since clearing either axis separates them, and the smallest result over
            // all boxes is returned. For envelopes (100, 20) and (50, 20) with centers 200 apart
            // in x and 10 in y, dx = 50 and dy = −30, giving 50. An empty list returns
            // float.MaxValue.
            var env = RotatedHalf(half, angle);
            float best = float.MaxValue;
            foreach (var box in boxes)
            {
                var boxEnv = RotatedHalf(box.Half, box.Angle);
                float dx = Mathf.Abs(position.x - box.Position.x) - (env.x + boxEnv.x);
                float dy = Mathf.Abs(position.y - box.Position.y) - (env.y + boxEnv.y);
                best = Mathf.Min(best, Mathf.Max(dx, dy));
            }
            return best;
        }
    }
}
