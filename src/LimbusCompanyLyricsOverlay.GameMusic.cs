/*
 * Silences the game's own level music while a separately loaded replacement track plays, and
 * restores it afterward. Game music sources are found by reflection on a MusicManager (its
 * Instance, allThemes, named theme fields and child AudioSources) and by a scene-wide AudioSource
 * scan. That scan matches clips by fixed theme names, by the current level's list from an embedded
 * level_bgm.json, or by clips held in MusicChanger objects. PauseGameTheme saves each source's
 * first-seen mute and volume in _themeMuteState and tracks the ones it paused in _pausedThemes;
 * StopBgmReplacement writes those back, restores the MusicManager off flag captured by
 * ForceMusicManagerOff, and unpauses. Scans are throttled with unscaled-time deadlines of 0.25,
 * 0.5 and 1 second, and GetVisualizerSource picks the source a visualizer reads, falling back to a
 * scored search over playing AudioSources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using JukeboxCore.Subtitles;
using JukeboxCore.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Jukebox.LimbusCompany {
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour {
        /// <summary>
        /// Tears down replacement state first (subtitle and translation tracks, indices, text, an
        /// empty subtitle notification, the load coroutine, the replacement clip) and only then
        /// hands the game's music back.
        /// </summary>
        public void StopBgmReplacement() {
            BgmReplacing = false;
            _bgmCurrentPath = null;
            _bgmInfoPath = null;
            _bgmSubtitleTrack = SubtitleTrack.Empty;
            _bgmTranslationTrack = SubtitleTrack.Empty;
            _bgmSubtitleIndex = -1;
            _bgmTranslationIndex = -1;
            _bgmSubtitleText = null;
            _bgmTranslationText = null;
            _translationIndex = -1;
            _transTargetAlpha = 0f;
            OnSubtitleChanged(string.Empty);
            if (_bgmLoadRoutine != null) {
                StopCoroutine(_bgmLoadRoutine);
                _bgmLoadRoutine = null;
            }
            if (_bgmSource != null) {
                _bgmSource.Stop();
                // The clip is detached from the source before Destroy, so the source is not left
                // pointing at a destroyed clip.
                AudioClip clip = _bgmSource.clip;
                _bgmSource.clip = null;
                if (clip != null) {
                    UnityEngine.Object.Destroy(clip);
                }
            }
            // 恢复关卡自带 BGM：取消静音并恢复播放
            foreach (KeyValuePair<AudioSource, ThemeState> kv in _themeMuteState) {
                // Unity's equality reports destroyed objects as null, so sources removed with
                // their scene are skipped instead of being written to.
                if (kv.Key == null) {
                    continue;
                }
                // These are the values from the first time PauseGameTheme saw the source, so
                // repeated pauses during replacement do not turn the muted values into the
                // restored ones.
                kv.Key.mute = kv.Value.Mute;
                kv.Key.volume = kv.Value.Volume;
            }
            // Clearing means the next replacement captures fresh originals rather than reusing
            // these.
            _themeMuteState.Clear();
            _sceneThemeSources.Clear();
            // The off flag is written back only if ForceMusicManagerOff actually captured it; a
            // reflection failure is swallowed so the rest of the restore still runs.
            if (_musicManagerOffSaved && _musicManagerInstance != null && _musicManagerOffField != null) {
                try {
                    _musicManagerOffField.SetValue(_musicManagerInstance, _musicManagerOffOriginal);
                }
                catch (Exception) {
                }
            }
            // Resetting these makes the next ForceMusicManagerOff resolve the manager again and
            // re-capture its original off value.
            _musicManagerOffSaved = false;
            _musicManagerInstance = null;
            _musicManagerOffField = null;
            _pausedThemes.RemoveAll(src => src == null);
            // UnPause runs after mute and volume were restored above, so each source resumes from
            // its paused position at its original level.
            foreach (AudioSource src in _pausedThemes) {
                if (src != null) {
                    src.UnPause();
                }
            }
            _pausedThemes.Clear();
            BgmStatus = "restored level BGM";
        }

        /// <summary>
        /// Forces the scene and MusicManager scans past their 0.25 s throttle so the first pause
        /// covers every matching source and no destroyed one is left from the cache.
        /// </summary>
        private void PauseGameMusic() {
            RefreshSceneThemeSources(true);
            ForceMusicManagerOff();
            // The forced result bypasses the cached array from GetGameMusicThemes.
            AudioSource[] active = GetGameMusicThemes(true);
            LimbusCompanyLyrics.Log?.LogInfo("暂停关卡 BGM 音源: MusicManager=" + active.Length
                + ", 场景内主题音源=" + _sceneThemeSources.Count);
            foreach (AudioSource src in active) {
                LimbusCompanyLyrics.Log?.LogInfo("  MusicManager 音源: " + src.gameObject.name
                    + " clip=" + (src.clip?.name ?? "(null)"));
                PauseGameTheme(src);
            }
            // A source can be in both lists; PauseGameTheme's ContainsKey and Contains checks keep
            // the second call from overwriting the saved state or adding it twice.
            foreach (AudioSource src in _sceneThemeSources) {
                LimbusCompanyLyrics.Log?.LogInfo("  场景主题音源: " + src.gameObject.name
                    + " clip=" + (src.clip?.name ?? "(null)"));
                PauseGameTheme(src);
            }
        }

        /// <summary>
        /// Re-applies the pause on each call, so a source the game restarted or raised is muted and
        /// paused again; the MusicManager list is forced every time, while the scene scan keeps its
        /// 0.25 s throttle.
        /// </summary>
        private void KeepGameMusicPaused() {
            _pausedThemes.RemoveAll(src => src == null);
            ForceMusicManagerOff();
            RefreshSceneThemeSources();
            foreach (AudioSource src in GetGameMusicThemes(true)) {
                PauseGameTheme(src);
            }
            foreach (AudioSource src in _sceneThemeSources) {
                PauseGameTheme(src);
            }
        }

        // 把 MusicManager.off 置为 true —— 这样游戏之后再触发关卡音乐也会被抑制
        private void ForceMusicManagerOff() {
            // The field is typed object, so the cast is needed for Unity's overloaded equality,
            // which is true for a destroyed manager; a plain null check would keep the stale
            // reference.
            if (_musicManagerInstance is UnityEngine.Object uo && uo == null) {
                _musicManagerInstance = null;
                _musicManagerOffField = null;
            }
            try {
                if (_musicManagerInstance == null || _musicManagerOffField == null) {
                    // Type.GetType returns null when the type is not loaded, in which case nothing
                    // is forced off.
                    Type t = Type.GetType("MusicManager, Assembly-CSharp");
                    if (t == null) {
                        return;
                    }
                    PropertyInfo instProp = null;
                    // Walks base types until one exposes a static Instance property.
                    for (Type cur = t; cur != null && instProp == null; cur = cur.BaseType) {
                        instProp = cur.GetProperty("Instance",
                            BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                    }
                    // A null Instance value falls back to searching the scene for an object of
                    // that type.
                    _musicManagerInstance = instProp?.GetValue(null);
                    if (_musicManagerInstance == null) {
                        _musicManagerInstance = UnityEngine.Object.FindObjectOfType(t);
                    }
                    _musicManagerOffField = t.GetField("off",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            catch (Exception) {
                return;
            }
            if (_musicManagerInstance == null || _musicManagerOffField == null) {
                return;
            }
            try {
                // The original value is captured only once per replacement, so later calls, which
                // find off already true, do not record true as the original.
                if (!_musicManagerOffSaved) {
                    _musicManagerOffOriginal = (bool)_musicManagerOffField.GetValue(_musicManagerInstance);
                    _musicManagerOffSaved = true;
                }
                _musicManagerOffField.SetValue(_musicManagerInstance, true);
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Destroyed entries are pruned on every call, even throttled ones; a full scan then runs
        /// at most once per 0.25 s of unscaled time unless force is set.
        /// </summary>
        private void RefreshSceneThemeSources(bool force = false) {
            _sceneThemeSources.RemoveAll(src => src == null);
            if (!force && Time.unscaledTime < _nextSceneThemeScan) {
                return;
            }
            _nextSceneThemeScan = Time.unscaledTime + 0.25f;
            try {
                // The level key and MusicChanger clips are refreshed first because
                // IsCurrentLevelBgmClip and _musicChangerClips are read in the loop below.
                RefreshCurrentLevelBgm();
                RefreshMusicChangerClips();
                foreach (AudioSource src in UnityEngine.Object.FindObjectsOfType<AudioSource>()) {
                    if (src == null || src.clip == null) {
                        continue;
                    }
                    string clipName = src.clip.name ?? string.Empty;
                    // A source qualifies on any one test: an exact, case-insensitive fixed theme
                    // name, a match in the current level's list, or a clip held by a MusicChanger.
                    bool isMusicByName = clipName.Equals("CleanTheme", StringComparison.OrdinalIgnoreCase)
                        || clipName.Equals("BattleTheme", StringComparison.OrdinalIgnoreCase)
                        || clipName.Equals("BossTheme", StringComparison.OrdinalIgnoreCase);
                    bool isLevelBgm = IsCurrentLevelBgmClip(src.clip);
                    bool isChangerClip = _musicChangerClips.Contains(src.clip);
                    if (!(isMusicByName || isLevelBgm || isChangerClip)) {
                        continue;
                    }
                    // Sources are only added here; they leave the list when destroyed or when
                    // StopBgmReplacement clears it.
                    if (!_sceneThemeSources.Contains(src)) {
                        _sceneThemeSources.Add(src);
                    }
                }
            }
            catch (Exception ex) {
                // The whole scan shares one try, so an exception partway keeps the sources added
                // before it.
                LimbusCompanyLyrics.Log?.LogWarning("扫描场景音乐音源失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Mute and zero volume are applied even to a source that is not playing, so it stays
        /// silent if the game starts it later; only sources playing now are paused and tracked for
        /// UnPause.
        /// </summary>
        private void PauseGameTheme(AudioSource source) {
            if (source == null) {
                return;
            }
            // Saving only on first sight stops a second call from recording the already muted
            // state (true, 0) as the original.
            if (!_themeMuteState.ContainsKey(source)) {
                _themeMuteState[source] = new ThemeState {
                    Mute = source.mute,
                    Volume = source.volume
                };
            }
            source.mute = true;
            source.volume = 0f;
            if (source.isPlaying) {
                source.Pause();
                if (!_pausedThemes.Contains(source)) {
                    _pausedThemes.Add(source);
                }
            }
        }

        /// <summary>
        /// Matching is on the lower-cased extension; anything other than .ogg or .wav, including
        /// .mp3 or no extension, maps to MPEG.
        /// </summary>
        private static AudioType AudioTypeFor(string path) {
            switch (Path.GetExtension(path).ToLowerInvariant()) {
                case ".ogg":
                    return AudioType.OGGVORBIS;
                case ".wav":
                    return AudioType.WAV;
                default:
                    return AudioType.MPEG;
            }
        }

        /// <summary>
        /// Within 0.25 s of the last scan the cached array is returned unless force is set;
        /// otherwise it rebuilds a de-duplicated union of allThemes, four named theme fields and
        /// every child AudioSource, inactive ones included.
        /// </summary>
        private AudioSource[] GetGameMusicThemes(bool force = false) {
            if (!force && Time.unscaledTime < _nextMusicThemeScan) {
                return _musicThemesCache;
            }
            _nextMusicThemeScan = Time.unscaledTime + 0.25f;
            try {
                Type musicManagerType = Type.GetType("MusicManager, Assembly-CSharp");
                if (musicManagerType == null) {
                    // Each failure path stores and returns an empty array, so callers can iterate
                    // the result without a null check.
                    _musicThemesCache = Array.Empty<AudioSource>();
                    return _musicThemesCache;
                }
                PropertyInfo instanceProp = null;
                for (Type current = musicManagerType; current != null && instanceProp == null; current = current.BaseType) {
                    instanceProp = current.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                }
                object manager = instanceProp?.GetValue(null);
                // The scene-wide FindObjectOfType fallback has its own one-second deadline, so
                // even forced calls search the scene at most once per second.
                if (manager == null && Time.unscaledTime >= _nextManagerFind) {
                    _nextManagerFind = Time.unscaledTime + 1f;
                    manager = UnityEngine.Object.FindObjectOfType(musicManagerType);
                }
                if (manager == null) {
                    _musicThemesCache = Array.Empty<AudioSource>();
                    return _musicThemesCache;
                }
                FieldInfo allThemesField = musicManagerType.GetField("allThemes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                AudioSource[] all = allThemesField?.GetValue(manager) as AudioSource[];
                List<AudioSource> sources = new List<AudioSource>();
                if (all != null) {
                    foreach (AudioSource src in all) {
                        if (src != null && !sources.Contains(src)) {
                            sources.Add(src);
                        }
                    }
                }
                foreach (string name in new[] { "cleanTheme", "battleTheme", "bossTheme", "targetTheme" }) {
                    FieldInfo f = musicManagerType.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    AudioSource src = f?.GetValue(manager) as AudioSource;
                    if (src != null && !sources.Contains(src)) {
                        sources.Add(src);
                    }
                }
                if (manager is Component root) {
                    foreach (AudioSource src in root.GetComponentsInChildren<AudioSource>(true)) {
                        if (src != null && !sources.Contains(src)) {
                            sources.Add(src);
                        }
                    }
                }
                _musicThemesCache = sources.ToArray();
                return _musicThemesCache;
            }
            catch (Exception ex) {
                LimbusCompanyLyrics.Log?.LogWarning("读取关卡音乐失败: " + ex.Message);
                _musicThemesCache = Array.Empty<AudioSource>();
                return _musicThemesCache;
            }
        }

        /// <summary>
        /// Priority: the replacement source if it has a clip, then the player's source if playing,
        /// then the loudest playing MusicManager theme, then a louder scene theme, then
        /// FindLongLoopingMusicSource.
        /// </summary>
        private AudioSource GetVisualizerSource(LimbusCompanyLyricsSettings s) {
            if (s == null || !s.VisualizerEnabled) {
                return null;
            }
            if (BgmReplacing && _bgmSource != null && _bgmSource.clip != null) {
                return _bgmSource;
            }
            if (_player != null && _player.Source != null && _player.Source.isPlaying) {
                return _player.Source;
            }
            RefreshMusicChangerClips();
            RefreshCurrentLevelBgm();
            AudioSource best = null;
            // Starting at -1 lets a playing source at volume 0 still be chosen; the strict
            // comparison keeps the earlier source on a tie, e.g. a MusicManager theme at 0.8 beats
            // a scene theme at 0.8.
            float bestVol = -1f;
            foreach (AudioSource src in GetGameMusicThemes()) {
                if (src == null || !src.isPlaying || IsCyberGrindLoopClip(src.clip)) {
                    continue;
                }
                if (src.volume > bestVol) {
                    best = src;
                    bestVol = src.volume;
                }
            }
            RefreshSceneThemeSources();
            foreach (AudioSource src in _sceneThemeSources) {
                if (src == null || !src.isPlaying || IsCyberGrindLoopClip(src.clip)) {
                    continue;
                }
                if (src.volume > bestVol) {
                    best = src;
                    bestVol = src.volume;
                }
            }
            if (best == null) {
                best = FindLongLoopingMusicSource();
            }
            return best;
        }

        /// <summary>
        /// Case-insensitive substring test, so "Theme (Loop)" and "X Loop Instrumental" both count
        /// as loop variants and are excluded from music selection.
        /// </summary>
        private static bool IsCyberGrindLoopClip(AudioClip clip) {
            if (clip == null) {
                return false;
            }
            string n = clip.name ?? string.Empty;
            return n.IndexOf("(Loop", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("loop instrumental", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // OST 文件名可能用下划线 `_` 而不是空格（如 "Deal_With_The_Giant"），
        // 游戏 clip 名用空格。为了匹配做归一化：下划线 -> 空格、小写、压缩多余空白。
        private static string NormalizeBgmName(string name) {
            if (string.IsNullOrEmpty(name)) {
                return string.Empty;
            }
            string s = name.Replace('_', ' ').Trim().ToLowerInvariant();
            // 压缩连续空白
            while (s.Contains("  ")) {
                s = s.Replace("  ", " ");
            }
            return s;
        }

        // 惰性加载：扫描游戏 OST 目录里的所有文件名，建立归一化集合，
        // 用于把匹配到的音源判定为"正常 OST 播放的 BGM"。
        private void EnsureOstBgmNames() {
            // The loaded flag is set before reading, so a missing folder or failed read is not
            // retried and the set stays empty or partial for the session.
            if (_ostBgmNamesLoaded) {
                return;
            }
            _ostBgmNamesLoaded = true;
            _ostBgmNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                string dir = Path.Combine(PathsUtils.MusicPath, OstFolderName);
                if (!Directory.Exists(dir)) {
                    return;
                }
                foreach (string p in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
                    string ext = Path.GetExtension(p);
                    if (!ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
                        && !ext.Equals(".wav", StringComparison.OrdinalIgnoreCase)
                        && !ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    string n = Path.GetFileNameWithoutExtension(p);
                    // Only "(Loop" is checked here, not the "loop instrumental" form that
                    // IsCyberGrindLoopClip also rejects.
                    if (n.IndexOf("(Loop", StringComparison.OrdinalIgnoreCase) >= 0) {
                        continue; // 跳过 CyberGrind 的环路版本
                    }
                    _ostBgmNames.Add(NormalizeBgmName(n));
                }
                LimbusCompanyLyrics.Log?.LogInfo("关卡 BGM 白名单: " + _ostBgmNames.Count + " 项 (" + OstFolderName + ")");
            }
            catch (Exception ex) {
                LimbusCompanyLyrics.Log?.LogWarning("读取 " + OstFolderName + " 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: "Level 2-3" becomes "2-3"; the prefix is stripped before underscores are
        /// replaced, so "level_1-1" becomes "level 1-1" and keeps its prefix.
        /// </summary>
        private static string NormalizeSceneKey(string scene) {
            if (string.IsNullOrEmpty(scene)) {
                return string.Empty;
            }
            string s = scene.Trim().ToLowerInvariant();
            if (s.StartsWith("level ")) {
                s = s.Substring("level ".Length).Trim();
            }
            s = s.Replace('_', ' ');
            return s;
        }

        /// <summary>
        /// Loaded once from an embedded resource; on failure _levelBgmMap stays null, which
        /// RefreshCurrentLevelBgm treats as no entry for the level.
        /// </summary>
        private void EnsureLevelBgmMap() {
            if (_levelBgmMapLoaded) {
                return;
            }
            _levelBgmMapLoaded = true;
            try {
                using (Stream stream = typeof(LimbusCompanyLyrics).Assembly.GetManifestResourceStream("Jukebox.limbuscompany.level_bgm.json")) {
                    if (stream == null) {
                        return;
                    }
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                        JObject obj = JObject.Parse(reader.ReadToEnd());
                        _levelBgmMap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                        foreach (JProperty prop in obj.Properties()) {
                            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            // A value that is not an array yields an empty set, yet the key still
                            // exists and counts as mapped.
                            JArray arr = prop.Value as JArray;
                            if (arr != null) {
                                foreach (JToken t in arr) {
                                    string n = NormalizeBgmName(t.ToString());
                                    if (!string.IsNullOrEmpty(n)) {
                                        names.Add(n);
                                    }
                                }
                            }
                            // Keys pass through the same normalizer as scene names, so lookups
                            // match; two JSON keys that normalize alike leave the later one.
                            _levelBgmMap[NormalizeSceneKey(prop.Name)] = names;
                        }
                        LimbusCompanyLyrics.Log?.LogInfo("关卡 BGM 表: " + _levelBgmMap.Count + " 个关卡");
                    }
                }
            }
            catch (Exception ex) {
                LimbusCompanyLyrics.Log?.LogWarning("读取关卡 BGM 表失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds only when the normalized scene key changes, so repeated calls from the
        /// throttled scans neither rebuild nor log; an exception reading the scene counts as an
        /// empty key.
        /// </summary>
        private void RefreshCurrentLevelBgm() {
            string key;
            try {
                key = NormalizeSceneKey(SceneHelper.CurrentScene);
            }
            catch (Exception) {
                key = string.Empty;
            }
            if (key == _currentLevelKey) {
                return;
            }
            _currentLevelKey = key;
            EnsureLevelBgmMap();
            // A level mapped to an empty list still sets this true, which turns off the broad OST
            // test in FindLongLoopingMusicSource.
            _currentLevelHasMap = _levelBgmMap != null && _levelBgmMap.ContainsKey(key);
            if (_currentLevelHasMap) {
                // The set is copied, so the shared map entry is not tied to the current level's
                // set.
                _currentLevelBgmNames = new HashSet<string>(_levelBgmMap[key], StringComparer.OrdinalIgnoreCase);
            }
            else {
                _currentLevelBgmNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            LimbusCompanyLyrics.Log?.LogInfo("当前关卡 BGM 表: " + key + " (" + _currentLevelBgmNames.Count + " 项): "
                + string.Join(" | ", _currentLevelBgmNames));
        }

        /// <summary>
        /// Callers pass normalized, lower-cased names, so the substrings are lower-case; a null or
        /// empty name counts as an effect, so nameless clips are never taken as music.
        /// </summary>
        private static bool IsSfxLikeName(string name) {
            if (string.IsNullOrEmpty(name)) {
                return true;
            }
            return name.Contains("shopmusic") || name.Contains("gong") || name.Contains("doorbell")
                || name.Contains("noise") || name.Contains("guitar hit") || name.Contains("transition chord")
                || name.Contains("orchestra hit") || name.Contains("chimes") || name.Contains("hurtbreak");
        }

        private bool IsCurrentLevelBgmClip(AudioClip clip) {
            if (clip == null || IsCyberGrindLoopClip(clip)) {
                return false;
            }
            string n = NormalizeBgmName(clip.name);
            if (IsSfxLikeName(n)) {
                return false;
            }
            if (_currentLevelBgmNames != null && _currentLevelBgmNames.Contains(n)) {
                return true;
            }
            // fallback：标题中含当前场景编号（如 "2-3 ..."、"5-5b ..."）
            if (!string.IsNullOrEmpty(_currentLevelKey)
                && Regex.IsMatch(n, "(^|[^0-9a-z])" + Regex.Escape(_currentLevelKey) + "($|[^0-9a-z])")) {
                return true;
            }
            // IsOstBgmClip accepts any non-loop, non-effect name containing "intro", so such a
            // clip counts as current-level music even when the level list omits it.
            if (n.Contains("intro") && IsOstBgmClip(clip)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Broader than the level test: an intro name, a name from the OST folder, or a
        /// level-number pattern anywhere in the name, e.g. "1-6 x", "p-9(2) x", "4-s x" or "theme
        /// 7-2".
        /// </summary>
        private bool IsOstBgmClip(AudioClip clip) {
            if (clip == null || IsCyberGrindLoopClip(clip)) {
                return false;
            }
            string n = NormalizeBgmName(clip.name);
            if (IsSfxLikeName(n)) {
                return false;
            }
            if (n.Contains("intro")) {
                return true;
            }
            // The folder is read lazily, only once a clip gets past the cheaper intro test.
            EnsureOstBgmNames();
            // 直接命中 OST 文件名（考虑下划线/空格等价）
            if (_ostBgmNames != null && _ostBgmNames.Contains(n)) {
                return true;
            }
            // fallback 规则：标题以场景编号开头（如 "1-6 ..."、"p-9(2) ..."），
            // 且不是临时/transition/gong 等效果音 → 视为关卡自带主题 BGM
            return Regex.IsMatch(n, "(^|[^0-9a-z])([0-9]+-[0-9a-z]+|[0-9]+-[se]|p-[0-9]+)($|[^0-9a-z])");
        }

        /// <summary>
        /// Throttled to once per 0.5 s with no force option; clips accumulate in the HashSet and
        /// are not removed here, so a changer clip seen once stays matched.
        /// </summary>
        private void RefreshMusicChangerClips() {
            if (Time.unscaledTime < _nextMusicChangerScan) {
                return;
            }
            _nextMusicChangerScan = Time.unscaledTime + 0.5f;
            try {
                Type t = Type.GetType("MusicChanger, Assembly-CSharp");
                if (t == null) {
                    return;
                }
                FieldInfo fClean = t.GetField("clean", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo fBattle = t.GetField("battle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo fBoss = t.GetField("boss", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                UnityEngine.Object[] changers = UnityEngine.Object.FindObjectsOfType(t);
                List<string> names = new List<string>();
                foreach (object changer in changers) {
                    Component c = changer as Component;
                    if (c == null) {
                        continue;
                    }
                    foreach (FieldInfo f in new[] { fClean, fBattle, fBoss }) {
                        AudioClip clip = f?.GetValue(c) as AudioClip;
                        // Add returns true only for a clip not seen before, so the log snapshot
                        // lists just new clips; it logs when new clips appear and once more when a
                        // later scan finds none.
                        if (clip != null && _musicChangerClips.Add(clip)) {
                            names.Add(clip.name);
                        }
                    }
                }
                string snapshot = string.Join(" | ", names);
                if (snapshot != _musicChangerClipLog) {
                    _musicChangerClipLog = snapshot;
                    LimbusCompanyLyrics.Log?.LogInfo("MusicChanger BGM 数量: " + _musicChangerClips.Count + " (" + snapshot + ")");
                }
            }
            catch (Exception ex) {
                LimbusCompanyLyrics.Log?.LogWarning("读取 MusicChanger 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the cached source while it still plays; otherwise it scans at most once per
        /// second and returns null between scans.
        /// </summary>
        private AudioSource FindLongLoopingMusicSource() {
            // A destroyed cached source compares equal to null under Unity's equality, so it falls
            // through to a rescan.
            if (_cachedLoopMusic != null && _cachedLoopMusic.isPlaying) {
                return _cachedLoopMusic;
            }
            if (Time.unscaledTime < _nextLoopMusicScan) {
                return null;
            }
            _nextLoopMusicScan = Time.unscaledTime + 1f;
            AudioSource best = null;
            float bestScore = 0.05f;
            // 诊断：collect top candidates
            List<string> top = new List<string>();
            try {
                AudioSource[] all = UnityEngine.Object.FindObjectsOfType<AudioSource>();
                foreach (AudioSource src in all) {
                    if (src == null || !src.isPlaying || src.clip == null) {
                        continue;
                    }
                    if (src == _bgmSource || (_player != null && src == _player.Source)) {
                        continue;
                    }
                    float len = src.clip.length;
                    // Clips shorter than 4 seconds are skipped as likely effects before any name
                    // tests run.
                    if (len < 4f) {
                        continue;
                    }
                    bool isChanger = _musicChangerClips.Contains(src.clip);
                    bool isLevel = IsCurrentLevelBgmClip(src.clip);
                    // Once the current level has a map entry, even an empty one, only level-list
                    // and MusicChanger clips qualify; the OST test applies only to unmapped
                    // levels.
                    bool isOst = isLevel || isChanger
                        || (!_currentLevelHasMap && IsOstBgmClip(src.clip)); // fallback：关卡表未命中时保留 OST 名称判定
                    // Up to 16 playing long clips are recorded whether or not they qualify, and
                    // logged only when nothing is chosen.
                    if (top.Count < 16) {
                        top.Add(src.gameObject.name + "|clip=" + (src.clip?.name ?? "(null)") + "|len=" + len.ToString("0.0") + "|loop=" + src.loop + "|vol=" + src.volume.ToString("0.00") + "|play=" + src.isPlaying + "|bgm=" + isOst + "|level=" + isLevel + "|changer=" + isChanger);
                    }
                    if (!isOst) {
                        continue;
                    }
                    // 打分：当前关卡 BGM 清单命中 > MusicChanger BGM > OST 全局白名单 > 音量 + loop 奖励
                    string clipName = NormalizeBgmName(src.clip.name);
                    // Example: a level-list clip at volume 0.6 that loops scores 0.6 + 0.25 + 3 =
                    // 3.85; an OST-only clip at volume 0.04 that does not loop scores 0.04 and
                    // fails the 0.05 floor.
                    float score = src.volume + (src.loop ? 0.25f : 0f);
                    if (isLevel) {
                        score += 3f;
                    }
                    if (isChanger) {
                        score += 2f;
                    }
                    // 降分未知来源的环境/坦克拖尾音效
                    if (clipName.Contains("drone") || clipName.Contains("ambiance") || clipName.Contains("ambient")
                        || clipName.Contains("tension") || clipName.Contains("calm")) {
                        score -= 0.5f;
                    }
                    // The strict comparison keeps the first source on equal scores, and the
                    // initial 0.05 acts as a minimum score.
                    if (score > bestScore) {
                        bestScore = score;
                        best = src;
                    }
                }
                if (best == null && top.Count > 0) {
                    LimbusCompanyLyrics.Log?.LogInfo("BGM 候选(未选中): " + string.Join("; ", top));
                }
                else if (best != null) {
                    LimbusCompanyLyrics.Log?.LogInfo("BGM 候选: " + best.gameObject.name + "|clip=" + (best.clip?.name ?? "(null)") + "|len=" + best.clip.length.ToString("0.0") + "|loop=" + best.loop + "|vol=" + best.volume.ToString("0.00"));
                }
            }
            catch (Exception ex) {
                LimbusCompanyLyrics.Log?.LogWarning("扫描关卡 BGM 失败: " + ex.Message);
            }
            // A null result is cached too, so the next call waits for the one-second deadline
            // before scanning again.
            _cachedLoopMusic = best;
            return best;
        }

    }
}
