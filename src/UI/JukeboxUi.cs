/*
 * Shows the music player's subtitle lines in a TMP text and hides the panel through CanvasGroup
 * alpha when the line is empty or playback stops; the menu window counts as open while its own
 * object is active.
 */
using Jukebox.Components;
using TMPro;
using UnityEngine;

namespace Jukebox.UI.Subtitles
{
    // 原版字幕面板：显示播放器当前的字幕行。
    public class SubtitlesPanel : MonoBehaviour
    {
        public TMP_Text text;
        public CanvasGroup panelGroup;
        private JukeboxMusicPlayer _player;

        private void Update()
        {
            // A destroyed player compares equal to null, so a new player after a reload is found
            // and subscribed again.
            if (_player != null) return;
            _player = FindObjectOfType<JukeboxMusicPlayer>();
            if (_player == null) return;
            _player.OnSubtitleChanged += Show;
            _player.OnStop += () => Show(string.Empty);
        }

        private void Show(string line)
        {
            // A disabled panel is left as it is.
            if (!enabled || text == null) return;
            text.text = line;
            if (panelGroup != null) panelGroup.alpha = string.IsNullOrEmpty(line) ? 0f : 1f;
        }
    }
}

namespace Jukebox.UI.Windows
{
    public class JukeboxMenuWindow : MonoBehaviour
    {
        public bool IsOpened() => gameObject.activeSelf;
    }
}
