/*
 * Places the main lyric line and its translation line on the canvas, loads and steps through a
 * translation subtitle track, and animates the translation's typewriter reveal and fade plus a
 * per-character shake on the main text. ApplyPlacement draws a tilt angle, picks a main position
 * by fixed anchor, random draw or range midpoint, and stores it as the main line's current
 * position. PlaceTranslation then takes a lower-half candidate from ChooseTranslationPosition and
 * moves it according to the anti-overlap mode. Translation placement reads the main line's
 * position and extents, so it reflects the most recent ApplyPlacement. Both placements are
 * appended to the timestamped _recent list, which ResolvePosition prunes and searches around.
 * RotatedHalf supplies the axis-aligned bounding box of a tilted line, and every clamp and overlap
 * test here uses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jukebox.UI.Subtitles;
using JukeboxCore.Subtitles;
using JukeboxCore.Songs.Models;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Jukebox.LimbusCompany
{
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour
    {
        /// <summary>
        /// Main and translation placements, each stamped with unscaled time by AddRecent.
        /// ResolvePosition drops entries older than AvoidWindow seconds and treats entries under
        /// 2.5 s old as "fresh".
        /// </summary>
        private readonly List<RecentPlacement> _recent = new List<RecentPlacement>();
        private readonly List<GhostLine> _ghosts = new List<GhostLine>();

        /// <summary>
        /// Index of the translation line currently shown, or -1 for none. It is handed back to
        /// IndexAt on the next poll and is reset by LoadTranslation.
        /// </summary>
        private int _translationIndex = -1;

        private Vector2 ChooseMainPosition(LimbusCompanyLyricsSettings s, float width, float height)
        {
            // Any normalized anchor other than "random" is a fixed slot. Its row comes from the
            // top/bottom prefix and its column from the left/right suffix, and anything else on an
            // axis means centre.
            string anchor = LimbusCompanyLyricsSettings.NormalizeAnchor(s.PositionAnchor);
            if (anchor != "random")
            {
                // With a 1920-wide canvas, an anchor ending in "right" gives fx = 960 before
                // clamping. ClampToScreen then pulls it in by the rotated half-width plus 16.
                float fx = anchor.EndsWith("left") ? -width * 0.5f : anchor.EndsWith("right") ? width * 0.5f : 0f;
                float fy = anchor.StartsWith("top") ? height * 0.5f : anchor.StartsWith("bottom") ? -height * 0.5f : 0f;
                Vector2 fixedPosition = ClampToScreen(new Vector2(fx, fy));
                var fixedAvoid = CollectAvoidBoxes();
                // With no avoid boxes, the clamped anchor position is returned as is.
                if (fixedAvoid.Count == 0)
                    return fixedPosition;

                // Conservative recovery: only nudge a fixed lyric when the requested slot is occupied.
                Vector2 fixedRot = RotatedHalf(_halfExtents, _lineAngle);
                // Each nudge moves a full rotated box width or height plus a 12-unit gap, so one
                // step clears the line's own size.
                float horizontalStep = fixedRot.x * 2f + 12f;
                float verticalStep = fixedRot.y * 2f + 12f;
                float inwardX = anchor.EndsWith("left") ? 1f : anchor.EndsWith("right") ? -1f : 0f;
                // Left anchors move right and right anchors move left, while centre columns do not
                // move sideways. Top anchors move down, and bottom and middle rows move up.
                float inwardY = anchor.StartsWith("bottom") ? 1f : anchor.StartsWith("top") ? -1f : 1f;
                // Both axes step together on each attempt. The loop stops as soon as the position
                // clears every avoid box, or after 8 attempts, when the last clamped position is
                // kept even if it still overlaps.
                for (int attempt = 0; attempt < 8 && OverlapsAny(fixedPosition, fixedAvoid); attempt++)
                    fixedPosition = ClampToScreen(fixedPosition + new Vector2(inwardX * horizontalStep, inwardY * verticalStep));
                return fixedPosition;
            }

            Vector2 position;
            if (s.RandomPosition)
            {
                var avoid = CollectAvoidBoxes();
                // Random mode draws one candidate first. When avoid boxes exist, up to 64 more
                // draws replace it whenever SeparationTo reports a larger separation, and drawing
                // stops once the best separation reaches 20.
                position = RandomCandidate(width, height, s);
                if (avoid.Count > 0)
                {
                    float bestSep = SeparationTo(position, _halfExtents, _lineAngle, avoid);
                    for (int attempt = 0; attempt < 64 && bestSep < 20f; attempt++)
                    {
                        Vector2 p = RandomCandidate(width, height, s);
                        float sep = SeparationTo(p, _halfExtents, _lineAngle, avoid);
                        if (sep > bestSep)
                        {
                            bestSep = sep;
                            position = p;
                        }
                    }
                    LimbusCompanyLyrics.Log?.LogInfo(
                        $"新句避让: pos={position} sep={bestSep:F1} 残影/翻译数={avoid.Count}");
                }
            }
            else
            {
                // Range mode uses the midpoint of each percentage range, mapped to centre-origin
                // coordinates with y up. For example, PosX 40–60 gives x = 0, and PosY 10–30 (20%)
                // gives y = 0.3 × height, above centre.
                float x = (((s.PosXMin + s.PosXMax) * 0.5f) / 100f - 0.5f) * width;
                float y = (0.5f - ((s.PosYMin + s.PosYMax) / 200f)) * height;
                position = new Vector2(x, y);
            }

            // Only the random and range modes reach this point. With a translation track, the main
            // line is kept at least its rotated half-height plus 16 above centre, leaving the
            // lower half free for the translation.
            if (HasTranslationTrack())
            {
                float mainHalfH = RotatedHalf(_halfExtents, _lineAngle).y;
                position.y = Mathf.Max(position.y, mainHalfH + 16f);
            }

            return ClampToScreen(position);
        }

        private Vector2 ChooseTranslationPosition(LimbusCompanyLyricsSettings s, float width, float height)
        {
            // The translation band is the lower half of the canvas, inset by the rotated half-size
            // plus a 16-unit margin. For height 1080 and a rotated half-height of 30, y ranges
            // over [-494, -46].
            Vector2 half = RotatedHalf(_transHalfExtents, _transAngle);
            float minX = -width * 0.5f + half.x + 16f;
            float maxX = width * 0.5f - half.x - 16f;
            float minY = -height * 0.5f + half.y + 16f;
            float maxY = -half.y - 16f;
            // If the box is too wide or too tall for the inset band, that axis falls back to the
            // full width or the whole lower half.
            if (maxX < minX)
            { minX = -width * 0.5f; maxX = width * 0.5f; }
            if (maxY < minY)
            { minY = -height * 0.5f; maxY = 0f; }

            float x, y;
            if (s.RandomPosition)
            {
                x = RandomRange(minX, maxX);
                y = RandomRange(minY, maxY);
            }
            else
            {
                x = Mathf.Clamp(((s.PosXMin + s.PosXMax) * 0.5f / 100f - 0.5f) * width, minX, maxX);
                // Without random placement, x follows the main range midpoint clamped into the
                // band, and y sits in the band's middle.
                y = 0.5f * (minY + maxY);
            }
            // The final clamp uses the translation's own extents and angle, not the main line's.
            return ClampToScreen(new Vector2(x, y), _transHalfExtents, _transAngle);
        }

        /// <summary>
        /// Does nothing until settings, the main rect and the canvas all exist. A non-positive
        /// canvas rect size falls back to the screen size.
        /// </summary>
        private void ApplyPlacement()
        {
            LimbusCompanyLyricsSettings? s = LimbusCompanyLyrics.Settings;
            if (s is null || _rect == null || _canvas == null)
                return;

            Rect rect = _canvas.GetComponent<RectTransform>().rect;
            float width = rect.width > 0f ? rect.width : Screen.width;
            float height = rect.height > 0f ? rect.height : Screen.height;

            // 倾斜角在候选布局之前抽出来: 候选位置的避让碰撞盒需要知道选词框的真实翻转尺寸。
            _lineAngle = s.RandomAngle ? UnityEngine.Random.Range(s.AngleMin, s.AngleMax) : 0f;

            // 选位同时规避最近句子的残影盒与尺寸盒(见 ChooseMainPosition)。
            Vector2 position = ChooseMainPosition(s, width, height);

            // Base, current and last positions all start at the chosen point. The last position
            // and extents are what IsTooClose compares against, and AddRecent lets later
            // translation resolution avoid this line.
            _basePosition = position;
            _mainCurrentPosition = position;
            _lastBasePosition = position;
            _lastHalfExtents = _halfExtents;
            _hasLastPosition = true;
            AddRecent(position, _halfExtents, _lineAngle);

            float pitch = 0f;
            float yaw = 0f;
            if (s.PerspectiveEnabled)
            {
                // Perspective strengths are scaled by 0.2 into Euler degrees: PerspYStrength 50
                // gives a pitch of -10°. The Z component carries the tilt.
                pitch = -s.PerspYStrength * 0.2f;
                yaw = s.PerspXStrength * 0.2f;
            }

            _rect.anchoredPosition = _basePosition;
            _rect.localEulerAngles = new Vector3(pitch, yaw, _lineAngle);
            _rect.localScale = Vector3.one;
        }

        // 候选位置: 随机区间内的一点(轴向对齐, 翻转在排斥时计)。
        private static Vector2 RandomCandidate(float width, float height, LimbusCompanyLyricsSettings s)
        {
            // Percentages are divided by 100, and y is flipped so that 0% is the top edge. posX
            // 0.25 on a 1600-wide canvas gives x = -400.
            float posX = UnityEngine.Random.Range(s.PosXMin, s.PosXMax) / 100f;
            float posY = UnityEngine.Random.Range(s.PosYMin, s.PosYMax) / 100f;
            return new Vector2((posX - 0.5f) * width, (0.5f - posY) * height);
        }

        /// <summary>
        /// Reports a candidate as too close when it lies within minDistance of the last base
        /// position. It also does so when the unrotated boxes of the candidate and the last line
        /// overlap on both axes with a 12-unit gap.
        /// </summary>
        private bool IsTooClose(Vector2 candidate, float minDistance)
        {
            float distance = Vector2.Distance(candidate, _lastBasePosition);
            if (distance < minDistance)
                return true;

            float dx = Mathf.Abs(candidate.x - _lastBasePosition.x);
            float dy = Mathf.Abs(candidate.y - _lastBasePosition.y);
            float minDx = _halfExtents.x + _lastHalfExtents.x + 12f;
            float minDy = _halfExtents.y + _lastHalfExtents.y + 12f;
            return dx < minDx && dy < minDy;
        }

        /// <summary>
        /// Clamps using the main line's extents and tilt.
        /// </summary>
        private Vector2 ClampToScreen(Vector2 position)
        {
            return ClampToScreen(position, _halfExtents, _lineAngle);
        }

        private Vector2 ClampToScreen(Vector2 position, Vector2 halfExtents, float angle)
        {
            if (_canvas == null)
                return position;

            Rect rect = _canvas.GetComponent<RectTransform>().rect;
            float width = rect.width > 0f ? rect.width : Screen.width;
            float height = rect.height > 0f ? rect.height : Screen.height;

            Vector2 rot = RotatedHalf(halfExtents, angle);

            // The border is the largest offset from centre that keeps the rotated box 16 units
            // inside the edge. A 1920-wide canvas with rot.x 400 gives ±544. The floor at 0
            // centres a box that is too big on that axis.
            float borderX = Mathf.Max(0f, width * 0.5f - rot.x - 16f);
            float borderY = Mathf.Max(0f, height * 0.5f - rot.y - 16f);

            float x = Mathf.Clamp(position.x, -borderX, borderX);
            float y = Mathf.Clamp(position.y, -borderY, borderY);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Keeps x unchanged and clamps y into the lower half, inset like ClampToScreen. If the box
        /// is too tall for that band, y is set to a quarter of the height below centre.
        /// </summary>
        private Vector2 ClampToBottomZone(Vector2 position, Vector2 halfExtents, float angle)
        {
            if (_canvas == null)
                return position;

            Rect rect = _canvas.GetComponent<RectTransform>().rect;
            float height = rect.height > 0f ? rect.height : Screen.height;

            // 同 ClampToScreen: 竖直方向的可用高度必须算翻转后的旋转包围盒高。
            float halfY = RotatedHalf(halfExtents, angle).y;
            float minY = -height * 0.5f + halfY + 16f;
            float maxY = -halfY - 16f;
            if (maxY < minY)
                return new Vector2(position.x, -height * 0.25f);

            float clampedY = Mathf.Clamp(position.y, minY, maxY);
            return new Vector2(position.x, clampedY);
        }

        // 轴对齐(AABB)半尺寸: halfExtents 给出水平/竖直半尺寸, angle 给出逆时针倾斜角(度),
        // 返回倾斜后外接矩形的半尺寸。clamp/屏幕边界/查重/残影/翻译避让都查这个盒子。
        private static Vector2 RotatedHalf(Vector2 halfExtents, float angle)
        {
            // Because of the absolute values, tilting left or right gives the same box. A
            // half-size of (100, 20) at 30° gives (96.6, 67.3), and at 90° the components swap to
            // (20, 100).
            float radians = Mathf.Abs(angle) * Mathf.Deg2Rad;
            float cos = Mathf.Abs(Mathf.Cos(radians));
            float sin = Mathf.Abs(Mathf.Sin(radians));
            return new Vector2(
                cos * halfExtents.x + sin * halfExtents.y,
                sin * halfExtents.x + cos * halfExtents.y);
        }

        /// <summary>
        /// Checks run in order: BGM replacement short-circuits, then a song change reloads the
        /// sidecar, then disabled or empty tracks fade out, then the playback time selects the
        /// line.
        /// </summary>
        private void PollTranslation()
        {
            if (_transText == null)
                return;

            LimbusCompanyLyricsSettings? s = LimbusCompanyLyrics.Settings;
            if (s is null)
                return;

            // BGM replaced: the translation is driven by the BGM source only.
            if (BgmReplacing)
            {
                UpdateBgmTranslation(s);
                FadeTranslation(s);
                return;
            }

            if (_player != null)
            {
                var song = _player.State.Song;
                // Songs are compared by reference, so only a different song object triggers a
                // reset and reload.
                if (!ReferenceEquals(song, _currentSong))
                {
                    _currentSong = song;
                    ResetForSongSwitch();
                    LoadTranslation(song);
                }
            }

            if (!s.Enabled || !s.TranslationEnabled || _player == null ||
                _translationTrack is null || _translationTrack.Lines.Count == 0)
            {
                // Fading to zero lets FadeTranslation clear the text once alpha reaches nearly
                // zero.
                _transTargetAlpha = 0f;
                FadeTranslation(s);
                return;
            }

            float position = _player.Source.time;
            // The lookup uses the player's source time in seconds together with the previously
            // shown index.
            int idx = _translationTrack.IndexAt(position, _translationIndex);
            // Only an index change restarts the reveal, so the same line is not re-shown on every
            // poll. An index below 0 fades the translation out.
            if (idx != _translationIndex)
            {
                _translationIndex = idx;
                if (idx < 0)
                {
                    _transTargetAlpha = 0f;
                }
                else
                {
                    var line = _translationTrack.Lines[idx];
                    ShowTranslation(line.Text);
                }
            }

            FadeTranslation(s);
        }

        private void FadeTranslation(LimbusCompanyLyricsSettings s)
        {
            if (_transGroup == null)
                return;

            if (_transTyping && _transText != null && _transShown is not null)
            {
                _transTypeElapsed += Time.unscaledDeltaTime;
                // Visible characters are floor(elapsed × speed), with the speed held at 1 or more.
                // At speed 20 and 0.27 s elapsed, 5 characters show.
                int visible = Mathf.FloorToInt(_transTypeElapsed * Mathf.Max(1f, s.TypewriterSpeed));
                if (visible >= _transShown.Length)
                {
                    // Once every character is reached, 99999 effectively lifts the limit and
                    // typing stops.
                    _transText.maxVisibleCharacters = 99999;
                    _transTyping = false;
                }
                else
                {
                    _transText.maxVisibleCharacters = visible;
                }
            }

            if (!Mathf.Approximately(_transAlpha, _transTargetAlpha))
            {
                // Alpha moves linearly at FadeSpeed per second of unscaled time. FadeSpeed 4 takes
                // a line from 0 to 1 in 0.25 s.
                _transAlpha = Mathf.MoveTowards(_transAlpha, _transTargetAlpha, Time.unscaledDeltaTime * s.FadeSpeed);
                _transGroup.alpha = _transAlpha;
            }

            // After the fade-out finishes, the text is cleared and _transShown is nulled. This
            // runs once per fade-out, and the next ShowTranslation starts from an empty line.
            bool empty = _transTargetAlpha <= 0f && _transAlpha <= 0.001f;
            if (empty && _transShown is not null)
            {
                _transText.text = string.Empty;
                _transShown = null;
            }
        }

        // Only reads JukeboxCustomSongMetadata; the translation sidecar sits beside the song's main file.
        private void LoadTranslation(JukeboxSong song)
        {
            // State is cleared before the lookup, so a song without a readable sidecar shows no
            // translation.
            _translationTrack = null;
            _translationIndex = -1;
            _transTargetAlpha = 0f;

            // Only custom-song metadata with a main file can carry a sidecar.
            var custom = song?.Metadata as JukeboxCustomSongMetadata;
            if (custom is null)
                return;

            var main = custom.Files?.Main;
            if (main is null)
                return;

            string? sidecar = FindTranslationSidecar(main);
            if (sidecar is null)
                return;
            try
            {
                // A parse failure leaves _translationTrack null, since it was cleared above, so
                // the translation stays hidden.
                _translationTrack = SubtitleParser.FromFile(new FileInfo(sidecar));
                LimbusCompanyLyrics.Log!.LogInfo($"LimbusCompany 载入翻译歌词: {sidecar}");
            }
            catch (Exception ex)
            {
                // 烂歌词不能影响主歌词显示。
                LimbusCompanyLyrics.Log!.LogWarning($"LimbusCompany 读取翻译歌词失败 ({sidecar}): {ex.Message}");
            }
        }

        /// <summary>
        /// Tries stem + suffix + ".srt" next to the main file, in the listed order, and the first
        /// existing file wins. For "song.mp3" with both "song.zh.srt" and "song_ja.srt" present,
        /// "song.zh.srt" is chosen.
        /// </summary>
        private static string? FindTranslationSidecar(FileInfo main)
        {
            string dir = main.DirectoryName!;
            // An empty directory name yields no sidecar.
            if (string.IsNullOrEmpty(dir))
                return null;
            string stem = Path.GetFileNameWithoutExtension(main.Name);
            string[] suffixes =
            {
                ".zh", ".cn", ".chs", ".cht", ".ja", ".jp", ".trans", ".translation", ".中文", ".翻译",
                "_zh", "_cn", "_ja", "_trans", "_translation",
            };
            foreach (string suffix in suffixes)
            {
                string candidate = Path.Combine(dir, stem + suffix + ".srt");
                if (File.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        private void ShowTranslation(string contents)
        {
            contents = NormalizeLyricText(contents);
            LimbusCompanyLyricsSettings? s = LimbusCompanyLyrics.Settings;
            if (s is null || _transText == null)
                return;

            // Resets the typewriter and fade so each new line starts invisible and fades toward 1.
            _transShown = contents;
            _transTypeElapsed = 0f;
            _transTyping = s.TypewriterEnabled;
            _transAlpha = 0f;
            _transTargetAlpha = 1f;
            if (_transGroup != null)
                _transGroup.alpha = 0f;
            _transText.maxVisibleCharacters = _transTyping ? 0 : 99999;

            // Clearing and forcing a mesh update before setting the new text, then forcing another
            // update after the font and style are applied, makes preferredWidth and
            // preferredHeight reflect the final look.
            _transText.text = string.Empty;
            _transText.ForceMeshUpdate();
            _transText.text = contents;
            ApplyFontFor(_transText, contents);
            ApplyTransStyle();
            _transText.ForceMeshUpdate();

            // Half extents are half the preferred size, floored at 0.
            _transHalfExtents = new Vector2(
                Mathf.Max(0f, _transText.preferredWidth) * 0.5f,
                Mathf.Max(0f, _transText.preferredHeight) * 0.5f
            );

            // Each translation line draws its own tilt when RandomAngle is on. The extents and
            // angle must be set before PlaceTranslation, which reads both.
            _transAngle = s.RandomAngle ? UnityEngine.Random.Range(s.AngleMin, s.AngleMax) : 0f;
            PlaceTranslation();
            LimbusCompanyLyrics.Log?.LogInfo($"翻译 \"{contents}\" pos={_transBasePosition} mode={s.AntiOverlapMode}");
            // reveal 走 FadeTranslation 的增量，但位置刚算完，先按 0 兜底避免立刻整句漏出。
            _transText.maxVisibleCharacters = _transTyping ? 0 : 99999;
        }

        private void PlaceTranslation()
        {
            LimbusCompanyLyricsSettings? s = LimbusCompanyLyrics.Settings;
            if (s is null || _transRect == null || _canvas == null)
                return;

            Rect rect = _canvas.GetComponent<RectTransform>().rect;
            float width = rect.width > 0f ? rect.width : Screen.width;
            float height = rect.height > 0f ? rect.height : Screen.height;

            // 翻译只放在独立随机区间, 与当前主歌词重叠时挪到其上方。
            // The other modes start from that candidate: auto resolves it against recent lines and
            // the main line; mirror, below and custom follow the main line while one shows.
            Vector2 position = ChooseTranslationPosition(s, width, height);
            // "auto" resolves the candidate against recent boxes and, while main text shows,
            // against the main line as an extra box.
            string mode = LimbusCompanyLyricsSettings.NormalizeMode(s.AntiOverlapMode);
            if (mode == "auto")
            {
                position = ResolvePosition(position, _transHalfExtents, _transAngle,
                    _shownText is not null, _mainCurrentPosition, _halfExtents, _lineAngle);
            }
            else if (mode != "strict" && _shownText is not null)
            {
                // belowY stacks the translation under the main line with a 24-unit gap. Rotated
                // half-heights of 30 and 20 give 74.
                float belowY = RotatedHalf(_halfExtents, _lineAngle).y + RotatedHalf(_transHalfExtents, _transAngle).y + 24f;
                // "mirror" reflects the main position through the canvas centre, "below" drops it
                // by belowY, and any other non-strict mode adds the custom offset.
                position = mode == "mirror" ? -_mainCurrentPosition
                    : mode == "below" ? _mainCurrentPosition - new Vector2(0f, belowY)
                    : _mainCurrentPosition + new Vector2(s.CustomOffsetX, s.CustomOffsetY);
                position = ClampToScreen(position, _transHalfExtents, _transAngle);
            }
            else if (_shownText is not null && RectOverlaps(
                position, _transHalfExtents, _transAngle,
                _mainCurrentPosition, _halfExtents, _lineAngle, 12f))
            {
                // Lifts the translation above the main line. With the main line at y -100 and
                // half-heights 30 and 20, y becomes -26 before clamping.
                position.y = _mainCurrentPosition.y
                    + RotatedHalf(_halfExtents, _lineAngle).y
                    + RotatedHalf(_transHalfExtents, _transAngle).y + 24f;
                position = ClampToScreen(position, _transHalfExtents, _transAngle);
            }

            _transBasePosition = position;
            // Keeps the vertical offset from the main line, or 0 when no main line shows.
            _transRelativeY = _shownText is not null ? position.y - _mainCurrentPosition.y : 0f;

            _transRect.anchoredPosition = position;
            _transRect.localEulerAngles = new Vector3(0f, 0f, _transAngle);
            _transRect.localScale = Vector3.one;
            // The translation is recorded after it is placed, so later placements avoid it too.
            AddRecent(position, _transHalfExtents, _transAngle);
        }

        private void AddRecent(Vector2 position, Vector2 half, float angle)
        {
            // The unscaled timestamp drives both the AvoidWindow pruning and the 2.5 s freshness
            // test, so pausing time scale does not freeze them.
            _recent.Add(new RecentPlacement
            {
                Position = position,
                Half = half,
                Angle = angle,
                Time = Time.unscaledTime
            });
        }

        private Vector2 ResolvePosition(Vector2 candidate,
            Vector2 half, float angle, bool hasExtra, Vector2 extraPos, Vector2 extraHalf, float extraAngle)
        {
            LimbusCompanyLyricsSettings? s = LimbusCompanyLyrics.Settings;
            // With no settings, the window defaults to 6 s and the preferred gap to 30 + 12 = 42.
            float window = s?.AvoidWindow ?? 6f;
            float preferredGap = (s?.AvoidGap ?? 30f) + 12f;
            float now = Time.unscaledTime;
            _recent.RemoveAll(p => now - p.Time > window);

            // There are two fallbacks. bestAnyMainFree is the best candidate that is clear of the
            // extra box; bestMainFree must also be clear of fresh recent boxes. Both are scored by
            // separation from the nearest recent box.
            Vector2? bestMainFree = null;
            float bestMainScore = float.MinValue;
            Vector2? bestAnyMainFree = null;
            float bestAnyScore = float.MinValue;

            float SeparationFromNearestRecent(Vector2 p)
            {
                // With no recent boxes, any point scores as very far apart.
                if (_recent.Count == 0)
                    return 999999f;
                Vector2 own = RotatedHalf(half, angle);
                float nearest = float.MaxValue;
                foreach (RecentPlacement other in _recent)
                {
                    Vector2 otherHalf = RotatedHalf(other.Half, other.Angle);
                    // A negative gap means the boxes overlap on that axis.
                    float gapX = Mathf.Abs(p.x - other.Position.x) - (own.x + otherHalf.x);
                    float gapY = Mathf.Abs(p.y - other.Position.y) - (own.y + otherHalf.y);
                    // Boxes are apart when either axis shows a positive gap, so the larger axis
                    // gap is the separation. The nearest recent box sets the score.
                    float sep = Mathf.Max(gapX, gapY);
                    if (sep < nearest)
                        nearest = sep;
                }
                return nearest;
            }

            bool OverlapsFreshRecent(Vector2 p)
            {
                foreach (RecentPlacement other in _recent)
                {
                    // A box counts as fresh within 2.5 s of its placement, tested with a 12-unit
                    // gap.
                    if (!(now - other.Time > 2.5f) &&
                        RectOverlaps(p, half, angle, other.Position, other.Half, other.Angle, 12f))
                        return true;
                }
                return false;
            }

            // Clamps the point first, rejects any overlap with the extra box, and updates the
            // fallbacks. It accepts only points clear of every recent box by the preferred gap.
            bool Consider(Vector2 p)
            {
                p = ClampToScreen(p, half, angle);
                if (hasExtra && RectOverlaps(p, half, angle, extraPos, extraHalf, extraAngle, 12f))
                    return false;
                float free = SeparationFromNearestRecent(p);
                if (bestAnyMainFree is null || free > bestAnyScore)
                {
                    bestAnyMainFree = p;
                    bestAnyScore = free;
                }
                if (OverlapsFreshRecent(p))
                    return false;
                if (bestMainFree is null || free > bestMainScore)
                {
                    bestMainFree = p;
                    bestMainScore = free;
                }
                return !OverlapsRecent(p, half, angle, preferredGap);
            }

            if (Consider(candidate))
                return candidate;

            Rect rect = _canvas!.GetComponent<RectTransform>().rect;
            float width = rect.width > 0f ? rect.width : Screen.width;
            float height = rect.height > 0f ? rect.height : Screen.height;
            // AvoidStep 是画布尺寸的百分比。
            float avoidStep = s != null ? Mathf.Clamp(s.AvoidStep, 2f, 50f) : 10f;
            // At a 10% step, a 1080×1920 canvas steps 108 vertically and 192 horizontally. The
            // minimums of 24 and 48 apply to small canvases.
            float ySteps = Mathf.Max(24f, height * avoidStep / 100f);
            float xSteps = Mathf.Max(48f, width * avoidStep / 100f);

            // The vertical search runs first, at ±1 to 12 steps from the candidate, then the
            // horizontal search at ±1 to 8. At each distance the negative direction is tried
            // before the positive one.
            for (int n = 1; n <= 12; n++)
            {
                foreach (float sign in StepDirections)
                {
                    var p = ClampToScreen(new Vector2(candidate.x, candidate.y + sign * ySteps * n), half, angle);
                    if (Consider(p)) return p;
                }
            }
            for (int n = 1; n <= 8; n++)
            {
                foreach (float sign in StepDirections)
                {
                    var p = ClampToScreen(new Vector2(candidate.x + sign * xSteps * n, candidate.y), half, angle);
                    if (Consider(p)) return p;
                }
            }

            // In random mode, 24 fresh random candidates are tried before the edge fallback.
            if (s != null && s.RandomPosition)
            {
                for (int attempt = 0; attempt < 24; attempt++)
                {
                    var p = ClampToScreen(RandomCandidate(width, height, s), half, angle);
                    if (Consider(p)) return p;
                }
            }

            // 保持原候选的 X 坐标, 切到与额外盒相对的上/下边缘。
            Vector2 edgeHalf = RotatedHalf(half, angle);
            // If extraPos is at or below centre, the top edge is chosen, otherwise the bottom
            // edge, with a 12-unit margin.
            float edgeY = extraPos.y <= 0f
                ? height * 0.5f - edgeHalf.y - 12f
                : -height * 0.5f + edgeHalf.y + 12f;
            var edgeCandidate = ClampToScreen(new Vector2(candidate.x, edgeY), half, angle);
            if (Consider(edgeCandidate))
                return edgeCandidate;

            // When nothing is accepted, the best fresh-clear point wins, then the best point clear
            // of the extra box, then the clamped original candidate.
            if (bestMainFree is { } freeMain)
                return freeMain;
            if (bestAnyMainFree is { } freeAny)
                return freeAny;
            return ClampToScreen(candidate, half, angle);
        }

        private bool OverlapsRecent(Vector2 position, Vector2 half, float angle, float gap)
        {
            foreach (RecentPlacement other in _recent)
            {
                if (RectOverlaps(position, half, angle, other.Position, other.Half, other.Angle, gap))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This is an axis-aligned test on the rotated bounding boxes, where boxes closer than the
        /// gap also count as overlapping. With rotated half-widths 100 and 80 and gap 12, x
        /// overlaps whenever dx &lt; 192.
        /// </summary>
        private static bool RectOverlaps(Vector2 posA, Vector2 halfA, float angleA,
            Vector2 posB, Vector2 halfB, float angleB, float gap)
        {
            Vector2 rotA = RotatedHalf(halfA, angleA);
            Vector2 rotB = RotatedHalf(halfB, angleB);
            float dx = Mathf.Abs(posA.x - posB.x);
            float dy = Mathf.Abs(posA.y - posB.y);
            return dx < rotA.x + rotB.x + gap && dy < rotA.y + rotB.y + gap;
        }

        private void ApplyShake(LimbusCompanyLyricsSettings s)
        {
            // Skipped when the intensity is zero or less, or when the main line is nearly
            // invisible.
            if (s.ShakeIntensity <= 0f || _alpha <= 0.01f)
                return;

            // Forcing a mesh update rebuilds the vertices from the text, so each call offsets
            // fresh positions rather than adding to last frame's shake.
            _text!.ForceMeshUpdate();
            TMP_TextInfo info = _text.textInfo;
            if (info is null || info.characterCount == 0)
                return;

            float time = Time.unscaledTime * s.ShakeSpeed * 0.05f;
            TMP_MeshInfo[] meshInfos = info.meshInfo;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (!c.isVisible)
                    continue;
                int vi = c.vertexIndex;
                int mat = c.materialReferenceIndex;
                // Perlin noise in [0, 1] is mapped to ±intensity. The per-character seeds differ
                // between the axes so x and y move independently, and time scrolls the noise.
                float px = (Mathf.PerlinNoise(i * 0.61f + 0.13f, time) - 0.5f) * 2f * s.ShakeIntensity;
                float py = (Mathf.PerlinNoise(i * 0.53f + 17.2f, time) - 0.5f) * 2f * s.ShakeIntensity;
                var delta = new Vector3(px, py, 0f);
                Vector3[] verts = meshInfos[mat].vertices;
                // Each visible character is a four-vertex quad, moved as a whole; the bounds check
                // skips quads outside the array.
                if (verts is not null && vi + 3 < verts.Length)
                {
                    verts[vi + 0] += delta;
                    verts[vi + 1] += delta;
                    verts[vi + 2] += delta;
                    verts[vi + 3] += delta;
                }
            }

            // The edited vertices are written back to every material's mesh, so characters drawn
            // with fallback fonts shake as well.
            for (int mat = 0; mat < meshInfos.Length; mat++)
            {
                if (meshInfos[mat].mesh == null)
                    continue;
                meshInfos[mat].mesh.vertices = meshInfos[mat].vertices;
                _text.UpdateGeometry(meshInfos[mat].mesh, mat);
            }
        }

        private HashSet<string> _currentLevelBgmNames = new(StringComparer.OrdinalIgnoreCase);
        private string _currentLevelKey = string.Empty;
        private readonly Image[] _visBars = new Image[512];
        private readonly float[] _spectrum = new float[512];
        private SubtitlesPanel[] _panels = Array.Empty<SubtitlesPanel>();
        private TMP_Text[] _allTexts = Array.Empty<TMP_Text>();
        private int _lastPanelCount = -1;

        public string BgmStatus { get; private set; } = "";
        private string[] _bgmAllTracks = Array.Empty<string>();
        private string[] _bgmTracks = Array.Empty<string>();
        private SubtitleTrack _bgmSubtitleTrack = SubtitleTrack.Empty;
        private SubtitleTrack _bgmTranslationTrack = SubtitleTrack.Empty;
        private int _bgmSubtitleIndex = -1;
        private int _bgmTranslationIndex = -1;
        private float _npLastFontSize = -1f;

        private readonly HashSet<AudioClip> _musicChangerClips = new();
        private string _musicChangerClipLog = string.Empty;
        private readonly List<AudioSource> _pausedThemes = new();
        private readonly Dictionary<AudioSource, ThemeState> _themeMuteState = new();
        private AudioSource[] _musicThemesCache = Array.Empty<AudioSource>();
        private readonly List<AudioSource> _sceneThemeSources = new();

        private static readonly Key[] DigitKeys =
        {
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4,
            Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8
        };

        /// <summary>
        /// Holds eight entries, the same count as DigitKeys. Each entry is a Chinese label followed
        /// by an English one.
        /// </summary>
        private static readonly string[][] ActionNames =
        {
            new[] { "面板开关", "Open/close panel" },
            new[] { "上一首", "Previous track" },
            new[] { "下一首", "Next track" },
            new[] { "取代 BGM", "Replace BGM" },
            new[] { "归还 BGM", "Restore BGM" },
            new[] { "歌词显示", "Lyrics display" },
            new[] { "曲绘框", "Now playing frame" },
            new[] { "界面语言", "UI language" },
        };

        private static readonly string[] CoverFileNames =
        {
            "cover", "folder", "front", "album", "artwork", "albumart", "thumb", "jacket", "pak",
        };

        /// <summary>
        /// Putting -1 first makes ResolvePosition try downward and leftward offsets before upward
        /// and rightward ones at each distance.
        /// </summary>
        private static readonly float[] StepDirections = { -1f, 1f };

        /// <summary>
        /// Position is the box centre, Half is the unrotated half-size, Angle is the tilt in
        /// degrees and Time is the unscaled time of placement.
        /// </summary>
        private sealed class RecentPlacement
        {
            public Vector2 Position;
            public Vector2 Half;
            public float Angle;
            public float Time;
        }

        // 单行残影: 独立 TMP + CanvasGroup, 保留创建时的倾斜角与中心位置。
        private sealed class GhostLine
        {
            public GameObject Go = null!;
            public RectTransform Rect = null!;
            public TextMeshProUGUI Text = null!;
            public CanvasGroup Group = null!;
            public float Alpha;
            public Vector2 Half;
            public float Angle;
            public float Elapsed;
            public Vector2 BasePosition;
        }

        private struct AvoidBox
        {
            public Vector2 Position;
            public Vector2 Half;
            public float Angle;
        }

        private struct ThemeState
        {
            public bool Mute;
            public float Volume;
        }
    }
}
