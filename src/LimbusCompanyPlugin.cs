/*
 * Sets up the mod under BepInEx: it initializes LimbusCompanyLyrics, then puts the lyrics overlay
 * and localization components on one host object that is kept across scene loads. Each time a
 * scene named "Endless" loads, it builds a new music player, a screen-space canvas holding a
 * hidden subtitles panel, and an inactive menu window. Nothing here links those objects; the
 * subtitles panel finds the player by itself.
 */
using BepInEx;
using Jukebox.Components;
using Jukebox.UI.Subtitles;
using Jukebox.UI.Windows;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Jukebox.LimbusCompany
{
    // 模组入口：加载配置，并在常驻对象上挂歌词覆盖层与设置界面。
    [BepInPlugin("jukebox.limbuscompany", "Jukebox LimbusCompany", LimbusCompanyLyrics.Version)]
    public class LimbusCompanyPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Called before AddComponent, which runs each component's Awake at once, so both
            // components start after initialization.
            LimbusCompanyLyrics.Initialize();
            var host = new GameObject("JukeboxLimbusCompany");
            DontDestroyOnLoad(host);
            host.AddComponent<LimbusCompanyLyricsOverlay>();
            host.AddComponent<LimbusCompanyLocalization>();
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// The handler is static, so without this unsubscribe it would keep building scene objects
        /// after the plugin is gone.
        /// </summary>
        private void OnDestroy() => SceneManager.sceneLoaded -= OnSceneLoaded;

        // 赛博格斗场景：建立播放器、字幕面板与（关闭的）菜单窗口，随场景销毁。
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "Endless") return;
            new GameObject("JukeboxMusicPlayer").AddComponent<JukeboxMusicPlayer>();

            var canvasObj = new GameObject("JukeboxCanvas");
            Canvas canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            canvasObj.AddComponent<GraphicRaycaster>();

            var panelObj = new GameObject("SubtitlesPanel", typeof(RectTransform));
            var panelRect = panelObj.GetComponent<RectTransform>();
            panelRect.SetParent(canvasObj.transform, false);
            // Offset from the default centre anchor in 1920×1080 reference units: the centre sits
            // 540 − 420 = 120 units above the bottom, so the 80-unit panel spans 80 to 160.
            panelRect.anchoredPosition = new Vector2(0f, -420f);
            panelRect.sizeDelta = new Vector2(1200f, 80f);
            SubtitlesPanel panel = panelObj.AddComponent<SubtitlesPanel>();
            panel.panelGroup = panelObj.AddComponent<CanvasGroup>();
            panel.panelGroup.alpha = 0f;
            var textObj = new GameObject("Text", typeof(RectTransform));
            textObj.transform.SetParent(panelRect, false);
            var text = textObj.AddComponent<TextMeshProUGUI>();
            text.fontSize = 32f;
            text.alignment = TextAlignmentOptions.Center;
            panel.text = text;

            var menuObj = new GameObject("JukeboxMenuWindow", typeof(RectTransform));
            var menuRect = menuObj.GetComponent<RectTransform>();
            menuRect.SetParent(canvasObj.transform, false);
            menuRect.sizeDelta = new Vector2(1200f, 800f);
            menuObj.AddComponent<Image>().color = new Color(0.05f, 0.05f, 0.06f, 0.95f);
            menuObj.AddComponent<JukeboxMenuWindow>();
            // Deactivated after AddComponent, so the window's Awake and OnEnable have already run
            // once; IsOpened reports false until something shows it.
            menuObj.SetActive(false);
        }
    }
}
