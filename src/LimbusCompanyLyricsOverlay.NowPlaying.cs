/*
 * Replaces the level's background music with a track from the music library, shows a draggable
 * "now playing" row with cover, title and artist, and pushes timed subtitle lines for the
 * replacing track. StartBgmReplacement resolves the path, stops any earlier replacement, prepares
 * the audio source and records _bgmCurrentPath. It then loads the subtitle tracks, pauses game
 * music and starts LoadBgmClip, which plays the clip once it has loaded. UpdateNowPlayingPanel
 * takes metadata either from the replacing file, through the per-path cache in EnsureBgmTrackInfo,
 * or from the game song, and lays the row out in canvas units. UpdateBgmLyrics and
 * UpdateBgmTranslation follow the replacing source's time separately and forward text only when it
 * changes. BuildNowPlayingPanel has to run once a canvas exists before the update has anything to
 * lay out.
 */
using System;
using System.Collections;
using System.IO;
using JukeboxCore.Songs.Models;
using JukeboxCore.Subtitles;
using JukeboxCore.Utils;
using TagLibFile = TagLib.File;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace Jukebox.LimbusCompany
{
    // 关卡歌词覆盖层：背景音乐取代、「正在播放」面板与取代曲目的歌词显示。
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour
    {
        /// <summary>玩家面板里展示的取代状态文本。</summary>
        private string BgmStatusText(bool zh)
        {
            // When replacing, the label prefers the current entry of _bgmTracks; only an empty
            // list falls back to the configured track setting, which may be null and then shows as
            // "-" through ShortName.
            if (BgmReplacing)
            {
                string track = _bgmTracks.Length > 0 ? _bgmTracks[_bgmIndex] : LimbusCompanyLyrics.Settings?.BgmTrack;
                return (zh ? "正在取代：" : "Replacing: ") + ShortName(track);
            }
            // When not replacing, a non-empty status message, such as the "file not found" or
            // "load failed" texts set below, wins over the default level-BGM text.
            if (!string.IsNullOrEmpty(BgmStatus))
                return BgmStatus;
            return zh ? "当前为关卡原 BGM" : "Level BGM active";
        }

        /// <summary>
        /// 「正在播放」面板：一横排 [曲绘框][标题][作者]，可拖动。
        /// 有歌曲在播放（原 BGM 或取代 BGM）时显示，无歌曲时隐藏。
        /// </summary>
        private void BuildNowPlayingPanel()
        {
            // Builds at most once: without a canvas there is nothing to attach to, and a set
            // _npRoot means the panel already exists. _npRoot is assigned only at the end of this
            // method.
            if (_canvas == null || _npRoot != null)
                return;

            // 整体横向条：曲绘在左、文字在右，可拖动。宽度在 UpdateNowPlayingPanel 里动态设置。
            GameObject rowObj = new("LimbusNowPlaying", typeof(RectTransform));
            RectTransform row = rowObj.GetComponent<RectTransform>();
            row.SetParent(_canvas.transform, false);
            // Anchored at the left edge's middle: UpdateNowPlayingPanel measures X from the left
            // and Y from the centre.
            row.anchorMin = new Vector2(0f, 0.5f);
            row.anchorMax = new Vector2(0f, 0.5f);
            row.pivot = new Vector2(0.5f, 0.5f);
            // These sizes and positions are only starting values; UpdateNowPlayingPanel overwrites
            // the row's size and anchored position on every call it makes while visible.
            row.sizeDelta = new Vector2(500f, 220f);
            row.anchoredPosition = Vector2.zero;
            _npRowImage = rowObj.AddComponent<Image>();
            // Fully transparent and never a raycast target, so the row background neither draws
            // nor catches clicks. Pointer events reach the drag handler only by bubbling up from
            // the frame child.
            _npRowImage.color = new Color(0f, 0f, 0f, 0f);
            _npRowImage.raycastTarget = false;
            rowObj.AddComponent<NowPlayingDragHandler>().Owner = this;

            // 无封面时保留透明占位框，并仅保留描边。
            GameObject frameObj = new("CoverFrame", typeof(RectTransform));
            RectTransform frame = frameObj.GetComponent<RectTransform>();
            frame.SetParent(row, false);
            frame.anchorMin = new Vector2(0.5f, 0.5f);
            frame.anchorMax = new Vector2(0.5f, 0.5f);
            frame.pivot = new Vector2(0.5f, 0.5f);
            frame.sizeDelta = new Vector2(220f, 220f);
            frame.anchoredPosition = Vector2.zero;
            _npFrameImage = frameObj.AddComponent<Image>();
            // This dark translucent fill is the "cover present" colour. UpdateNowPlayingPanel
            // drops its alpha to 0 when no sprite is shown, leaving only the outline.
            _npFrameImage.color = new Color(0.02f, 0.02f, 0.02f, 0.78f);
            _npFrameImage.raycastTarget = false;
            Outline frameOutline = frameObj.AddComponent<Outline>();
            frameOutline.effectColor = new Color(0.92f, 0.92f, 0.92f, 0.9f);
            frameOutline.effectDistance = new Vector2(3f, -3f);
            // With useGraphicAlpha off, the outline keeps its own 0.9 alpha even while the frame
            // fill is fully transparent.
            frameOutline.useGraphicAlpha = false;

            // 曲绘（没有封面时保持透明占位）。
            GameObject coverObj = new("NowPlayingCover", typeof(RectTransform));
            RectTransform cover = coverObj.GetComponent<RectTransform>();
            cover.SetParent(frame, false);
            cover.anchorMin = new Vector2(0.5f, 0.5f);
            cover.anchorMax = new Vector2(0.5f, 0.5f);
            cover.pivot = new Vector2(0.5f, 0.5f);
            // 208 inside a 220 frame leaves 6 units per side; UpdateNowPlayingPanel later
            // recomputes this margin from the row height.
            cover.sizeDelta = new Vector2(208f, 208f);
            cover.anchoredPosition = Vector2.zero;
            _npCoverImage = coverObj.AddComponent<Image>();
            _npCoverImage.preserveAspect = true;
            _npCoverImage.raycastTarget = false;
            // Stays disabled until SetNowPlayingSprite supplies a sprite, because an Image without
            // a sprite would draw a solid rectangle in its colour.
            _npCoverImage.enabled = false;

            // 标题（左）与作者（右）两列独立条，画在条左端曲绘框右侧。
            _npTitle = CreateNowPlayingText(row, "NowPlayingTitle",
                new Color(1f, 0.996f, 0.937f, 1f));
            _npArtist = CreateNowPlayingText(row, "NowPlayingArtist",
                new Color(0.82f, 0.82f, 0.84f, 1f));

            // Assigned only after every child exists, and left inactive until
            // UpdateNowPlayingPanel finds music playing.
            _npRoot = rowObj;
            rowObj.SetActive(false);
        }

        /// <summary>
        /// Creates one centre-anchored label under the row. It is single-line, and text past its
        /// width ends in an ellipsis, so the width caps in UpdateNowPlayingPanel truncate long
        /// names instead of wrapping them. Rich text is off so angle brackets in tags or file names
        /// show literally.
        /// </summary>
        private TextMeshProUGUI CreateNowPlayingText(RectTransform parent, string name, Color color)
        {
            GameObject textObj = new(name, typeof(RectTransform));
            RectTransform rect = textObj.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(200f, 220f);
            rect.anchoredPosition = Vector2.zero;

            TextMeshProUGUI tmp = textObj.AddComponent<TextMeshProUGUI>();
            // Starting font only; UpdateNowPlayingPanel replaces it with the font that MenuFont
            // picks for each actual text.
            tmp.font = LimbusCompanyFonts.Resolve();
            tmp.fontSize = 24f;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.MidlineLeft;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            tmp.richText = false;
            tmp.raycastTarget = false;
            tmp.text = string.Empty;

            Outline outline = textObj.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);
            return tmp;
        }

        /// <summary>
        /// Decides visibility, gathers title, artist and cover, then positions the row and its
        /// children. It returns early until BuildNowPlayingPanel has created the panel.
        /// </summary>
        private void UpdateNowPlayingPanel()
        {
            if (_npRoot == null)
                return;

            LimbusCompanyLyricsSettings s = LimbusCompanyLyrics.Settings;
            if (s == null || !s.NowPlayingEnabled)
            {
                if (_npRoot.activeSelf) _npRoot.SetActive(false);
                return;
            }

            JukeboxSong song = _player?.State?.Song;
            // Game music counts only while the player's source is actually playing and a song is
            // loaded, so a paused game source does not keep the panel up.
            bool hasGameMusic = _player?.Source != null && _player.Source.isPlaying && song != null;
            // A replacement counts as soon as BgmReplacing and a path are set, even while its clip
            // is still loading, so the panel switches to the new track before audio starts.
            bool hasBgm = BgmReplacing && !string.IsNullOrEmpty(_bgmCurrentPath);

            if (!hasGameMusic && !hasBgm)
            {
                if (_npRoot.activeSelf) _npRoot.SetActive(false);
                return;
            }

            if (!_npRoot.activeSelf)
                _npRoot.SetActive(true);

            GetWindowCanvasSize(out float canvasWidth, out float canvasHeight);

            string title;
            string artist;
            // A replacement takes priority over whatever song the game player reports.
            if (hasBgm)
            {
                EnsureBgmTrackInfo(_bgmCurrentPath);
                title = _bgmInfoTitle;
                artist = _bgmInfoArtist;
            }
            else
            {
                var meta = song.Metadata;
                title = meta.Title;
                artist = meta.Artist;
                Sprite icon = meta.Icon;
                // An icon whose sprite name contains "music_note" (any case) is treated as no
                // cover. The key "game:" plus the title lets SetNowPlayingSprite skip repeat
                // calls, and owned=false because the game owns this sprite.
                if (icon != null && icon.name.IndexOf("music_note", StringComparison.OrdinalIgnoreCase) >= 0)
                    icon = null;
                SetNowPlayingSprite(icon, false, "game:" + title);
            }

            if (title == null) title = string.Empty;
            if (artist == null) artist = string.Empty;

            // The size scales with canvas height against 1080, limited to 0.65–1.5. For example,
            // CoverSize 60 on a 1440-high canvas gives scale 1.333 and coverSize 80, so rowHeight
            // is 104; on 540 the scale clamps up to 0.65.
            float scale = Mathf.Clamp(canvasHeight / 1080f, 0.65f, 1.5f);
            float coverSize = Mathf.Clamp(Mathf.Clamp(s.CoverSize, 10f, 120f) * scale, 8f, 180f);
            float rowHeight = coverSize * 1.3f;

            // Fonts, text and meshes are refreshed only when the title, artist or size changes.
            // ForceMeshUpdate makes preferredWidth current for the width calculation just below in
            // this same call.
            if (title != _npLastTitleText || artist != _npLastArtistText ||
                !Mathf.Approximately(coverSize, _npLastFontSize))
            {
                _npLastTitleText = title;
                _npLastArtistText = artist;
                _npLastFontSize = coverSize;
                _npTitle.font = LimbusCompanyFonts.MenuFont(title);
                _npArtist.font = LimbusCompanyFonts.MenuFont(artist);
                _npTitle.text = title;
                _npArtist.text = artist;
                _npTitle.fontSize = coverSize;
                _npArtist.fontSize = coverSize;
                // An empty column is hidden, and its width counts as 0 in the layout below.
                _npTitle.gameObject.SetActive(title.Length > 0);
                _npArtist.gameObject.SetActive(artist.Length > 0);
                _npTitle.ForceMeshUpdate();
                _npArtist.ForceMeshUpdate();
            }

            // The row is the square frame (rowHeight) followed by each non-empty column plus a
            // gap. The title is capped at 45% of canvas width and the artist at 30%. With
            // rowHeight 104, the gap is 31.2; a title of 300 and an artist of 150 give 104 + 331.2
            // + 181.2 = 616.4.
            float columnGap = Mathf.Max(6f, rowHeight * 0.3f);
            float titlePref = title.Length > 0 ? Mathf.Min(_npTitle.preferredWidth, canvasWidth * 0.45f) : 0f;
            float artistPref = artist.Length > 0 ? Mathf.Min(_npArtist.preferredWidth, canvasWidth * 0.3f) : 0f;
            float totalWidth = rowHeight +
                               (titlePref > 0f ? columnGap + titlePref : 0f) +
                               (artistPref > 0f ? columnGap + artistPref : 0f);

            // Settings hold percentages, each first limited to -100..200. X is the row's left edge
            // measured from the canvas's left side. Y is measured from the top and turned into an
            // offset from the vertical centre: CoverPosY 25 on height 1080 gives (0.5 − 0.25) ×
            // 1080 = 270 above centre.
            float coverX = Mathf.Clamp(s.CoverPosX, -100f, 200f) / 100f * canvasWidth;
            float coverY = (0.5f - Mathf.Clamp(s.CoverPosY, -100f, 200f) / 100f) * canvasHeight;

            // Keeps a 12-unit margin from the canvas edges. If the row is wider than the canvas
            // minus the margins, maxCoverLeft bottoms out at 12 and the row pins to the left edge.
            float maxCoverLeft = Mathf.Max(12f, canvasWidth - totalWidth - 12f);
            float coverLeft = Mathf.Clamp(coverX, 12f, maxCoverLeft);

            // The vertical limits keep the whole row height, plus the 12-unit margin, inside the
            // canvas.
            float maxY = canvasHeight / 2f - rowHeight / 2f - 12f;
            float minY = -canvasHeight / 2f + rowHeight / 2f + 12f;
            coverY = Mathf.Clamp(coverY, minY, maxY);

            // The clamped position is written back as percentages, so the stored setting always
            // matches where the row is drawn. Canvases of 1 unit or less store 0 rather than
            // divide by a near-zero size.
            s.CoverPosX = canvasWidth > 1f ? (coverLeft / canvasWidth) * 100f : 0f;
            s.CoverPosY = canvasHeight > 1f ? (0.5f - coverY / canvasHeight) * 100f : 0f;

            RectTransform rootRt = _npRoot.GetComponent<RectTransform>();
            rootRt.sizeDelta = new Vector2(totalWidth, rowHeight);
            // The root's pivot is its centre, so the anchored X is the left edge plus half the
            // width.
            rootRt.anchoredPosition = new Vector2(coverLeft + totalWidth / 2f, coverY);

            RectTransform frameRt = _npFrameImage.GetComponent<RectTransform>();
            frameRt.sizeDelta = new Vector2(rowHeight, rowHeight);
            // Children are placed relative to the row's centre; the frame's centre sits half a row
            // height to the right of the row's left edge.
            frameRt.anchoredPosition = new Vector2(-totalWidth / 2f + rowHeight / 2f, 0f);

            // The margin is 6% of the row height, limited to 1.5–6: a rowHeight of 104 gives 6.24,
            // clamped to 6, so the cover is 92 square.
            float imageMargin = Mathf.Clamp(rowHeight * 0.06f, 1.5f, 6f);
            RectTransform coverRt = _npCoverImage.GetComponent<RectTransform>();
            coverRt.sizeDelta = new Vector2(rowHeight - imageMargin * 2f, rowHeight - imageMargin * 2f);
            coverRt.anchoredPosition = Vector2.zero;

            // columnLeft starts at the frame's right edge and moves right by gap plus width for
            // each present column. With an empty title, the artist sits directly after the frame.
            float columnLeft = -totalWidth / 2f + rowHeight;

            RectTransform titleRt = _npTitle.GetComponent<RectTransform>();
            if (titlePref > 0f)
            {
                titleRt.sizeDelta = new Vector2(titlePref, rowHeight);
                titleRt.anchoredPosition = new Vector2(columnLeft + columnGap + titlePref / 2f, 0f);
                columnLeft += columnGap + titlePref;
            }

            RectTransform artistRt = _npArtist.GetComponent<RectTransform>();
            if (artistPref > 0f)
            {
                artistRt.sizeDelta = new Vector2(artistPref, rowHeight);
                artistRt.anchoredPosition = new Vector2(columnLeft + columnGap + artistPref / 2f, 0f);
            }

            if (_npFrameImage != null)
            {
                // The dark fill appears only behind a cover that is enabled and has a sprite.
                bool hasCover = _npCoverImage != null && _npCoverImage.enabled && _npCoverImage.sprite != null;
                _npFrameImage.color = hasCover
                    ? new Color(0.02f, 0.02f, 0.02f, 0.78f)
                    : new Color(0.02f, 0.02f, 0.02f, 0f);
            }

            if (_npRowImage != null)
                _npRowImage.raycastTarget = false;
            // Only the frame can take pointer events, and only while _bgmPanelOpen is set; the row
            // background never can.
            if (_npFrameImage != null)
                _npFrameImage.raycastTarget = _bgmPanelOpen;
        }

        /// <summary>
        /// Cached per path. The title defaults to the file name and the artist to empty. A folder
        /// image is looked up first; tags can then override the title, supply an artist (performer,
        /// then album artist, then composer) and give an embedded picture if no folder image was
        /// found.
        /// </summary>
        private void EnsureBgmTrackInfo(string path)
        {
            // _bgmInfoPath is set before anything is read, so a file whose tags fail is not
            // re-read on later calls for the same path.
            if (string.IsNullOrEmpty(path) || path == _bgmInfoPath)
                return;

            _bgmInfoPath = path;
            _bgmInfoTitle = Path.GetFileNameWithoutExtension(path);
            _bgmInfoArtist = string.Empty;

            Sprite cover = LoadFolderCover(path);
            bool titleFromTag = false;
            try
            {
                using (TagLibFile file = TagLibFile.Create(path))
                {
                    TagLib.Tag tag = file.Tag;
                    if (tag != null)
                    {
                        if (!string.IsNullOrEmpty(tag.Title))
                        {
                            _bgmInfoTitle = tag.Title;
                            titleFromTag = true;
                        }

                        string performer = tag.FirstPerformer;
                        if (string.IsNullOrEmpty(performer)) performer = tag.FirstAlbumArtist;
                        if (string.IsNullOrEmpty(performer)) performer = tag.FirstComposer;
                        if (!string.IsNullOrEmpty(performer))
                            _bgmInfoArtist = performer;

                        TagLib.IPicture[] pictures = tag.Pictures;
                        LimbusCompanyLyrics.Log?.LogInfo(
                            $"曲绘标签: {Path.GetFileName(path)} pictures={pictures?.Length ?? 0} folderCover={cover != null}");
                        if (cover == null && pictures != null && pictures.Length > 0)
                        {
                            // Only the first embedded picture is tried; if it fails to decode,
                            // cover stays null.
                            cover = CreateSprite(pictures[0].Data.Data);
                            LimbusCompanyLyrics.Log?.LogInfo(
                                $"曲绘来源(ID3): {Path.GetFileName(path)} bytes={pictures[0].Data.Data.Length} sprite={cover != null}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A tag read failure keeps whatever title, artist and cover were already set; the
                // name fallbacks and sprite update below still run.
                LimbusCompanyLyrics.Log?.LogWarning($"读取音乐标签失败: {ex.Message}");
            }

            ApplyNameFallbacks(path, ref _bgmInfoTitle, ref _bgmInfoArtist, titleFromTag);
            // owned=true because the sprite here was created by this code, so SetNowPlayingSprite
            // may destroy it later.
            SetNowPlayingSprite(cover, true, path);
        }

        /// <summary>
        /// Takes names from "Artist - Title" patterns. For "Foo - Bar.mp3", the artist is Foo and
        /// the title is Bar unless a tag title exists. If the file name doesn't split, the parent
        /// folder name can still supply an artist. Artists from names only fill an empty artist, so
        /// tag performers win.
        /// </summary>
        private static void ApplyNameFallbacks(
            string fullPath, ref string title, ref string artist, bool titleFromTag)
        {
            string fileName = Path.GetFileNameWithoutExtension(fullPath);
            string dirName = Path.GetFileName(Path.GetDirectoryName(fullPath) ?? string.Empty);

            string nameArtist = null;
            string nameTitle = null;

            if (TrySplitArtistTitle(fileName, out string a, out string t))
            {
                nameArtist = a;
                nameTitle = t;
            }
            else if (TrySplitArtistTitle(dirName, out string da, out _))
            {
                nameArtist = da;
            }

            if (!titleFromTag && !string.IsNullOrEmpty(nameTitle))
                title = nameTitle;

            if (string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(nameArtist))
                artist = nameArtist;
        }

        /// <summary>
        /// Tries the spaced hyphen, en dash, em dash and full-width hyphen in that order and splits
        /// at the first occurrence. "A - B - C" gives artist "A" and title "B - C". Both trimmed
        /// sides must be non-empty.
        /// </summary>
        private static bool TrySplitArtistTitle(string text, out string artist, out string title)
        {
            artist = null;
            title = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            foreach (string sep in new[] { " - ", " – ", " — ", " － " })
            {
                int idx = text.IndexOf(sep, StringComparison.Ordinal);
                // idx 0 would leave nothing on the left, and a separator at the very end would
                // leave nothing on the right.
                if (idx <= 0 || idx + sep.Length >= text.Length)
                    continue;
                string left = text.Substring(0, idx).Trim();
                string right = text.Substring(idx + sep.Length).Trim();
                if (left.Length == 0 || right.Length == 0)
                    continue;
                artist = left;
                title = right;
                return true;
            }

            return false;
        }

        private void SetNowPlayingSprite(Sprite sprite, bool owned, string path)
        {
            // Skipped only when both the sprite reference and the key match, so a repeat call for
            // the same track does nothing.
            if (ReferenceEquals(_npSprite, sprite) && _npSpritePath == path)
                return;

            // Only sprites this code created are destroyed. Their texture is kept and destroyed
            // separately, because destroying a Sprite leaves its Texture2D alive.
            if (_npSpriteOwned && _npSprite != null) UnityEngine.Object.Destroy(_npSprite);
            if (_npSpriteOwned && _npSpriteTexture != null) UnityEngine.Object.Destroy(_npSpriteTexture);

            _npSprite = sprite;
            _npSpriteTexture = owned ? sprite?.texture : null;
            _npSpriteOwned = owned && sprite != null;
            _npSpritePath = path;

            if (_npCoverImage != null)
            {
                _npCoverImage.sprite = sprite;
                // A null sprite disables the Image. UpdateNowPlayingPanel reads enabled and sprite
                // to choose the frame fill.
                _npCoverImage.enabled = sprite != null;
            }
        }

        /// <summary>曲目同文件夹下的曲绘：优先同名 jpg/png，其次常见封面文件名，最后第一张图；均无返回 null。</summary>
        private Sprite LoadFolderCover(string audioPath)
        {
            // Extensions are tried as .png, .jpg, .jpeg within each step. In the last step, every
            // png is tried before any jpg. A candidate that fails to load moves the search on to
            // the next file.
            try
            {
                string dir = Path.GetDirectoryName(audioPath);
                string baseName = Path.GetFileNameWithoutExtension(audioPath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    return null;

                string[] exts = { ".png", ".jpg", ".jpeg" };
                foreach (string ext in exts)
                {
                    string sameName = Path.Combine(dir, baseName + ext);
                    if (File.Exists(sameName))
                    {
                        Sprite sprite = CreateSpriteFromFile(sameName);
                        if (sprite != null)
                        {
                            LimbusCompanyLyrics.Log?.LogInfo($"曲绘来源(同名): {sameName}");
                            return sprite;
                        }
                    }
                }

                foreach (string cname in CoverFileNames)
                {
                    foreach (string ext in exts)
                    {
                        string p = Path.Combine(dir, cname + ext);
                        if (File.Exists(p))
                        {
                            Sprite sprite = CreateSpriteFromFile(p);
                            if (sprite != null)
                            {
                                LimbusCompanyLyrics.Log?.LogInfo($"曲绘来源(封面名): {p}");
                                return sprite;
                            }
                        }
                    }
                }

                foreach (string ext in exts)
                {
                    string[] files = Directory.GetFiles(dir, "*" + ext);
                    // Sorting makes the chosen fallback image independent of the order the file
                    // system lists files.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (string f in files)
                    {
                        Sprite sprite = CreateSpriteFromFile(f);
                        if (sprite != null)
                        {
                            LimbusCompanyLyrics.Log?.LogInfo($"曲绘来源(目录图片): {f}");
                            return sprite;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning($"读取曲绘文件失败: {ex.Message}");
            }
            return null;
        }

        private static Sprite CreateSpriteFromFile(string path)
        {
            try
            {
                // Read failures return null so LoadFolderCover keeps searching.
                return CreateSprite(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Sprite CreateSprite(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;

            Texture2D texture = null;
            try
            {
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                texture = new Texture2D(2, 2);
                if (!texture.LoadImage(data))
                {
                    LimbusCompanyLyrics.Log?.LogWarning(
                        $"曲绘解码失败: LoadImage=false, bytes={data.Length}");
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }

                // Clamp wrap stops edge pixels from bleeding across when the sprite is scaled. The
                // sprite covers the whole texture with a centred pivot, and the caller owns both
                // objects.
                texture.wrapMode = TextureWrapMode.Clamp;
                LimbusCompanyLyrics.Log?.LogInfo(
                    $"曲绘解码成功: {texture.width}x{texture.height}, bytes={data.Length}");
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning($"曲绘解码异常: {ex.Message}");
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
                return null;
            }
        }

        /// <summary>
        /// Uses forward slashes everywhere and caps the label at 64 characters: a 70-character path
        /// becomes its first 61 characters plus "...".
        /// </summary>
        private static string TrackLabel(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return "-";
            string label = relativePath.Replace('\\', '/');
            if (label.Length > 64)
                label = label.Substring(0, 61) + "...";
            return label;
        }

        /// <summary>
        /// Uses the file-name part; a path ending in a separator has an empty name, so the whole
        /// path is used instead. Names longer than 56 become 53 characters plus "...".
        /// </summary>
        private static string ShortName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "-";
            string name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name))
                name = path;
            if (name.Length > 56)
                name = name.Substring(0, 53) + "...";
            return name;
        }

        /// <summary>取代的曲目是音频文件：查找主字幕 .srt（见 FindMainSrt），可选 x.zh.srt 等翻译字幕。</summary>
        private void LoadBgmSubtitleTracks(string path)
        {
            // Resets everything first, so a track without subtitles never shows lines from the
            // previous track. Indices of -1 make the next lookup start fresh.
            _bgmSubtitleTrack = SubtitleTrack.Empty;
            _bgmTranslationTrack = SubtitleTrack.Empty;
            _bgmSubtitleIndex = -1;
            _bgmTranslationIndex = -1;
            _bgmSubtitleText = null;
            _bgmTranslationText = null;

            if (string.IsNullOrEmpty(path))
                return;

            try
            {
                var audio = new FileInfo(path);
                FileInfo main = FindMainSrt(audio);
                if (main != null)
                    _bgmSubtitleTrack = SubtitleParser.FromFile(main);

                // The translation is looked up beside the main .srt when one was found, otherwise
                // beside the audio file.
                string translationPath = FindTranslationSidecar(main ?? audio);
                // 按主字幕名找不到翻译时，再用音频文件名探一次。
                if (translationPath == null && main != null)
                    translationPath = FindTranslationSidecar(audio);
                if (translationPath != null)
                    _bgmTranslationTrack = SubtitleParser.FromFile(new FileInfo(translationPath));

                // A failure partway, for example while parsing the translation, keeps whatever was
                // already parsed; the log then reports the loaded line counts.
                LimbusCompanyLyrics.Log?.LogInfo(
                    $"关卡歌词: {main?.FullName ?? "(无)"} (主 {_bgmSubtitleTrack.Lines.Count} 行 / 翻译 {_bgmTranslationTrack.Lines.Count} 行)");
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning($"读取关卡歌词失败: {ex.Message}");
            }
        }

        /// <summary>主字幕：优先同名 sidecar，其次与文件夹同名的 .srt，最后取文件夹内第一个非翻译 .srt。</summary>
        private static FileInfo FindMainSrt(FileInfo audio)
        {
            // Search order: the matching sidecar, then a .srt named like the folder, then the
            // first .srt from GetFiles whose lowercased base name has none of the language or
            // translation endings.
            FileInfo primary = SubtitleFiles.MainSidecar(audio);
            if (primary != null && primary.Exists)
                return primary;

            string dir = audio?.DirectoryName;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return null;

            string dirName = new DirectoryInfo(dir).Name;
            string sameAsFolder = Path.Combine(dir, dirName + ".srt");
            if (File.Exists(sameAsFolder))
                return new FileInfo(sameAsFolder);

            foreach (string file in Directory.GetFiles(dir, "*.srt"))
            {
                string baseName = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                if (!baseName.EndsWith(".zh") && !baseName.EndsWith(".cn") && !baseName.EndsWith(".chs") &&
                    !baseName.EndsWith(".cht") && !baseName.EndsWith(".ja") && !baseName.EndsWith(".jp") &&
                    !baseName.EndsWith(".trans") && !baseName.EndsWith(".translation") &&
                    !baseName.EndsWith(".中文") && !baseName.EndsWith(".翻译") &&
                    !baseName.EndsWith("_zh") && !baseName.EndsWith("_cn") &&
                    !baseName.EndsWith("_ja") && !baseName.EndsWith("_trans") &&
                    !baseName.EndsWith("_translation"))
                {
                    return new FileInfo(file);
                }
            }

            return null;
        }

        /// <summary>取代曲目播放中：按播放时间推送主字幕。</summary>
        private void UpdateBgmLyrics()
        {
            // Runs only while the replacing source is actually playing and lyrics are enabled.
            if (!BgmReplacing || _bgmSource == null || !_bgmSource.isPlaying)
                return;

            LimbusCompanyLyricsSettings s = LimbusCompanyLyrics.Settings;
            if (s == null || !s.Enabled)
                return;

            if (_bgmSubtitleTrack == null || _bgmSubtitleTrack.Lines.Count == 0)
                return;

            // The previous index is passed back to IndexAt along with the playback time. A
            // negative result means no line at this time and clears the text.
            int idx = _bgmSubtitleTrack.IndexAt(_bgmSource.time, _bgmSubtitleIndex);
            _bgmSubtitleIndex = idx;
            string text = idx >= 0 ? _bgmSubtitleTrack.Lines[idx].Text : string.Empty;

            // An unchanged non-empty line is sent again when _shownText is null, so a line cleared
            // elsewhere reappears.
            if (text != _bgmSubtitleText || (text.Length > 0 && _shownText == null))
            {
                _bgmSubtitleText = text;
                OnSubtitleChanged(text);
            }
        }

        /// <summary>取代曲目播放中：翻译字幕独立跟随时间轴（不依赖主字幕）。</summary>
        private void UpdateBgmTranslation(LimbusCompanyLyricsSettings s)
        {
            // s must not be null. Any disabled, stopped or empty state forgets the last text and
            // fades the translation out, so the next valid line is shown again even if it is
            // identical.
            if (!s.Enabled || !s.TranslationEnabled || _bgmSource == null || !_bgmSource.isPlaying ||
                _bgmTranslationTrack == null || _bgmTranslationTrack.Lines.Count == 0)
            {
                _bgmTranslationText = null;
                _transTargetAlpha = 0f;
                return;
            }

            int idx = _bgmTranslationTrack.IndexAt(_bgmSource.time, _bgmTranslationIndex);
            _bgmTranslationIndex = idx;
            if (idx < 0)
            {
                _bgmTranslationText = null;
                _transTargetAlpha = 0f;
                return;
            }

            string text = _bgmTranslationTrack.Lines[idx].Text;
            if (text != _bgmTranslationText)
            {
                _bgmTranslationText = text;
                ShowTranslation(text);
            }
        }

        private AudioSource EnsureBgmSource()
        {
            // Created lazily as a child of this overlay; looping 2D playback at full volume.
            if (_bgmSource != null)
                return _bgmSource;

            GameObject go = new("LimbusCompanyBgmSource");
            go.transform.SetParent(transform, false);
            _bgmSource = go.AddComponent<AudioSource>();
            _bgmSource.playOnAwake = false;
            _bgmSource.loop = true;
            _bgmSource.spatialBlend = 0f;
            _bgmSource.volume = 1f;

            // 套用游戏音乐源的音频路由（混音组）。
            foreach (AudioSource src in GetGameMusicThemes(false))
            {
                if (src != null && src.outputAudioMixerGroup != null)
                {
                    _bgmSource.outputAudioMixerGroup = src.outputAudioMixerGroup;
                    break;
                }
            }

            return _bgmSource;
        }

        /// <summary>
        /// 背景音乐取代：加载模组库中的曲目替换关卡 BGM 播放，并暂停游戏音乐。
        /// </summary>
        public bool StartBgmReplacement(string relativePath)
        {
            // Returns true once loading has started, not once audio plays. Relative paths resolve
            // against PathsUtils.MusicPath, and rooted paths are used as given.
            LimbusCompanyLyrics.Log?.LogInfo($"请求取代关卡 BGM: {relativePath ?? "(null)"}");
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                BgmStatus = "no track selected";
                return false;
            }

            string fullPath = Path.IsPathRooted(relativePath)
                ? relativePath
                : Path.Combine(PathsUtils.MusicPath, relativePath);
            if (!File.Exists(fullPath))
            {
                BgmStatus = "file not found: " + relativePath;
                LimbusCompanyLyrics.Log?.LogWarning($"BGM 取代失败，文件不存在: {fullPath}");
                return false;
            }

            // The previous replacement stops first. BgmReplacing and _bgmCurrentPath are set
            // before UpdateNowPlayingPanel so the panel switches to the new track at once.
            StopBgmReplacement();
            EnsureBgmSource();
            BgmReplacing = true;
            _bgmCurrentPath = fullPath;
            UpdateNowPlayingPanel();
            LoadBgmSubtitleTracks(fullPath);
            BgmStatus = "loading: " + relativePath;

            // Game music is paused before the clip arrives, so the level is silent during loading
            // rather than overlapping.
            PauseGameMusic();

            _bgmLoadRoutine = StartCoroutine(LoadBgmClip(fullPath, relativePath));
            return true;
        }

        private IEnumerator LoadBgmClip(string fullPath, string displayName)
        {
            // The file path becomes a file URI through Uri.AbsoluteUri. The using block disposes
            // the request on every exit, yield break included.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(fullPath).AbsoluteUri, AudioTypeFor(fullPath)))
            {
                yield return request.SendWebRequest();

                // If the replacement was stopped during the load, the result is dropped without
                // touching the status.
                if (!BgmReplacing)
                    yield break;

                if (request.isNetworkError || request.isHttpError)
                {
                    BgmStatus = "load failed: " + request.error;
                    LimbusCompanyLyrics.Log?.LogWarning($"BGM 读取失败: {request.error}");
                    StopBgmReplacement();
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    BgmStatus = "load failed (empty clip)";
                    StopBgmReplacement();
                    yield break;
                }

                AudioSource source = EnsureBgmSource();
                AudioClip oldClip = source.clip;
                // The prefix is added only once, even for a clip whose name already carries it.
                if (!clip.name.StartsWith("LCCB_", StringComparison.Ordinal))
                    clip.name = "LCCB_" + clip.name;

                source.clip = clip;
                source.loop = true;
                source.volume = 1f;
                source.Play();

                // The old clip is destroyed only after the source has switched to the new one.
                if (oldClip != null)
                    UnityEngine.Object.Destroy(oldClip);

                BgmStatus = "replacing: " + displayName;
                LimbusCompanyLyrics.Log?.LogInfo($"BGM 取代: {fullPath}");
            }

            _bgmLoadRoutine = null;
        }
    }
}
