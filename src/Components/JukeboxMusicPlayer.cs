/*
 * Plays a file-based song on its own AudioSource. Play stops whatever came before, records the
 * song in State at once, reads a subtitle sidecar next to the audio file if one exists, and starts
 * a coroutine that loads the clip from a file URI. Update maps playback time to a subtitle line
 * and raises OnSubtitleChanged only when the shown text changes. Stop undoes all of it and raises
 * OnStop only if a song had been set.
 */
using System;
using System.Collections;
using System.IO;
using Jukebox.Models;
using JukeboxCore.Songs.Models;
using JukeboxCore.Subtitles;
using UnityEngine;
using UnityEngine.Networking;

namespace Jukebox.Models
{
    public sealed class JukeboxPlayerState
    {
        /// <summary>The song playing, null when none.</summary>
        public JukeboxSong Song { get; internal set; }
    }
}

namespace Jukebox.Components
{
    public class JukeboxMusicPlayer : MonoBehaviour
    {
        private SubtitleTrack _subtitles = SubtitleTrack.Empty;
        private int _subtitleIndex = -1;
        private string _subtitleText = string.Empty;
        private Coroutine _loadRoutine;

        public AudioSource Source { get; private set; }
        public JukeboxPlayerState State { get; } = new JukeboxPlayerState();
        public event Action<string> OnSubtitleChanged;
        public event Action OnStop;

        private void Awake()
        {
            // Created in Awake, so Source exists before any Play or Stop. playOnAwake is off, so
            // the source stays silent until a loaded clip is played.
            Source = gameObject.AddComponent<AudioSource>();
            Source.playOnAwake = false;
        }

        public void Play(JukeboxSong song)
        {
            Stop();
            // A null song, or one without custom metadata, leaves the player stopped with
            // State.Song null.
            var custom = song?.Metadata as JukeboxCustomSongMetadata;
            if (custom == null) return;
            State.Song = song;
            FileInfo sidecar = SubtitleFiles.MainSidecar(custom.Files.Main);
            _subtitles = sidecar.Exists ? SubtitleParser.FromFile(sidecar) : SubtitleTrack.Empty;
            _loadRoutine = StartCoroutine(Load(custom.Files.Main));
        }

        private IEnumerator Load(FileInfo file)
        {
            // The type is chosen by extension, ignoring case: ".OGG" loads as Ogg Vorbis and
            // ".wav" as WAV, while anything else, such as ".flac", is requested as MPEG.
            AudioType type = file.Extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS
                : file.Extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) ? AudioType.WAV : AudioType.MPEG;
            // A file URI, with characters such as spaces percent-encoded, lets UnityWebRequest
            // read the local file.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file.FullName).AbsoluteUri, type))
            {
                yield return request.SendWebRequest();
                // Cleared before the failure path calls Stop, so Stop does not try to stop the
                // coroutine it is called from.
                _loadRoutine = null;
                AudioClip clip = request.isNetworkError || request.isHttpError ? null : DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    Debug.LogWarning("Jukebox: cannot load " + file.FullName + ": " + request.error);
                    Stop();
                    yield break;
                }
                Source.clip = clip;
                Source.Play();
            }
        }

        private void Update()
        {
            if (State.Song == null || Source.clip == null || !Source.isPlaying) return;
            // The previous index is passed along with the time; a negative result means no line,
            // and the text becomes empty.
            int index = _subtitles.IndexAt(Source.time, _subtitleIndex);
            _subtitleIndex = index;
            string text = index >= 0 ? _subtitles.Lines[index].Text : string.Empty;
            // Raised only on a change, so listeners get one call per new line and one empty call
            // when a line ends.
            if (text == _subtitleText) return;
            _subtitleText = text;
            OnSubtitleChanged?.Invoke(text);
        }

        public void Stop()
        {
            if (_loadRoutine != null)
            {
                StopCoroutine(_loadRoutine);
                _loadRoutine = null;
            }
            Source.Stop();
            // The clip came from this player's own load, so it is destroyed here rather than left
            // behind.
            if (Source.clip != null) Destroy(Source.clip);
            Source.clip = null;
            bool wasPlaying = State.Song != null;
            State.Song = null;
            _subtitles = SubtitleTrack.Empty;
            _subtitleIndex = -1;
            _subtitleText = string.Empty;
            if (wasPlaying) OnStop?.Invoke();
        }
    }
}
