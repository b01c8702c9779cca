/*
 * Builds and refreshes the F5 background-music menu: a tabbed panel whose page content, track
 * preview and status line are all recreated under one root each time the page, category or an
 * add/delete mode changes. The state that survives a rebuild lives in the class's fields, such as
 * the page index, list offset, category page, the add and delete flags and the cached preview
 * data. References to widgets that other code updates are nulled before the old root is destroyed.
 * The preview reads the selected file's tags through TagLib and keeps the cover sprite and texture
 * it creates until the track changes. Categories are paged three at a time and tracks eight at a
 * time, and the panel's scale follows the window between 0.5 and 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JukeboxCore.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jukebox.LimbusCompany
{
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour
    {
        /// <summary>
        /// Builds a button with a dark fill, or the given tint, a gold outline and a centered
        /// label. The label is stretched over the whole button and ignores raycasts, so clicks
        /// reach the button's image. The font is chosen from the text itself through MenuFont.
        /// </summary>
        private Button CreateUiButton(RectTransform parent, string text, Vector2 position, Vector2 size, Action onClick, float fontSize = 16f, Color? tint = null)
        {
            RectTransform rect = CreateUiObject("Button", parent, position, size);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = tint ?? new Color(0.09f, 0.09f, 0.10f, 1f);
            Outline outline = rect.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.776f, 0.635f, 0.29f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // The Action is wrapped in a lambda because UnityEvent listeners take a UnityAction.
            button.onClick.AddListener(() => onClick());
            RectTransform labelRect = CreateUiObject("Label", rect, Vector2.zero, size);
            // With anchors at 0 and 1 and zero offsets, the label fills the button whatever size
            // was passed in.
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            TextMeshProUGUI label = labelRect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = LimbusCompanyFonts.MenuFont(text);
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.color = new Color(0.937f, 0.902f, 0.812f, 1f);
            label.text = text;
            return button;
        }
        /// <summary>
        /// Tears down the whole menu and builds a new BgmUi root. It does nothing until _bgmPanel
        /// exists. The order is: close the standalone settings, drop the cached widget references,
        /// destroy the old root, build the header and tabs, build the page chosen by _bgmPage, then
        /// the preview, and last the status label, which UpdateBgmPanelStatus then fills.
        /// </summary>
        private void RebuildBgmPanelUi()
        {
            if (_bgmPanel == null)
            {
                return;
            }
            _settingsUi?.CloseStandalone();
            _bgmSeekSlider = null;
            _bgmTimeText = null;
            _bgmPauseLabel = null;
            _npSizeSlider = null;
            _npSizeValueText = null;
            // The new labels start blank, so their cached texts are dropped with them.
            _bgmLastStatusText = _bgmLastTimeText = _bgmLastPauseText = null;
            if (_bgmUiRoot != null)
            {
                // Destroy only takes effect at the end of the frame, so the old root is hidden
                // first and never shows beside the new one for that frame.
                _bgmUiRoot.SetActive(false);
                UnityEngine.Object.Destroy(_bgmUiRoot);
                _bgmUiRoot = null;
            }
            RectTransform uiRoot = CreateUiObject("BgmUi", _bgmPanelRect, Vector2.zero, new Vector2(1220f, 820f));
            _bgmUiRoot = uiRoot.gameObject;
            CreateUiLabel(uiRoot, "JUKEBOX LIMBUSCOMPANY - F5", new Vector2(-180f, 378f), new Vector2(720f, 36f), 24f, TextAlignmentOptions.Center, false);
            CreateUiButton(uiRoot, "X", new Vector2(570f, 378f), new Vector2(44f, 34f), CloseBgmPanel, 18f);
            // The page numbers do not follow the button order: MUSIC is 0, SETTINGS 1, PRESETS 3
            // and DISPLAY 2, matching the switch below.
            CreateUiButton(uiRoot, IsZh ? "音乐" : "MUSIC", new Vector2(-530f, 334f), new Vector2(150f, 32f), () => SwitchBgmPage(0), 15f);
            CreateUiButton(uiRoot, IsZh ? "歌词设置" : "SETTINGS", new Vector2(-370f, 334f), new Vector2(150f, 32f), () => SwitchBgmPage(1), 15f);
            CreateUiButton(uiRoot, IsZh ? "预设" : "PRESETS", new Vector2(-210f, 334f), new Vector2(150f, 32f), () => SwitchBgmPage(3), 15f);
            CreateUiButton(uiRoot, IsZh ? "显示" : "DISPLAY", new Vector2(-50f, 334f), new Vector2(150f, 32f), () => SwitchBgmPage(2), 15f);
            _bgmContent = CreateUiObject("Content", uiRoot, new Vector2(-290f, -20f), new Vector2(640f, 660f));
            // Any page value other than 1, 2 or 3 falls through to the music page.
            switch (_bgmPage)
            {
            case 1:
                BuildBgmSettingsPage(_bgmContent);
                break;
            case 2:
                BuildBgmDisplayPage(_bgmContent);
                break;
            case 3:
                BuildBgmPresetsPage(_bgmContent);
                break;
            default:
                BuildBgmMusicPage(_bgmContent);
                break;
            }
            BuildBgmPreview(uiRoot);
            // The status label is created after the page and preview, so it is the last sibling
            // and draws above them. It must exist before UpdateBgmPanelStatus runs.
            _bgmStatus = CreateUiLabel(uiRoot, string.Empty, new Vector2(-290f, -390f), new Vector2(640f, 30f), 15f, TextAlignmentOptions.Center, true);
            UpdateBgmPanelStatus();
        }
        
        /// <summary>
        /// Builds the right-hand preview column at x = 330. It has a backing panel that catches
        /// raycasts, a framed cover image, and title and artist labels, all of which are stored in
        /// fields for UpdateBgmPreview. The labels are parented to root rather than the panel and
        /// are positioned over it.
        /// </summary>
        private void BuildBgmPreview(RectTransform root)
        {
            RectTransform panel = CreateUiObject("PreviewPanel", root, new Vector2(330f, -20f), new Vector2(420f, 660f));
            Image panelImage = panel.gameObject.AddComponent<Image>();
            panelImage.color = new Color(0.045f, 0.045f, 0.055f, 0.90f);
            panelImage.raycastTarget = true;
            Outline panelOutline = panel.gameObject.AddComponent<Outline>();
            panelOutline.effectColor = new Color(0.776f, 0.635f, 0.29f, 0.7f);
            panelOutline.effectDistance = new Vector2(1f, -1f);
            CreateUiLabel(root, IsZh ? "曲目预览" : "TRACK PREVIEW", new Vector2(330f, 300f), new Vector2(380f, 30f), 18f, TextAlignmentOptions.Center, false);

            RectTransform frame = CreateUiObject("PreviewFrame", root, new Vector2(330f, 120f), new Vector2(260f, 260f));
            _menuPreviewFrameImage = frame.gameObject.AddComponent<Image>();
            _menuPreviewFrameImage.color = new Color(0.02f, 0.02f, 0.02f, 0.78f);
            _menuPreviewFrameImage.raycastTarget = false;
            Outline frameOutline = frame.gameObject.AddComponent<Outline>();
            frameOutline.effectColor = new Color(0.92f, 0.92f, 0.92f, 0.9f);
            frameOutline.effectDistance = new Vector2(3f, -3f);
            // With useGraphicAlpha off, the white outline stays visible even when UpdateBgmPreview
            // makes the frame fill fully transparent for a track without a cover.
            frameOutline.useGraphicAlpha = false;
            RectTransform coverRect = CreateUiObject("PreviewCover", frame, Vector2.zero, new Vector2(244f, 244f));
            _menuPreviewCoverImage = coverRect.gameObject.AddComponent<Image>();
            _menuPreviewCoverImage.preserveAspect = true;
            _menuPreviewCoverImage.raycastTarget = false;
            // The cover stays hidden until UpdateBgmPreview has a sprite to show.
            _menuPreviewCoverImage.enabled = false;

            _menuPreviewTitleText = CreateUiLabel(root, string.Empty, new Vector2(330f, -70f), new Vector2(370f, 110f), 24f, TextAlignmentOptions.Center, true);
            _menuPreviewArtistText = CreateUiLabel(root, string.Empty, new Vector2(330f, -170f), new Vector2(370f, 70f), 18f, TextAlignmentOptions.Center, true);
            UpdateBgmPreview();
        }

        /// <summary>
        /// Refreshes the preview from the current track. It returns early until BuildBgmPreview has
        /// created the labels. With no tracks it shows "-" and frees the cover. Otherwise it loads
        /// the info of the selected track and copies the cached title, artist and sprite into the
        /// widgets.
        /// </summary>
        private void UpdateBgmPreview()
        {
            if (_menuPreviewTitleText == null)
            {
                return;
            }

            if (_bgmTracks.Length == 0)
            {
                _menuPreviewTitle = "-";
                _menuPreviewArtist = string.Empty;
                // The preview owns its sprite and texture, so they are destroyed as they are dropped.
                if (_menuPreviewSprite != null) UnityEngine.Object.Destroy(_menuPreviewSprite);
                if (_menuPreviewTexture != null) UnityEngine.Object.Destroy(_menuPreviewTexture);
                _menuPreviewSprite = null;
                _menuPreviewTexture = null;
                // Forgotten with the rest, so the next track is read again even when it is the same one.
                _menuPreviewPath = null;
            }
            else
            {
                // The index is clamped into the list, for example _bgmIndex 7 with 5 tracks
                // previews the track at index 4, and -1 previews index 0.
                string relativePath = _bgmTracks[Mathf.Clamp(_bgmIndex, 0, _bgmTracks.Length - 1)];
                EnsureMenuPreviewInfo(relativePath);
            }

            _menuPreviewTitleText.font = LimbusCompanyFonts.MenuFont(_menuPreviewTitle);
            _menuPreviewArtistText.font = LimbusCompanyFonts.MenuFont(_menuPreviewArtist);
            _menuPreviewTitleText.text = _menuPreviewTitle ?? string.Empty;
            _menuPreviewArtistText.text = _menuPreviewArtist ?? string.Empty;
            if (_menuPreviewCoverImage != null)
            {
                _menuPreviewCoverImage.sprite = _menuPreviewSprite;
                _menuPreviewCoverImage.enabled = _menuPreviewSprite != null;
            }
            if (_menuPreviewFrameImage != null)
            {
                // Without a cover the frame fill goes to alpha 0, leaving only its outline.
                _menuPreviewFrameImage.color = _menuPreviewSprite != null
                    ? new Color(0.02f, 0.02f, 0.02f, 0.78f)
                    : new Color(0.02f, 0.02f, 0.02f, 0f);
            }
        }

        /// <summary>
        /// Loads the title, artist and cover for one track and caches them under _menuPreviewPath.
        /// A call with an empty path, or the same path as last time, does nothing, so tags and
        /// covers are read only when the selection changes. The previous sprite and texture are
        /// destroyed before the new ones are loaded.
        /// </summary>
        private void EnsureMenuPreviewInfo(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath) || relativePath == _menuPreviewPath)
            {
                return;
            }

            _menuPreviewPath = relativePath;
            // The default title is the bare file name, for example "Boss/theme.mp3" gives "theme".
            _menuPreviewTitle = Path.GetFileNameWithoutExtension(relativePath);
            _menuPreviewArtist = string.Empty;
            if (_menuPreviewSprite != null)
            {
                UnityEngine.Object.Destroy(_menuPreviewSprite);
                _menuPreviewSprite = null;
            }
            if (_menuPreviewTexture != null)
            {
                UnityEngine.Object.Destroy(_menuPreviewTexture);
                _menuPreviewTexture = null;
            }

            // Relative track paths are resolved under PathsUtils.MusicPath, while rooted paths are
            // used as they are.
            string path = Path.IsPathRooted(relativePath)
                ? relativePath
                : Path.Combine(PathsUtils.MusicPath, relativePath);
            // The folder cover is looked up before the tags, so the embedded picture below is only
            // a fallback.
            Sprite cover = LoadFolderCover(path);
            bool titleFromTags = false;
            try
            {
                using (TagLib.File file = TagLib.File.Create(path))
                {
                    TagLib.Tag tag = file.Tag;
                    if (tag != null)
                    {
                        if (!string.IsNullOrEmpty(tag.Title))
                        {
                            _menuPreviewTitle = tag.Title;
                            titleFromTags = true;
                        }

                        // The artist is taken from the performer, then the album artist, then the
                        // composer. If all of them are empty, the artist stays empty.
                        string artist = tag.FirstPerformer;
                        if (string.IsNullOrEmpty(artist))
                        {
                            artist = tag.FirstAlbumArtist;
                        }
                        if (string.IsNullOrEmpty(artist))
                        {
                            artist = tag.FirstComposer;
                        }
                        if (!string.IsNullOrEmpty(artist))
                        {
                            _menuPreviewArtist = artist;
                        }

                        TagLib.IPicture[] pics = tag.Pictures;
                        LimbusCompanyLyrics.Log?.LogInfo($"预览标签: {Path.GetFileName(path)} pictures={(pics == null ? 0 : pics.Length)} folderCover={cover != null}");
                        // Only the first embedded picture is tried, and only when no folder cover
                        // was found.
                        if (cover == null && pics != null && pics.Length > 0)
                        {
                            byte[] data = pics[0].Data.Data;
                            cover = CreateSprite(data);
                            LimbusCompanyLyrics.Log?.LogInfo("预览曲绘(ID3): " + Path.GetFileName(path) + " bytes=" + data.Length + " sprite=" + (cover != null));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning("读取预览标签失败: " + ex.Message);
            }

            // ApplyNameFallbacks is told whether the title came from the tags or is still the file
            // name.
            ApplyNameFallbacks(path, ref _menuPreviewTitle, ref _menuPreviewArtist, titleFromTags);

            // Folder cover (cover.jpg etc. next to the audio) wins over embedded art.
            _menuPreviewSprite = cover;
            // The texture is taken from the sprite, so both are destroyed together on the next
            // change or when the list becomes empty.
            _menuPreviewTexture = _menuPreviewSprite?.texture;
        }

        /// <summary>
        /// Stores the page and rebuilds the whole menu. The value is not checked here; an unknown
        /// page shows the music page through the switch default.
        /// </summary>
        private void SwitchBgmPage(int page)
        {
            _bgmPage = page;
            RebuildBgmPanelUi();
        }

        /// <summary>
        /// Builds the music page: the category bar, the playback controls, then either an
        /// empty-folder message or one page of track buttons with paging and replace/restore
        /// buttons. The empty message depends on whether the personal list (no category), the OST
        /// folder or a named category is selected. RESTORE stays available even when the list is
        /// empty.
        /// </summary>
        private void BuildBgmMusicPage(RectTransform parent)
        {
            BuildBgmCategoryBar(parent);
            BuildBgmPlaybackControls(parent);
            if (_bgmTracks.Length == 0)
            {
                string emptyMessage;
                if (string.IsNullOrEmpty(_bgmSelectedCategory))
                {
                    emptyMessage = IsZh
                        ? "没有个人歌曲。\n把音频放进 Cybergrind/Music（分类文件夹之外）。"
                        : "No personal songs.\nPut audio in Cybergrind/Music (outside category folders).";
                }
                else if (string.Equals(_bgmSelectedCategory, OstFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    emptyMessage = IsZh
                        ? "ULTRAKILL-OST 文件夹为空。\n把官方歌曲放进 Cybergrind/Music/ULTRAKILL-OST。"
                        : "ULTRAKILL-OST is empty.\nPut official songs in Cybergrind/Music/ULTRAKILL-OST.";
                }
                else
                {
                    emptyMessage = IsZh
                        ? $"分类 {_bgmSelectedCategory} 为空。\n把歌曲放进 Cybergrind/Music/{_bgmSelectedCategory}。"
                        : $"Category {_bgmSelectedCategory} is empty.\nPut songs in Cybergrind/Music/{_bgmSelectedCategory}.";
                }
                CreateUiLabel(parent, emptyMessage, new Vector2(0f, 120f), new Vector2(600f, 80f), 17f, TextAlignmentOptions.Center, true);
                CreateUiButton(parent, IsZh ? "归还原 BGM" : "RESTORE BGM", new Vector2(0f, -300f), new Vector2(260f, 44f), RestoreBgmFromUi, 16f);
                return;
            }

            // Ceiling division by the page size of 8, for example 17 tracks give (17 + 7) / 8 = 3
            // pages. An offset of 20 maps to page 2 and is snapped back to 16. If the list shrinks
            // to 9 tracks, page 2 is clamped to 1 and the offset becomes 8.
            int pageCount = Mathf.Max(1, (_bgmTracks.Length + 8 - 1) / 8);
            int page = Mathf.Clamp(_bgmListOffset / 8, 0, pageCount - 1);
            _bgmListOffset = page * 8;
            for (int i = 0; i < 8; i++)
            {
                // The rows step down 46 units from y = 250. The loop stops early on the last,
                // partly filled page.
                int index = _bgmListOffset + i;
                if (index >= _bgmTracks.Length)
                {
                    break;
                }
                bool selected = index == _bgmIndex;
                // index is declared inside the loop body, so each button's lambda captures its own
                // track number. The selected track gets the dark gold tint.
                CreateUiButton(parent, TrackLabel(_bgmTracks[index]), new Vector2(0f, 250f - i * 46f), new Vector2(600f, 40f), () => SelectBgmTrack(index), 15f, selected ? new Color(0.24f, 0.20f, 0.08f, 1f) : (Color?)null);
            }
            CreateUiButton(parent, IsZh ? "上一页" : "< PAGE", new Vector2(-190f, -248f), new Vector2(160f, 40f), () => ChangeBgmTrackPage(-1), 15f);
            CreateUiLabel(parent, (page + 1) + " / " + pageCount, new Vector2(0f, -248f), new Vector2(160f, 30f), 16f, TextAlignmentOptions.Center, false);
            CreateUiButton(parent, IsZh ? "下一页" : "PAGE >", new Vector2(190f, -248f), new Vector2(160f, 40f), () => ChangeBgmTrackPage(1), 15f);
            CreateUiButton(parent, IsZh ? "取代关卡 BGM" : "REPLACE LEVEL BGM", new Vector2(-140f, -300f), new Vector2(260f, 44f), ApplySelectedBgmTrack, 16f);
            CreateUiButton(parent, IsZh ? "归还原 BGM" : "RESTORE BGM", new Vector2(140f, -300f), new Vector2(220f, 44f), RestoreBgmFromUi, 16f);
        }

        /// <summary>
        /// Reports the usable canvas size in canvas units. The default is 1920x1080 when there is
        /// no canvas. Otherwise the screen size is divided by the scale factor, for example
        /// 2560x1440 at scale 2 gives 1280x720. The canvas rect is used only when that result is
        /// not above 1 in both directions.
        /// </summary>
        private void GetWindowCanvasSize(out float width, out float height)
        {
            width = 1920f;
            height = 1080f;
            if (_canvas == null)
            {
                return;
            }
            float scale = _canvas.scaleFactor;
            // A zero or near-zero scale factor is treated as 1 to avoid dividing by it.
            if (scale <= 0.0001f)
            {
                scale = 1f;
            }
            float screenWidth = Screen.width / scale;
            float screenHeight = Screen.height / scale;
            if (screenWidth > 1f && screenHeight > 1f)
            {
                width = screenWidth;
                height = screenHeight;
                return;
            }
            Rect rect = _canvas.GetComponent<RectTransform>().rect;
            if (rect.width > 1f)
            {
                width = rect.width;
            }
            if (rect.height > 1f)
            {
                height = rect.height;
            }
        }

        /// <summary>
        /// Returns the canvas scale factor, or 1 when there is no canvas or the factor is near
        /// zero, the same guard GetWindowCanvasSize uses.
        /// </summary>
        internal float WindowCanvasScale => _canvas != null && _canvas.scaleFactor > 0.0001f ? _canvas.scaleFactor : 1f;

        /// <summary>
        /// Fits the 1220x820 panel into the window with a 20-unit margin on each side, never
        /// enlarging it and never shrinking below half size.
        /// </summary>
        private void UpdateBgmMenuScale()
        {
            if (_bgmPanelRect == null || _canvas == null)
            {
                return;
            }
            GetWindowCanvasSize(out float width, out float height);
            // On a 1280x720 canvas: (1280 - 40) / 1220 ≈ 1.02 and (720 - 40) / 820 ≈ 0.83, so the
            // scale is 0.83. At a height of 400 the result of 0.44 is raised to 0.5 by the clamp
            // below.
            float scale = Mathf.Min(1f, Mathf.Min((width - 40f) / 1220f, (height - 40f) / 820f));
            scale = Mathf.Clamp(scale, 0.5f, 1f);
            Vector3 target = new Vector3(scale, scale, 1f);
            // localScale is only written when it differs by more than the tolerance, so calls with
            // an unchanged size change nothing.
            if ((_bgmPanelRect.localScale - target).sqrMagnitude > 0.0001f)
            {
                _bgmPanelRect.localScale = target;
            }
        }
        /// <summary>
        /// Builds the category row. Categories are refreshed on every build. The delete
        /// confirmation replaces the row first, then the add row. Otherwise the row shows three
        /// entries per page, with a leading null entry for personal songs and empty names skipped,
        /// followed by paging arrows, DEL and +.
        /// </summary>
        private void BuildBgmCategoryBar(RectTransform parent)
        {
            LimbusCompanySongCategories.Refresh();
            if (_confirmDeleteCategory)
            {
                BuildDeleteBgmCategoryRow(parent);
                return;
            }
            if (_addingCategory)
            {
                BuildAddBgmCategoryRow(parent);
                return;
            }

            List<string> entries = new List<string> { null };
            foreach (string category in LimbusCompanySongCategories.Categories)
            {
                if (!string.IsNullOrEmpty(category))
                {
                    entries.Add(category);
                }
            }
            int pageSize = 3;
            int pageCount = Mathf.Max(1, (entries.Count + pageSize - 1) / pageSize);
            // The saved page is clamped again here because the category count can change between
            // builds.
            _categoryPage = Mathf.Clamp(_categoryPage, 0, pageCount - 1);
            int start = _categoryPage * pageSize;
            // One x position for each of the three slots in a page.
            float[] xs = { -210f, -60f, 90f };
            for (int slot = 0; slot < pageSize; slot++)
            {
                int index = start + slot;
                if (index >= entries.Count)
                {
                    break;
                }
                string category = entries[index];
                // The personal entry is selected when no category is selected. Named entries are
                // compared ignoring case.
                bool selected = string.IsNullOrEmpty(category)
                    ? string.IsNullOrEmpty(_bgmSelectedCategory)
                    : string.Equals(category, _bgmSelectedCategory, StringComparison.OrdinalIgnoreCase);
                CreateUiButton(parent, string.IsNullOrEmpty(category) ? (IsZh ? "个人" : "PERSONAL") : CategoryLabel(category), new Vector2(xs[slot], 288f), new Vector2(140f, 30f), () => SelectBgmCategory(category), 13f, selected ? new Color(0.24f, 0.20f, 0.08f, 1f) : (Color?)null);
            }
            // The paging arrows only appear once there are more than three entries.
            if (pageCount > 1)
            {
                CreateUiButton(parent, "<", new Vector2(-300f, 288f), new Vector2(30f, 30f), () => ChangeCategoryPage(-1), 16f);
                CreateUiButton(parent, ">", new Vector2(185f, 288f), new Vector2(30f, 30f), () => ChangeCategoryPage(1), 16f);
            }

            // DEL is only offered for a named category that is not the OST folder, so neither the
            // personal list nor the OST folder can be removed from here.
            if (!string.IsNullOrEmpty(_bgmSelectedCategory) && !string.Equals(_bgmSelectedCategory, OstFolderName, StringComparison.OrdinalIgnoreCase))
            {
                CreateUiButton(parent, IsZh ? "删除" : "DEL", new Vector2(235f, 288f), new Vector2(55f, 30f), () =>
                {
                    // The first click only enters confirmation mode and remembers the category.
                    // The actual deletion waits for ConfirmDeleteBgmCategory.
                    _confirmDeleteCategory = true;
                    _categoryPendingDelete = _bgmSelectedCategory;
                    RebuildBgmPanelUi();
                }, 13f, new Color(0.32f, 0.09f, 0.09f, 1f));
            }
            CreateUiButton(parent, "+", new Vector2(290f, 288f), new Vector2(40f, 30f), () =>
            {
                _addingCategory = true;
                _categoryNameInput = null;
                RebuildBgmPanelUi();
            }, 18f);
        }

        /// <summary>
        /// Shows the delete question in place of the category row, with the name shortened by
        /// CategoryLabel, plus DELETE and CANCEL buttons.
        /// </summary>
        private void BuildDeleteBgmCategoryRow(RectTransform parent)
        {
            string category = CategoryLabel(_categoryPendingDelete ?? string.Empty);
            string question = IsZh ? $"删除 {category} 及其所有歌曲？不可恢复。" : $"Delete {category} and ALL its songs? Permanent.";
            CreateUiLabel(parent, question, new Vector2(-50f, 288f), new Vector2(340f, 30f), 12.5f, TextAlignmentOptions.Center, false);
            CreateUiButton(parent, IsZh ? "删除" : "DELETE", new Vector2(180f, 288f), new Vector2(80f, 30f), ConfirmDeleteBgmCategory, 13f, new Color(0.50f, 0.10f, 0.10f, 1f));
            CreateUiButton(parent, IsZh ? "取消" : "CANCEL", new Vector2(262f, 288f), new Vector2(80f, 30f), () =>
            {
                _confirmDeleteCategory = false;
                _categoryPendingDelete = null;
                RebuildBgmPanelUi();
            }, 13f);
        }

        /// <summary>
        /// Deletes the pending category after confirmation. It stops the replacement first if the
        /// playing track lies inside that folder. It then removes the category, leaves confirmation
        /// mode, selects the personal list on category page 0, reloads the tracks and rebuilds. An
        /// empty pending name does nothing.
        /// </summary>
        private void ConfirmDeleteBgmCategory()
        {
            string category = _categoryPendingDelete;
            if (string.IsNullOrEmpty(category))
            {
                return;
            }
            // If the currently playing replaced track lives inside this category, stop it first.
            if (BgmReplacing && !string.IsNullOrEmpty(_bgmCurrentPath))
            {
                try
                {
                    // The trailing separator keeps the prefix test to that folder only, so a track
                    // in "Rock2" does not match the category "Rock".
                    string folder = Path.GetFullPath(Path.Combine(PathsUtils.MusicPath, category)) + Path.DirectorySeparatorChar;
                    if (Path.GetFullPath(_bgmCurrentPath).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    {
                        StopBgmReplacement();
                    }
                }
                catch (Exception)
                {
                }
            }
            LimbusCompanySongCategories.Remove(category, true);
            _confirmDeleteCategory = false;
            _categoryPendingDelete = null;
            _bgmSelectedCategory = null;
            _categoryPage = 0;
            RefreshBgmTracks();
            RebuildBgmPanelUi();
        }

        /// <summary>
        /// Shows the name input with ADD and CANCEL buttons. The status label above the row, at y =
        /// 312, reports failures from ConfirmAddBgmCategory.
        /// </summary>
        private void BuildAddBgmCategoryRow(RectTransform parent)
        {
            _categoryNameInput = CreateUiInput(parent, string.Empty, new Vector2(-80f, 288f), new Vector2(300f, 30f));
            CreateUiButton(parent, IsZh ? "添加" : "ADD", new Vector2(140f, 288f), new Vector2(90f, 30f), ConfirmAddBgmCategory, 14f);
            CreateUiButton(parent, IsZh ? "取消" : "CANCEL", new Vector2(240f, 288f), new Vector2(100f, 30f), () =>
            {
                _addingCategory = false;
                _categoryNameInput = null;
                _categoryStatusText = null;
                RebuildBgmPanelUi();
            }, 14f);
            _categoryStatusText = CreateUiLabel(parent, string.Empty, new Vector2(0f, 312f), new Vector2(600f, 22f), 12f, TextAlignmentOptions.Center, false);
        }

        /// <summary>
        /// Checks the sanitized name first, then passes the raw text to Add. On either failure the
        /// add row stays open with a message. On success it leaves add mode, selects the new
        /// category by its sanitized name, resets both pagings and rebuilds.
        /// </summary>
        private void ConfirmAddBgmCategory()
        {
            string raw = _categoryNameInput != null ? _categoryNameInput.text : string.Empty;
            string sanitized = LimbusCompanySongCategories.SanitizeName(raw);
            if (string.IsNullOrEmpty(sanitized))
            {
                SetCategoryStatus(IsZh ? "名称无效或为空。" : "Invalid or empty name.");
                return;
            }
            if (!LimbusCompanySongCategories.Add(raw))
            {
                SetCategoryStatus(IsZh ? "分类已存在或无法创建。" : "Category exists or cannot be created.");
                return;
            }
            _addingCategory = false;
            _categoryNameInput = null;
            _categoryStatusText = null;
            _bgmSelectedCategory = sanitized;
            _categoryPage = 0;
            ApplyBgmSourceFilter();
            _bgmListOffset = 0;
            RebuildBgmPanelUi();
        }

        /// <summary>
        /// Does nothing unless the add row and its status label exist.
        /// </summary>
        private void SetCategoryStatus(string text)
        {
            if (_categoryStatusText == null)
            {
                return;
            }
            _categoryStatusText.font = LimbusCompanyFonts.MenuFont(text);
            _categoryStatusText.text = text;
        }

        /// <summary>
        /// Moves the category page by delta, counting one extra entry for the personal list. For
        /// example, 5 categories give 6 entries and 2 pages. The count here includes empty names,
        /// but BuildBgmCategoryBar clamps the page again on rebuild.
        /// </summary>
        private void ChangeCategoryPage(int delta)
        {
            int entryCount = LimbusCompanySongCategories.Categories.Count + 1;
            int pageCount = Mathf.Max(1, (entryCount + 3 - 1) / 3);
            _categoryPage = Mathf.Clamp(_categoryPage + delta, 0, pageCount - 1);
            RebuildBgmPanelUi();
        }

        /// <summary>
        /// Gives the button text for a category: "PERSONAL" for null or empty, regardless of IsZh.
        /// Names longer than 14 characters are cut to 13 characters plus "...", so a 20-character
        /// name becomes 16 characters, while a name of exactly 14 is kept whole.
        /// </summary>
        private static string CategoryLabel(string category)
        {
            if (string.IsNullOrEmpty(category))
            {
                return "PERSONAL";
            }
            if (category.Length > 14)
            {
                return category.Substring(0, 13) + "...";
            }
            return category;
        }

    }
}
