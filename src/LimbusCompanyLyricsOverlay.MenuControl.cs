/*
 * Runs an in-game menu for choosing and swapping level music, switching the lyrics and cover rows
 * on or off, rebinding shortcut keys and placing the cover row. HandleBgmPanelKeys polls the
 * toggle key. Opening rescans the music folder, filters tracks by category, shows the panel and
 * freezes player, camera and gun input through a registered game state. CloseBgmPanel undoes all
 * of this in a finally block. Every change writes straight into the shared
 * LimbusCompanyLyrics.Settings object and is then saved. UpdateBgmPanelStatus renders one status
 * line that matches whichever mode is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JukeboxCore.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Jukebox.LimbusCompany
{
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour
    {
        private Canvas _canvas;
        private TextMeshProUGUI _text;
        /// <summary>
        /// _pendingText, _shownText, _alpha, _targetAlpha and _typing are reset together in
        /// ToggleLyricsDisplay when lyrics are switched off, so no half-typed line or fade state
        /// survives.
        /// </summary>
        private string _pendingText;
        private string _shownText;
        private float _alpha;
        private float _targetAlpha;
        private bool _typing;

        private GameObject _bgmPanel;
        private TextMeshProUGUI _bgmStatus;
        /// <summary>
        /// Last string written to _bgmStatus; UpdateBgmPanelStatus reassigns font and text only
        /// when the new string differs, which keeps the half-second refresh cheap.
        /// </summary>
        private string _bgmLastStatusText;
        /// <summary>
        /// True from a successful open in ToggleBgmPanel until CloseBgmPanel; it gates Esc closing,
        /// the periodic refresh and full UI rebuilds, and it stays true during mouse adjust even
        /// though the panel is hidden.
        /// </summary>
        private bool _bgmPanelOpen;
        /// <summary>
        /// Index into _bgmTracks; ApplyBgmSourceFilter resets it to 0 and CycleBgmTrack keeps it in
        /// range by wrapping.
        /// </summary>
        private int _bgmIndex;
        /// <summary>
        /// Null selects the default bucket, meaning tracks that sit directly under the music root
        /// and not inside any category folder.
        /// </summary>
        private string _bgmSelectedCategory;
        private int _categoryPage;
        /// <summary>
        /// The add and delete category dialog state in these fields is cleared on every open.
        /// </summary>
        private bool _addingCategory;
        private bool _confirmDeleteCategory;
        private string _categoryPendingDelete;
        private TMP_InputField _categoryNameInput;
        private TextMeshProUGUI _categoryStatusText;
        // 快捷键改绑：按 1-8 选要改哪个
        private int _bgmRebindStage; // 0 普通 / 1 等待选动作 / 2 等待新按键
        /// <summary>
        /// The same 0-7 numbering is used by GetBinding and HandleRebindKey, so both switches must
        /// stay in step.
        /// </summary>
        private int _bgmRebindAction; // 正在改的动作（见 ActionNames）
        private int _bgmPage; // 0 音乐 / 1 歌词设置 / 2 显示 / 3 预设
        /// <summary>
        /// Scroll offset of the visible track list; reset on open and on category change.
        /// </summary>
        private int _bgmListOffset;
        private LimbusCompanyLocalization _settingsUi;

        // F5 菜单暂停：单例状态（游戏的 GameStateManager）+ 锁鼠标标准做法 + MENU 复用
        private bool _bgmPaused;
        /// <summary>
        /// Key under which the pause GameState is registered and popped; HandleBgmPanelKeys also
        /// checks it to detect a pause left active while the panel is closed.
        /// </summary>
        private const string BgmPauseStateKey = "lccb_f5_menu";

        // 曲绘位置调节：鼠标拖拽 / 键盘微调（百分比坐标）
        private GameObject _npRoot;
        private int _npAdjustTarget; // 0 关闭 / 1 曲绘调节
        private bool _npMouseAdjust; // F5 鼠标拖拽调节模式
        private GameObject _npAdjustHint;
        /// <summary>
        /// Handle of the ForceCursorLoop coroutine, kept so it is started only once per open and
        /// can be stopped in CloseBgmPanel.
        /// </summary>
        private Coroutine _cursorRoutine;
        /// <summary>
        /// Deadline in unscaled time, because the menu pauses the game, for the next periodic
        /// status refresh.
        /// </summary>
        private float _nextBgmPanelRefresh;

        /// <summary>
        /// Falls back to "zh" when Settings or Language is null, so Chinese is used unless the
        /// setting names another language; case is ignored.
        /// </summary>
        private static bool IsZh => string.Equals(
            LimbusCompanyLyrics.Settings?.Language ?? "zh", "zh",
            StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Positions are percentages clamped to -100..200, a wider range than keyboard nudges
        /// allow, so the cover can be dragged partly off screen; for example x = 250 is stored as
        /// 200. With save false only memory changes, which lets a drag update every frame and
        /// persist once.
        /// </summary>
        internal void SetNowPlayingAnchorPercent(float x, float y, bool save)
        {
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null) return;
            settings.CoverPosX = Mathf.Clamp(x, -100f, 200f);
            settings.CoverPosY = Mathf.Clamp(y, -100f, 200f);
            if (save)
            {
                LimbusCompanyLyrics.SaveAllSettings();
                UpdateBgmPanelStatus();
            }
        }

        internal void SaveNowPlayingSettings()
        {
            LimbusCompanyLyrics.SaveAllSettings();
            UpdateBgmPanelStatus();
        }

        /// <summary>
        /// Only the sign of the wheel value matters: each nonzero step changes size by 2 within
        /// 10-120, so 119 scrolled up becomes 120. The zero check skips frames with no wheel
        /// movement so nothing is saved needlessly.
        /// </summary>
        internal void ScrollNowPlayingSize(float scroll)
        {
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null || Mathf.Approximately(scroll, 0f)) return;
            settings.CoverSize = Mathf.Clamp(settings.CoverSize + (scroll > 0f ? 2f : -2f), 10f, 120f);
            LimbusCompanyLyrics.SaveAllSettings();
            UpdateNpSizeUi();
            UpdateBgmPanelStatus();
        }

        /// <summary>
        /// Works only while the menu is open; it hides the panel but leaves _bgmPanelOpen set, so
        /// the game stays paused and the cursor stays free during the drag.
        /// </summary>
        private void EnterNowPlayingMouseAdjust()
        {
            if (!_bgmPanelOpen || _bgmPanel == null) return;
            _npMouseAdjust = true;
            _bgmPanel.SetActive(false);
            BuildNowPlayingAdjustHint();
        }

        /// <summary>
        /// Built at most once, because the null check on _npAdjustHint prevents duplicates. Esc
        /// still reaches CloseBgmPanel through HandleBgmPanelKeys, because _bgmPanelOpen stays
        /// true, and that path also removes the hint and saves.
        /// </summary>
        private void BuildNowPlayingAdjustHint()
        {
            if (_npAdjustHint != null || _canvas == null) return;
            RectTransform root = _canvas.GetComponent<RectTransform>();
            RectTransform panel = CreateUiObject("NowPlayingAdjustHint", root,
                new Vector2(-700f, 480f), new Vector2(520f, 82f));
            var bg = panel.gameObject.AddComponent<Image>();
            bg.color = new Color(0.02f, 0.02f, 0.03f, 0.95f);
            bg.raycastTarget = true;
            var outline = panel.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.776f, 0.635f, 0.29f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            CreateUiLabel(panel,
                IsZh ? "拖动曲绘行移动 · 滚轮缩放 · Esc 完成" : "Drag the cover row · scroll to resize · Esc to finish",
                new Vector2(-55f, 16f), new Vector2(380f, 30f), 14f,
                TextAlignmentOptions.Center, false);
            CreateUiButton(panel, IsZh ? "完成" : "DONE",
                new Vector2(200f, -17f), new Vector2(110f, 30f),
                () => ExitNowPlayingMouseAdjust(), 14f);
            _npAdjustHint = panel.gameObject;
        }

        private void CleanupNowPlayingAdjustHint()
        {
            if (_npAdjustHint == null) return;
            // Deactivating first hides the hint at once, because Destroy only takes effect at the
            // end of the frame.
            _npAdjustHint.SetActive(false);
            Destroy(_npAdjustHint);
            _npAdjustHint = null;
        }

        /// <summary>
        /// The guard makes a second call harmless; after saving it closes the whole menu, which
        /// also resumes game input.
        /// </summary>
        private void ExitNowPlayingMouseAdjust()
        {
            if (!_npMouseAdjust) return;
            _npMouseAdjust = false;
            CleanupNowPlayingAdjustHint();
            LimbusCompanyLyrics.SaveAllSettings();
            // 退出后关闭 F5 菜单
            CloseBgmPanel();
        }

        /// <summary>
        /// dy is subtracted, so positive dy lowers CoverPosY. Both axes are clamped to 0..100, so X
        /// = 99 with dx = 3 gives 100.
        /// </summary>
        private void NudgeNowPlaying(int dx, int dy)
        {
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null) return;
            settings.CoverPosX = Mathf.Clamp(settings.CoverPosX + dx, 0f, 100f);
            settings.CoverPosY = Mathf.Clamp(settings.CoverPosY - dy, 0f, 100f);
            LimbusCompanyLyrics.SaveAllSettings();
            UpdateBgmPanelStatus();
        }

        /// <summary>
        /// Uses the same 10-120 size range as the wheel and the keyboard keys.
        /// </summary>
        private void ResizeNowPlayingCover(float delta)
        {
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null) return;
            settings.CoverSize = Mathf.Clamp(settings.CoverSize + delta, 10f, 120f);
            LimbusCompanyLyrics.SaveAllSettings();
            UpdateBgmPanelStatus();
        }

        /// <summary>
        /// Restores position 2, 90 and size 32, then rebuilds the whole panel, not just the status
        /// line, so every control shows the new values.
        /// </summary>
        private void ResetNowPlayingPosition()
        {
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null) return;
            settings.CoverPosX = 2f;
            settings.CoverPosY = 90f;
            settings.CoverSize = 32f;
            LimbusCompanyLyrics.SaveAllSettings();
            RebuildBgmPanelUi();
        }

        /// <summary>
        /// Jumps straight to stage 2, because the action is already chosen by the caller.
        /// </summary>
        private void BeginMouseRebind(int action)
        {
            _bgmRebindAction = action;
            _bgmRebindStage = 2;
            UpdateBgmPanelStatus();
        }
        /// <summary>
        /// An empty or unparseable setting yields the default key, and every action other than 0-6,
        /// including 7, resolves to the language key.
        /// </summary>
        private static Key GetBinding(int action, LimbusCompanyLyricsSettings s)
        {
            switch (action)
            {
                case 0: return ParseKey(s?.BgmKeyToggle, Key.F5);
                case 1: return ParseKey(s?.BgmKeyPrev, Key.LeftBracket);
                case 2: return ParseKey(s?.BgmKeyNext, Key.RightBracket);
                case 3: return ParseKey(s?.BgmKeyReplace, Key.Enter);
                case 4: return ParseKey(s?.BgmKeyRestore, Key.Backspace);
                case 5: return ParseKey(s?.BgmKeyLyrics, Key.L);
                case 6: return ParseKey(s?.BgmKeyNowPlaying, Key.N);
                default: return ParseKey(s?.BgmKeyLanguage, Key.G);
            }
        }

        /// <summary>
        /// The toggle key is handled first and returns. When the panel is closed but a pause is
        /// still flagged or the pause state is still active, the key resumes input instead of
        /// opening. Any error while querying GameStateManager counts as not active.
        /// </summary>
        private void HandleBgmPanelKeys()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;

            Key menu = ParseKey(settings?.BgmKeyToggle, Key.F5);
            if (Pressed(keyboard, menu))
            {
                if (_bgmPanelOpen) CloseBgmPanel();
                else
                {
                    bool stateActive = false;
                    try
                    {
                        stateActive = GameStateManager.Instance != null &&
                                      GameStateManager.Instance.IsStateActive(BgmPauseStateKey);
                    }
                    catch (Exception) { }

                    if (_bgmPaused || stateActive)
                    {
                        LimbusCompanyLyrics.Log?.LogWarning("F5：恢复正常游戏输入。");
                        ResumeFromBgmMenu(true);
                    }
                    else if (CanOpenBgmMenu()) ToggleBgmPanel();
                }
                return;
            }
            // Closes only an open panel; this includes mouse adjust mode, where the panel is
            // hidden but still counted as open.
            if (_bgmPanelOpen && keyboard.escapeKey.wasPressedThisFrame) CloseBgmPanel();
        }

        /// <summary>
        /// Three independent checks, each with its own guard: the helper's scene name, an
        /// EndlessGrid instance, or an active scene name that contains "Endless" in any case.
        /// </summary>
        private static bool IsCyberGrindScene()
        {
            try { if (SceneHelper.CurrentScene == "Endless") return true; } catch (Exception) { }
            try { if (MonoSingleton<EndlessGrid>.Instance != null) return true; } catch (Exception) { }
            string scene = SceneManager.GetActiveScene().name;
            if (!string.IsNullOrEmpty(scene) && scene.IndexOf("Endless", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Accepts the Endless scene and the listed level, tutorial and intermission names; any
        /// exception gives false.
        /// </summary>
        private static bool IsInPlayableLevel()
        {
            try
            {
                if (IsCyberGrindScene()) return true;
                string scene = SceneHelper.CurrentScene;
                if (string.IsNullOrEmpty(scene)) return false;
                if (scene.StartsWith("Level ", StringComparison.OrdinalIgnoreCase)) return true;
                if (scene.Equals("Tutorial", StringComparison.OrdinalIgnoreCase)) return true;
                if (scene.Equals("uk_construct", StringComparison.OrdinalIgnoreCase)) return true;
                if (scene.StartsWith("Intermission", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Refuses in the Endless scene, the main menu or bootstrap, when no player instance
        /// exists, or when OptionsManager already reports a pause, so the menu never stacks on
        /// another pause.
        /// </summary>
        private static bool CanOpenBgmMenu()
        {
            try
            {
                if (IsCyberGrindScene()) return false; // 赛博格斗中不打开，避免冲突
                string scene = SceneHelper.CurrentScene;
                if (scene == "Main Menu" || scene == "Bootstrap") return false;
                if (MonoSingleton<NewMovement>.Instance == null) return false;
                return MonoSingleton<OptionsManager>.Instance == null || !MonoSingleton<OptionsManager>.Instance.paused;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Player, camera and gun are disabled first, then the state is registered with the panel,
        /// and only then is _bgmPaused set. If any step throws, the three components are re-enabled
        /// and only the cursor is freed, leaving _bgmPaused false.
        /// </summary>
        private void PauseForBgmMenu()
        {
            if (_bgmPaused) return;
            try
            {
                if (MonoSingleton<NewMovement>.Instance != null)
                    MonoSingleton<NewMovement>.Instance.enabled = false;
                if (MonoSingleton<CameraController>.Instance != null)
                    MonoSingleton<CameraController>.Instance.activated = false;
                if (MonoSingleton<GunControl>.Instance != null)
                    MonoSingleton<GunControl>.Instance.activated = false;

                // The registered state frees the cursor while locking camera and player input,
                // with the panel as its object.
                GameStateManager.Instance.RegisterState(new GameState(
                    BgmPauseStateKey, new GameObject[] { _bgmPanel })
                {
                    cursorLock = LockMode.Unlock,
                    cameraInputLock = LockMode.Lock,
                    playerInputLock = LockMode.Lock
                });

                if (MonoSingleton<OptionsManager>.Instance != null)
                    MonoSingleton<OptionsManager>.Instance.paused = true;
                _bgmPaused = true;
                ForceCursorForMenu();
                LimbusCompanyLyrics.Log?.LogInfo("F5 菜单已暂停游戏输入。");
            }
            catch (Exception e)
            {
                LimbusCompanyLyrics.Log?.LogWarning("F5 菜单暂停失败，仅解锁鼠标: " + e.Message);
                if (MonoSingleton<NewMovement>.Instance != null)
                    MonoSingleton<NewMovement>.Instance.enabled = true;
                if (MonoSingleton<CameraController>.Instance != null)
                    MonoSingleton<CameraController>.Instance.activated = true;
                if (MonoSingleton<GunControl>.Instance != null)
                    MonoSingleton<GunControl>.Instance.activated = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// force lets CloseBgmPanel and the toggle-key recovery pop the state even when _bgmPaused
        /// is false. Time.timeScale is rebuilt only when the controller's own scale is positive,
        /// for example 1 × 0.5 gives 0.5. _bgmPaused is cleared even after an exception, so the
        /// next open can pause again.
        /// </summary>
        private void ResumeFromBgmMenu(bool force = false)
        {
            if (!_bgmPaused && !force) return;
            try
            {
                if (GameStateManager.Instance != null)
                    GameStateManager.Instance.PopState(BgmPauseStateKey);

                if (MonoSingleton<OptionsManager>.Instance != null)
                    MonoSingleton<OptionsManager>.Instance.paused = false;
                TimeController tc = MonoSingleton<TimeController>.Instance;
                if (tc != null && tc.timeScale > 0f)
                    Time.timeScale = tc.timeScale * tc.timeScaleModifier;
                if (MonoSingleton<CameraController>.Instance != null)
                    MonoSingleton<CameraController>.Instance.activated = true;
                if (MonoSingleton<NewMovement>.Instance != null)
                    MonoSingleton<NewMovement>.Instance.enabled = true;
                if (MonoSingleton<GunControl>.Instance != null)
                    MonoSingleton<GunControl>.Instance.activated = true;
            }
            catch (Exception e)
            {
                LimbusCompanyLyrics.Log?.LogWarning("F5 菜单恢复游戏失败: " + e.Message);
            }
            if (_bgmPaused)
                LimbusCompanyLyrics.Log?.LogInfo("F5 菜单已恢复游戏输入。");
            _bgmPaused = false;
        }

        /// <summary>
        /// Flips between exactly "zh" and "en", based on IsZh.
        /// </summary>
        private void ToggleLanguageFromKey()
        {
            LimbusCompanyLyrics.SetLanguage(IsZh ? "en" : "zh");
            RefreshBgmUiForChange();
        }

        /// <summary>
        /// Key.None means unbound and never counts as pressed; a null KeyControl from the indexer
        /// is also treated as not pressed.
        /// </summary>
        private static bool Pressed(Keyboard keyboard, Key key)
        {
            if (key == Key.None) return false;
            KeyControl control = keyboard[key];
            return control != null && control.wasPressedThisFrame;
        }

        /// <summary>
        /// Matches the enum name case-insensitively and rejects "None", so "f5" gives Key.F5 while
        /// "", "None" or an unknown name gives the fallback.
        /// </summary>
        private static Key ParseKey(string name, Key fallback)
        {
            if (!string.IsNullOrEmpty(name) && Enum.TryParse(name, true, out Key key) && key != Key.None)
                return key;
            return fallback;
        }

        /// <summary>
        /// Short labels for brackets, arrows and a few named keys; any other key shows its enum
        /// name.
        /// </summary>
        private static string KeyLabel(Key key)
        {
            switch (key)
            {
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Backspace: return "Backspace";
                case Key.Enter: return "Enter";
                case Key.Escape: return "Esc";
                case Key.LeftArrow: return "<-";
                case Key.RightArrow: return "->";
                case Key.UpArrow: return "^";
                case Key.DownArrow: return "v";
                case Key.None: return "-";
                default: return key.ToString();
            }
        }
        // 设置菜单的改键：第 1 步按一个动作对应的数字键，第 2 步再按新的按键
        private void HandleRebindChoice(Keyboard keyboard, LimbusCompanyLyricsSettings settings)
        {
            // Esc drops back to stage 0 without choosing an action.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                _bgmRebindStage = 0;
                RefreshBgmUiForChange();
                return;
            }
            // The position of the pressed key in DigitKeys becomes the action number, and the
            // first pressed entry in array order wins.
            for (int i = 0; i < DigitKeys.Length; i++)
            {
                if (keyboard[DigitKeys[i]].wasPressedThisFrame)
                {
                    _bgmRebindAction = i;
                    _bgmRebindStage = 2;
                    RefreshBgmUiForChange();
                    return;
                }
            }
        }

        // 设置菜单的改键：第 2 步按新按键
        private void HandleRebindKey(Keyboard keyboard, LimbusCompanyLyricsSettings settings)
        {
            // Because Esc cancels here before the key scan, Esc itself can never be stored as a
            // binding.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                _bgmRebindStage = 0;
                _bgmRebindAction = 0;
                RefreshBgmUiForChange();
                return;
            }
            // Takes the first pressed key in allKeys order and stores its Key enum name, which
            // ParseKey reads back. With null settings nothing is stored, but the stage still
            // resets.
            foreach (KeyControl control in keyboard.allKeys)
            {
                if (control == null || control.keyCode == Key.None) continue;
                if (!control.wasPressedThisFrame) continue;
                if (settings != null)
                {
                    string value = control.keyCode.ToString();
                    switch (_bgmRebindAction)
                    {
                        case 0: settings.BgmKeyToggle = value; break;
                        case 1: settings.BgmKeyPrev = value; break;
                        case 2: settings.BgmKeyNext = value; break;
                        case 3: settings.BgmKeyReplace = value; break;
                        case 4: settings.BgmKeyRestore = value; break;
                        case 5: settings.BgmKeyLyrics = value; break;
                        case 6: settings.BgmKeyNowPlaying = value; break;
                        case 7: settings.BgmKeyLanguage = value; break;
                    }
                    LimbusCompanyLyrics.SaveAllSettings();
                }
                _bgmRebindStage = 0;
                _bgmRebindAction = 0;
                RefreshBgmUiForChange();
                return;
            }
        }

        private void ToggleLyricsDisplay()
        {
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null) return;
            settings.Enabled = !settings.Enabled;
            LimbusCompanyLyrics.SaveAllSettings();
            // Switching off clears fade and typing state, hides the ghosts and blanks the text, so
            // nothing of the current line remains on screen.
            if (!settings.Enabled)
            {
                _alpha = 0f;
                _targetAlpha = 0f;
                _typing = false;
                _pendingText = null;
                _shownText = null;
                HideGhosts();
                if (_text != null) _text.text = string.Empty;
            }
            RefreshBgmUiForChange();
        }

        private void ToggleNowPlaying()
        {
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings == null) return;
            settings.NowPlayingEnabled = !settings.NowPlayingEnabled;
            LimbusCompanyLyrics.SaveAllSettings();
            RefreshBgmUiForChange();
        }

        /// <summary>
        /// Esc or P ends adjusting and saves. Arrows move by 1 percent, or 0.25 while left Shift is
        /// held. Up gives positive dy, which is subtracted from Y, so Y = 50 with Shift+Up becomes
        /// 49.75. Only fresh presses count, and right beats left or down beats up when pressed in
        /// the same frame.
        /// </summary>
        private void HandleNowPlayingAdjust(Keyboard keyboard, LimbusCompanyLyricsSettings settings)
        {
            if (keyboard.escapeKey.wasPressedThisFrame || keyboard.pKey.wasPressedThisFrame)
            {
                _npAdjustTarget = 0;
                LimbusCompanyLyrics.SaveAllSettings();
                RefreshBgmUiForChange();
                return;
            }

            const float step = 1f;
            float mul = keyboard.leftShiftKey.isPressed ? 0.25f : 1f;
            float dx = 0f, dy = 0f;
            if (keyboard.leftArrowKey.wasPressedThisFrame) dx = -step * mul;
            if (keyboard.rightArrowKey.wasPressedThisFrame) dx = step * mul;
            if (keyboard.upArrowKey.wasPressedThisFrame) dy = step * mul;
            if (keyboard.downArrowKey.wasPressedThisFrame) dy = -step * mul;

            if (settings != null && (dx != 0f || dy != 0f))
            {
                settings.CoverPosX = Mathf.Clamp(settings.CoverPosX + dx, 0f, 100f);
                settings.CoverPosY = Mathf.Clamp(settings.CoverPosY - dy, 0f, 100f);
                LimbusCompanyLyrics.SaveAllSettings();
                UpdateBgmPanelStatus();
            }

            if (settings == null) return;
            float sizeDelta = 0f;
            // Minus and equals, or the numpad keys, change size by 2 within 10-120; plus wins when
            // both are pressed in one frame.
            if (keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame) sizeDelta = -2f;
            if (keyboard.equalsKey.wasPressedThisFrame || keyboard.numpadPlusKey.wasPressedThisFrame) sizeDelta = 2f;
            if (sizeDelta != 0f)
            {
                settings.CoverSize = Mathf.Clamp(settings.CoverSize + sizeDelta, 10f, 120f);
                LimbusCompanyLyrics.SaveAllSettings();
                UpdateNpSizeUi();
                UpdateBgmPanelStatus();
            }
        }

        private void RefreshBgmPanelTextIfOpen()
        {
            // Throttles status rebuilds to at most one every 0.5 seconds of unscaled time while
            // the panel is open.
            if (!_bgmPanelOpen || Time.unscaledTime < _nextBgmPanelRefresh) return;
            _nextBgmPanelRefresh = Time.unscaledTime + 0.5f;
            UpdateBgmPanelStatus();
        }

        /// <summary>
        /// Builds the panel lazily and closes it if it is already open. Otherwise it resets page,
        /// scroll and category dialog state, and rescans tracks on every open so new files appear.
        /// The order is: event system, cursor loop, panel activation, cover root to front, rebuild,
        /// then pause last.
        /// </summary>
        private void ToggleBgmPanel()
        {
            if (_bgmPanel == null)
                BuildBgmPanel();

            if (_bgmPanelOpen)
            {
                CloseBgmPanel();
                return;
            }

            if (!CanOpenBgmMenu()) return;
            _bgmPanelOpen = true;
            _bgmPage = 0;
            _bgmListOffset = 0;
            _addingCategory = false;
            _confirmDeleteCategory = false;
            _categoryPendingDelete = null;
            _categoryNameInput = null;
            _categoryStatusText = null;
            RefreshBgmTracks();
            // 建临时 EventSystem，菜单按钮才能在暂停时点
            EnsureMouseEventSystem();
            if (_cursorRoutine == null) _cursorRoutine = StartCoroutine(ForceCursorLoop());
            // 必须同步激活：冻结前不再有 Update 轮询能把面板拉起来
            if (_bgmPanel != null) _bgmPanel.SetActive(true);
            // Moves the cover root to the end of its parent's children, so it draws above earlier
            // siblings while the menu is shown.
            if (_npRoot != null) _npRoot.transform.SetAsLastSibling();
            RebuildBgmPanelUi();
            // 已在生效中就别重复进状态栈
            PauseForBgmMenu();
        }

        private void CloseBgmPanel()
        {
            // Captured before the flags are cleared, because an active rebind or cover adjust may
            // have changed settings that still need saving.
            bool shouldSaveMenuState = _bgmRebindStage != 0 || _npAdjustTarget != 0
                                       || _npMouseAdjust;
            _bgmPanelOpen = false;
            _bgmRebindStage = 0;
            _npAdjustTarget = 0;
            _npMouseAdjust = false;
            // The finally block ensures input is resumed and the temporary event system is removed
            // even if hiding the panel throws.
            try
            {
                CleanupNowPlayingAdjustHint();
                _settingsUi?.CloseStandalone();
                if (_bgmPanel != null) _bgmPanel.SetActive(false);
                if (_cursorRoutine != null)
                {
                    StopCoroutine(_cursorRoutine);
                    _cursorRoutine = null;
                }
            }
            finally
            {
                ResumeFromBgmMenu(true);
                DestroyTempEventSystem();
                if (shouldSaveMenuState) LimbusCompanyLyrics.SaveAllSettings();
            }
        }

        /// <summary>
        /// Recursively lists .mp3, .ogg and .wav files and stores paths relative to the root by
        /// dropping the root plus one separator; root C:\M and file C:\M\Pop\a.mp3 give Pop\a.mp3.
        /// On an error the files already collected are kept, then sorted case-insensitively.
        /// </summary>
        private void RefreshBgmTracks()
        {
            List<string> list = new List<string>();
            try
            {
                string root = PathsUtils.MusicPath;
                if (Directory.Exists(root))
                {
                    foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext != ".mp3" && ext != ".ogg" && ext != ".wav") continue;
                        list.Add(file.Substring(root.Length + 1));
                    }
                }
            }
            catch (Exception e)
            {
                LimbusCompanyLyrics.Log?.LogWarning("读取 Cybergrind/Music 失败: " + e.Message);
            }

            list.Sort(StringComparer.OrdinalIgnoreCase);
            _bgmAllTracks = list.ToArray();
            LimbusCompanySongCategories.Refresh();

            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            // A selected category that vanished after the refresh is dropped, and the saved
            // track's category is used instead; null means the default bucket.
            if (!string.IsNullOrEmpty(_bgmSelectedCategory) && !IsKnownCategory(_bgmSelectedCategory))
                _bgmSelectedCategory = null;
            if (string.IsNullOrEmpty(_bgmSelectedCategory))
                _bgmSelectedCategory = CategoryOf(settings?.BgmTrack);
            ApplyBgmSourceFilter();

            // 当前类别为空时，改选第一首曲目所在的类别。
            if (_bgmTracks.Length == 0 && _bgmAllTracks.Length != 0)
            {
                _bgmSelectedCategory = CategoryOf(_bgmAllTracks[0]);
                ApplyBgmSourceFilter();
            }
        }

        /// <summary>
        /// An empty category counts as known, because it stands for the default bucket.
        /// </summary>
        private static bool IsKnownCategory(string category)
        {
            if (string.IsNullOrEmpty(category)) return true;
            foreach (string known in LimbusCompanySongCategories.Categories)
                if (string.Equals(known, category, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // 曲目相对路径所属的类别文件夹名；直接放在 Music 下的返回 null
        private static string CategoryOf(string relativePath)
        {
            // When several categories prefix the path the longest wins, so with categories A and
            // A\B the path A\B\x.mp3 belongs to A\B.
            if (string.IsNullOrEmpty(relativePath)) return null;
            // 优先最长匹配
            string best = null;
            foreach (string c in LimbusCompanySongCategories.Categories)
            {
                if (!IsUnderCategory(relativePath, c)) continue;
                if (best == null || c.Length > best.Length) best = c;
            }
            return best;
        }

        private static bool IsUnderCategory(string relativePath, string category)
        {
            // Requiring a separator after the name keeps Pop from matching Popular\x.mp3; both
            // slash styles are accepted.
            return relativePath.StartsWith(category + "\\", StringComparison.OrdinalIgnoreCase)
                || relativePath.StartsWith(category + "/", StringComparison.OrdinalIgnoreCase);
        }

        private void ApplyBgmSourceFilter()
        {
            List<string> list = new List<string>();
            foreach (string track in _bgmAllTracks)
            {
                string cat = CategoryOf(track);
                if (string.IsNullOrEmpty(_bgmSelectedCategory))
                {
                    if (cat == null) list.Add(track); // 「默认」= 根目录下未归类项目
                }
                else if (cat != null &&
                         string.Equals(cat, _bgmSelectedCategory, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(track);
                }
            }
            // The index starts at 0 and moves to the saved track only when that exact string is in
            // the filtered list.
            _bgmTracks = list.ToArray();
            _bgmIndex = 0;
            if (_bgmTracks.Length == 0) return;

            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            int selected = settings != null ? Array.IndexOf(_bgmTracks, settings.BgmTrack) : -1;
            if (selected >= 0) _bgmIndex = selected;
        }

        private void SelectBgmCategory(string category)
        {
            // An empty name maps to null, the default bucket, and the list scroll and category
            // page restart at 0.
            _bgmSelectedCategory = string.IsNullOrEmpty(category) ? null : category;
            ApplyBgmSourceFilter();
            _bgmListOffset = 0;
            _categoryPage = 0;
            RebuildBgmPanelUi();
        }

        private void CycleBgmTrack(int delta)
        {
            if (_bgmTracks.Length == 0) return;
            // Wraps in both directions: with 5 tracks, index 0 and delta -1 gives (0 - 1 + 5) % 5
            // = 4. The choice is stored in settings but not saved here.
            _bgmIndex = (_bgmIndex + delta + _bgmTracks.Length) % _bgmTracks.Length;
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings != null) settings.BgmTrack = _bgmTracks[_bgmIndex];
            RefreshBgmUiForChange();
        }

        /// <summary>
        /// Saves the choice as the remembered track before starting the replacement.
        /// </summary>
        private void ApplySelectedBgmTrack()
        {
            if (_bgmTracks.Length == 0) return;
            string track = _bgmTracks[_bgmIndex];
            LimbusCompanyLyrics.Log?.LogInfo("点击取代关卡 BGM: " + track);
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            if (settings != null)
            {
                settings.BgmTrack = track; // 记住上次选择
                LimbusCompanyLyrics.SaveAllSettings();
            }
            StartBgmReplacement(track);
            RefreshBgmUiForChange();
        }

        private void RefreshBgmUiForChange()
        {
            // A visible panel gets a full rebuild; otherwise only the status line is refreshed.
            if (_bgmPanelOpen && _bgmPanel != null) RebuildBgmPanelUi();
            else UpdateBgmPanelStatus();
        }

        private void UpdateBgmPanelStatus()
        {
            if (_bgmStatus == null) return;
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            bool zh = IsZh;
            string text;
            // Modes are checked in priority order: waiting for a key, choosing an action, cover
            // adjust, then the normal track line. Lyrics show ON when settings are null, and the
            // index is clamped before it is used.
            if (_bgmRebindStage == 2)
            {
                text = (zh ? "请按下新的按键：" : "Press a new key: ")
                       + ActionName(_bgmRebindAction, zh)
                       + (zh ? "   [Esc] 取消" : "   [Esc] cancel");
            }
            else if (_bgmRebindStage == 1)
            {
                text = zh
                    ? "按 1-8 选择要改的按键（1 开关 / 2 上一首 / 3 下一首 / 4 取代 / 5 归还 / 6 歌词 / 7 曲绘 / 8 语言）"
                    : "Press 1-8 to choose a binding (1 toggle / 2 prev / 3 next / 4 replace / 5 restore / 6 lyrics / 7 cover / 8 language)";
            }
            else if (_npAdjustTarget != 0)
            {
                string prompt = zh ? "调整曲绘行" : "Adjusting the cover row";
                string help = zh ? "：方向键移动，Shift 微调，[-]/[+] 缩放，P/Esc 完成"
                    : ": arrows move, Shift = fine, [-]/[+] resize, P/Esc done";
                text = prompt + help
                       + string.Format("   x={0:F0}%  y={1:F0}%  size={2:F0}", settings?.CoverPosX, settings?.CoverPosY, settings?.CoverSize);
            }
            else
            {
                string track = _bgmTracks.Length == 0 ? "-" : ShortName(_bgmTracks[Mathf.Clamp(_bgmIndex, 0, _bgmTracks.Length - 1)]);
                text = (zh ? "选中：" : "Track: ") + track
                       + "   |   " + BgmStatusText(zh)
                       + "   |   " + (zh ? "歌词" : "Lyrics") + ": " + (settings == null || settings.Enabled ? "ON" : "OFF")
                       + "   |   " + (zh ? "曲绘" : "Cover") + ": " + ((settings?.NowPlayingEnabled) == true ? "ON" : "OFF");
            }
            if (text != _bgmLastStatusText)
            {
                _bgmLastStatusText = text;
                _bgmStatus.font = LimbusCompanyFonts.MenuFont(text);
                _bgmStatus.text = text;
            }
        }
    }
}
