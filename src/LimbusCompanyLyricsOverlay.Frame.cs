/*
 * Holds the overlay's shared state and its frame loop. Awake hooks ApplyStyle to the static
 * settings event and loads the BGM track list. Update then runs every poller once per frame in a
 * fixed order, with the BGM-replacement steps running only while BgmReplacing is true and the menu
 * steps only while the panel is open. BuildUi creates the whole on-screen tree once, on a canvas
 * parented to this object, and finishes by applying the current style. The fields below are shared
 * by every part of this partial class.
 */
using System.Collections.Generic;
using System.Reflection;
using Jukebox.Components;
using JukeboxCore.Songs.Models;
using JukeboxCore.Subtitles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jukebox.LimbusCompany
{
    // 歌词覆盖层的状态字段、界面搭建与逐帧驱动。
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour
    {
        // 主歌词行
        private RectTransform _rect;
        /// <summary>
        /// Switches for the main line's alpha and raycasts; CreateLyricLine creates the group at
        /// alpha 0.
        /// </summary>
        private CanvasGroup _group;
        private Vector2 _basePosition;
        private Vector2 _mainCurrentPosition;
        private Vector2 _halfExtents;
        private float _lineAngle;
        private float _elapsed;
        private float _typeElapsed;
        private float _pendingAt;
        private Vector2 _lastBasePosition;
        private Vector2 _lastHalfExtents;
#pragma warning disable CS0414 // written by the placement code and never read
        private bool _hasLastPosition;
#pragma warning restore CS0414

        // 翻译行
        private RectTransform _transRect;
        /// <summary>
        /// The same kind of group for the translation line, also starting at alpha 0.
        /// </summary>
        private CanvasGroup _transGroup;
        private TextMeshProUGUI _transText;
        private string _transShown;
        private float _transAlpha;
        private float _transTargetAlpha;
        private bool _transTyping;
        private float _transTypeElapsed;
        private Vector2 _transHalfExtents;
        private float _transAngle;
        private Vector2 _transBasePosition;
        private float _transRelativeY;
        private SubtitleTrack _translationTrack;

        // Jukebox 播放器
        private JukeboxMusicPlayer _player;
        private JukeboxSong _currentSong;
        private float _nextPlayerScan;
        private float _nextConfigCheck;
        private float _nextOverlapCheck;
        private float _nextTextScan;
        private string _lastDuplicatedText;
        private float _nextPanelScan;
        private float _nextPanelLog;

        // 频谱可视化
        private GameObject _visRoot;
        /// <summary>
        /// A translucent black layer over the whole canvas, built inactive.
        /// </summary>
        private Image _visVignette;
        private bool _visWasShown;
        private AudioSource _visLastSource;
        private bool _visSpectrumLogged;

        // 故障滤镜
        private TextMeshProUGUI _glitchMainR;
        private TextMeshProUGUI _glitchMainC;
        private TextMeshProUGUI _glitchTransR;
        private TextMeshProUGUI _glitchTransC;
        private CanvasGroup _glitchMainRGroup;
        private CanvasGroup _glitchMainCGroup;
        private CanvasGroup _glitchTransRGroup;
        private CanvasGroup _glitchTransCGroup;
        private Vector2 _glitchOffset;
        private float _glitchBurstUntil;
        private float _nextGlitchBurstAt;
        private float _forcedGlitchUntil;
        private float _forcedGlitchStrength;
        private float _nextForcedOffsetAt;
        private float _reactiveBarUntil;
        private int _forcedBarSeed;
        private int _seenGlitchPreviewToken;
        private bool _prevParryFlash;
        private float _prevStop;

        // 「正在播放」条
        private Image _npRowImage;
        private Image _npFrameImage;
        private Image _npCoverImage;
        private TextMeshProUGUI _npTitle;
        private TextMeshProUGUI _npArtist;
        private string _npLastTitleText;
        private string _npLastArtistText;
        private Sprite _npSprite;
        private Texture2D _npSpriteTexture;
        private bool _npSpriteOwned;
        private string _npSpritePath;

        // BGM 取代
        public bool BgmReplacing { get; private set; }
        private const string OstFolderName = "ULTRAKILL-OST";
        private AudioSource _bgmSource;
        private Coroutine _bgmLoadRoutine;
        private string _bgmCurrentPath;
        private string _bgmSubtitleText;
        private string _bgmTranslationText;
        private string _bgmInfoPath;
        private string _bgmInfoTitle;
        private string _bgmInfoArtist;
        /// <summary>
        /// Held as an object with a FieldInfo, so the field is reached through reflection rather
        /// than through a typed reference.
        /// </summary>
        private object _musicManagerInstance;
        private FieldInfo _musicManagerOffField;
        private bool _musicManagerOffSaved;
        private bool _musicManagerOffOriginal;
        private float _nextSceneThemeScan;
        private float _nextMusicThemeScan;
        private float _nextMusicChangerScan;
        private float _nextManagerFind;
        private float _nextLoopMusicScan;
        private AudioSource _cachedLoopMusic;
        private HashSet<string> _ostBgmNames;
        private bool _ostBgmNamesLoaded;
        private Dictionary<string, HashSet<string>> _levelBgmMap;
        private bool _levelBgmMapLoaded;
        private bool _currentLevelHasMap;

        // F5 菜单
        private RectTransform _bgmPanelRect;
        private GameObject _bgmUiRoot;
        private RectTransform _bgmContent;
        private Slider _bgmSeekSlider;
        private TextMeshProUGUI _bgmTimeText;
        private TextMeshProUGUI _bgmPauseLabel;
        private string _bgmLastTimeText;
        private string _bgmLastPauseText;
        private Slider _npSizeSlider;
        private TextMeshProUGUI _npSizeValueText;
        private Button _glitchToggleButton;
        private Slider _glitchSlider;
        private TextMeshProUGUI _glitchValueText;
        private Slider _glitchSpeedSlider;
        private TextMeshProUGUI _glitchSpeedValueText;
        private int _presetPage;
        private TMP_InputField _presetNameInput;
        private TextMeshProUGUI _presetStatusText;
        private Image _menuPreviewFrameImage;
        private Image _menuPreviewCoverImage;
        private TextMeshProUGUI _menuPreviewTitleText;
        private TextMeshProUGUI _menuPreviewArtistText;
        private string _menuPreviewPath;
        private string _menuPreviewTitle;
        private string _menuPreviewArtist;
        private Sprite _menuPreviewSprite;
        private Texture2D _menuPreviewTexture;

        /// <summary>
        /// Awake runs once per component, so the handler is added once and then removed in
        /// OnDestroy.
        /// </summary>
        private void Awake()
        {
            // 设置面板或预设保存后立即重新套用样式。
            LimbusCompanyLyrics.SettingsChanged += ApplyStyle;
            RefreshBgmTracks();
        }

        private void OnDestroy()
        {
            // The event is static and outlives this object; without this line it would keep
            // calling ApplyStyle on a destroyed overlay.
            LimbusCompanyLyrics.SettingsChanged -= ApplyStyle;
        }

        private void Update()
        {
            // Keys are handled before Animate, so any change a hotkey makes is in place when this
            // frame's animation runs.
            PollPlayer();
            PollConfig();
            HandleBgmKeys();
            if (BgmReplacing)
            {
                KeepGameMusicPaused();
                UpdateBgmLyrics();
            }
            Animate();
            PollTranslation();
            PollPanelSuppression();
            PollReactiveGlitch();
            UpdateVisualizer();
            UpdateNowPlayingPanel();
            CheckOverlapDiagnostics();
            // The menu's scale, playback controls and text are refreshed only while the panel is
            // open; none of these three calls runs while it is closed.
            if (_bgmPanelOpen)
            {
                UpdateBgmMenuScale();
                UpdateBgmPlaybackUi();
                RefreshBgmPanelTextIfOpen();
            }
        }

        /// <summary>
        /// Builds once: the overlay canvas (kept across scenes with this object), the visualizer,
        /// the main and translation lines, the glitch ghosts and the now-playing strip.
        /// </summary>
        private void BuildUi()
        {
            // The null check makes repeat calls do nothing, so BuildUi can be called whenever the
            // UI is needed.
            if (_canvas != null)
                return;
            var canvasObj = new GameObject("LimbusCompanyLyricsCanvas");
            canvasObj.transform.SetParent(transform, false);
            _canvas = canvasObj.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 30000 puts this canvas above any overlay canvas with a lower sortingOrder.
            _canvas.sortingOrder = 30000;
            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // ScaleWithScreenSize with a match of 0.5 blends the width and height ratios in log
            // space. At 3840x1080 the ratios are 2 and 1, giving a scale of about 1.41.
            scaler.matchWidthOrHeight = 0.5f;
            // Needed so the menu panel's buttons, which are built on this canvas, receive clicks.
            canvasObj.AddComponent<GraphicRaycaster>();
            RectTransform root = canvasObj.GetComponent<RectTransform>();

            // Stretched over the whole canvas: anchors from 0 to 1 with a zero sizeDelta fill the
            // parent.
            _visRoot = CreateUiObject("LimbusVisualizer", root, Vector2.zero, Vector2.zero).gameObject;
            RectTransform visRect = _visRoot.GetComponent<RectTransform>();
            visRect.anchorMin = Vector2.zero;
            visRect.anchorMax = Vector2.one;
            RectTransform vignette = CreateUiObject("VisualizerVignette", visRect, Vector2.zero, Vector2.zero);
            vignette.anchorMin = Vector2.zero;
            vignette.anchorMax = Vector2.one;
            _visVignette = vignette.gameObject.AddComponent<Image>();
            _visVignette.color = new Color(0f, 0f, 0f, 0.35f);
            _visVignette.raycastTarget = false;
            vignette.gameObject.SetActive(false);
            for (int i = 0; i < _visBars.Length; i++)
            {
                // Bars start 4 wide and 0 tall under the name VisualizerBar, which is the name
                // HostSession's Screen counts them by; none of them takes raycasts.
                _visBars[i] = CreateUiObject("VisualizerBar", visRect, Vector2.zero, new Vector2(4f, 0f)).gameObject.AddComponent<Image>();
                _visBars[i].raycastTarget = false;
                _visBars[i].gameObject.SetActive(false);
            }
            _visRoot.SetActive(false);

            // The lines are added after the visualizer, so as later siblings they draw on top of
            // it.
            _text = CreateLyricLine(root, "LimbusLyric", out _rect, out _group);
            _transText = CreateLyricLine(root, "LimbusLyricTranslation", out _transRect, out _transGroup);
            BuildGlitchGhosts();
            BuildNowPlayingPanel();
            // Runs last, once every element above exists.
            ApplyStyle();
        }

        private TextMeshProUGUI CreateLyricLine(RectTransform root, string name, out RectTransform rect, out CanvasGroup group)
        {
            // A 1800x600 box centred on the canvas. The group starts at alpha 0 and blocks no
            // raycasts, so an empty line neither shows nor catches clicks. Rich text is off, so
            // lyrics containing angle brackets print as typed.
            rect = CreateUiObject(name, root, Vector2.zero, new Vector2(1800f, 600f));
            group = rect.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            text.richText = false;
            text.text = string.Empty;
            return text;
        }

        private static void ApplyFontFor(TMP_Text text, string contents)
        {
            TMP_FontAsset font = LimbusCompanyFonts.MenuFont(contents);
            // Assigns only when a font was found and differs from the current one; with no match,
            // the text keeps its font.
            if (font != null && text.font != font)
                text.font = font;
        }
    }
}
