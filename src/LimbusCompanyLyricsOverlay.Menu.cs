/*
 * Builds the menu's shell and handles its input. BuildBgmPanel needs the overlay canvas from
 * BuildUi and leaves the panel hidden, while CreateUiObject and CreateUiLabel are the shared
 * builders for every control. While the menu is open, the class may supply its own EventSystem and
 * a per-frame cursor unlock. HandleBgmKeys is called once per frame from Update and decides which
 * single mode handles that frame's keys.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Jukebox.LimbusCompany
{
    // F5 菜单：面板外框、通用控件、临时 EventSystem、鼠标与热键。
    public partial class LimbusCompanyLyricsOverlay : MonoBehaviour
    {
        /// <summary>
        /// Only the EventSystem this class created; null when the scene already had one.
        /// </summary>
        private EventSystem _tempEventSystem;

        /// <summary>
        /// A full-screen dim background that takes clicks, holding the 1220x820 body that
        /// RebuildBgmPanelUi fills. Built inactive on the overlay canvas.
        /// </summary>
        private void BuildBgmPanel()
        {
            // Nothing is built before BuildUi has made the canvas, and the panel is only built
            // once.
            if (_bgmPanel != null || _canvas == null)
                return;
            RectTransform dim = CreateUiObject("LimbusBgmPanel", _canvas.GetComponent<RectTransform>(), Vector2.zero, Vector2.zero);
            dim.anchorMin = Vector2.zero;
            dim.anchorMax = Vector2.one;
            Image dimImage = dim.gameObject.AddComponent<Image>();
            dimImage.color = new Color(0f, 0f, 0f, 0.6f);
            // The dim layer takes raycasts, so clicks beside the body stop here instead of
            // reaching UI underneath.
            dimImage.raycastTarget = true;
            _bgmPanelRect = CreateUiObject("BgmPanelBody", dim, Vector2.zero, new Vector2(1220f, 820f));
            Image body = _bgmPanelRect.gameObject.AddComponent<Image>();
            body.color = new Color(0.04f, 0.04f, 0.05f, 0.97f);
            Outline outline = _bgmPanelRect.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.776f, 0.635f, 0.29f, 0.9f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            // _bgmPanel is the dim root, so showing or hiding it takes the body along.
            _bgmPanel = dim.gameObject;
            _bgmPanel.SetActive(false);
        }

        /// <summary>A RectTransform centred on its parent at that position and size.</summary>
        private static RectTransform CreateUiObject(string name, RectTransform parent, Vector2 position, Vector2 size)
        {
            // Anchors and pivot are all at the centre, so position is an offset from the parent's
            // centre and sizeDelta is the full size: (0, -300) with (400, 60) gives a 400x60 rect
            // 300 units below centre. SetParent with false keeps these local values. Callers that
            // need stretching reset the anchors afterwards.
            GameObject go = new(name, typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>A label styled like CreateUiButton's, its font picked from the text.</summary>
        private static TextMeshProUGUI CreateUiLabel(RectTransform parent, string text, Vector2 position, Vector2 size, float fontSize, TextAlignmentOptions alignment, bool wrap = false)
        {
            RectTransform rect = CreateUiObject("Label", parent, position, size);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            // The font suits only the initial text; ApplyFontFor can pick it again when the text
            // changes.
            label.font = LimbusCompanyFonts.MenuFont(text);
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.enableWordWrapping = wrap;
            // Overflow lets long text run past the rect instead of being cut off.
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.color = new Color(0.937f, 0.902f, 0.812f, 1f);
            label.text = text;
            return label;
        }

        // 场景里没有 EventSystem 时临时建一个，菜单按钮才能点；关闭菜单时只销毁这一个。
        private void EnsureMouseEventSystem()
        {
            // FindObjectOfType also covers an EventSystem that exists but is not current; in
            // either case, none is added.
            if (EventSystem.current != null || FindObjectOfType<EventSystem>() != null)
                return;
            GameObject go = new("LimbusTempEventSystem");
            _tempEventSystem = go.AddComponent<EventSystem>();
            // StandaloneInputModule turns mouse input into clicks on the menu buttons.
            go.AddComponent<StandaloneInputModule>();
        }

        private void DestroyTempEventSystem()
        {
            // Returns early when this class made none, so a scene's own EventSystem is never
            // destroyed and repeat calls do nothing.
            if (_tempEventSystem == null)
                return;
            Destroy(_tempEventSystem.gameObject);
            _tempEventSystem = null;
        }

        private static void ForceCursorForMenu()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // 菜单打开期间每帧保持鼠标可见（游戏会不断重新锁定）。
        private IEnumerator ForceCursorLoop()
        {
            while (_bgmPanelOpen)
            {
                ForceCursorForMenu();
                // Resumes on the next frame. The loop ends on the first frame the panel is seen
                // closed, then clears its handle.
                yield return null;
            }
            _cursorRoutine = null;
        }

        private static string ActionName(int action, bool zh)
        {
            // The index is clamped, so -3 gives the first entry and 99 the last. Each entry holds
            // the name used when zh is true first and the other name second.
            string[] names = ActionNames[Mathf.Clamp(action, 0, ActionNames.Length - 1)];
            return zh ? names[0] : names[1];
        }

        /// <summary>
        /// Rebinding and cover adjustment take every key while they run. Otherwise the menu key
        /// and Esc come first; with the panel open P starts the cover adjustment and K the
        /// rebinding; then the hotkeys for actions 1 to 7.
        /// </summary>
        private void HandleBgmKeys()
        {
            Keyboard keyboard = Keyboard.current;
            // With no keyboard device, no keys are handled this frame.
            if (keyboard == null)
                return;
            LimbusCompanyLyricsSettings settings = LimbusCompanyLyrics.Settings;
            // Each mode returns after its handler, so no hotkey fires in the same frame.
            if (_bgmRebindStage == 1)
            {
                HandleRebindChoice(keyboard, settings);
                return;
            }
            if (_bgmRebindStage == 2)
            {
                HandleRebindKey(keyboard, settings);
                return;
            }
            if (_npAdjustTarget != 0)
            {
                HandleNowPlayingAdjust(keyboard, settings);
                return;
            }
            HandleBgmPanelKeys();
            // P and K return at once, so the same press cannot also trigger a bound action in this
            // frame.
            if (_bgmPanelOpen && keyboard.pKey.wasPressedThisFrame)
            {
                _npAdjustTarget = 1;
                UpdateBgmPanelStatus();
                return;
            }
            if (_bgmPanelOpen && keyboard.kKey.wasPressedThisFrame)
            {
                _bgmRebindStage = 1;
                UpdateBgmPanelStatus();
                return;
            }
            // Every action whose binding is pressed runs, in order from 1 to 7, so two bound keys
            // pressed together fire both actions.
            for (int action = 1; action <= 7; action++)
            {
                if (!Pressed(keyboard, GetBinding(action, settings)))
                    continue;
                switch (action)
                {
                    case 1: CycleBgmTrack(-1); break;
                    case 2: CycleBgmTrack(1); break;
                    case 3: ApplySelectedBgmTrack(); break;
                    // Stopping also refreshes the menu so that it shows the change.
                    case 4: StopBgmReplacement(); RefreshBgmUiForChange(); break;
                    case 5: ToggleLyricsDisplay(); break;
                    case 6: ToggleNowPlaying(); break;
                    case 7: ToggleLanguageFromKey(); break;
                }
            }
        }
    }
}
