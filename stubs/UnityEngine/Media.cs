// Stand-in for the Unity engine's assets, audio and web requests (UnityEngine.dll,
// UnityEngine.Networking, UnityEngine.Audio). Nothing is decoded for display or played
// aloud: images report their size, clips their length, and a 16-bit PCM WAV clip keeps its
// samples so the spectrum can be measured.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Reads a PNG's or JPEG's size; anything else returns false.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = BigEndian(data, 16, 4);
                height = BigEndian(data, 20, 4);
                return width > 0 && height > 0;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < data.Length)
                {
                    if (data[i] != 0xFF) return false;
                    byte marker = data[i + 1];
                    int length = BigEndian(data, i + 2, 2);
                    bool frame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (frame)
                    {
                        height = BigEndian(data, i + 5, 2);
                        width = BigEndian(data, i + 7, 2);
                        return width > 0 && height > 0;
                    }
                    i += 2 + length;
                }
            }
            return false;
        }

        private static int BigEndian(byte[] data, int offset, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | data[offset + i];
            return v;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture?.name ?? string.Empty };
    }

    public sealed class Font : Object
    {
        /// <summary>The stand-in knows no system fonts.</summary>
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
        /// <summary>
        /// The size argument is ignored, and the name is accepted whether or not such a font
        /// exists.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public class Material : Object
    {
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
    }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        public int samples { get; private set; }
        /// <summary>Mono samples of a 16-bit PCM clip, null for any other clip.</summary>
        internal float[] pcm;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The stream flag is ignored and no sample buffer is made, so GetSpectrumData returns
            // silence for such a clip.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = lengthSamples / (float)frequency };
        }

        internal static AudioClip FromFile(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            try
            {
                if (Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)) return FromWav(File.ReadAllBytes(path), name);
                using (TagLib.File file = TagLib.File.Create(path))
                {
                    double seconds = file.Properties.Duration.TotalSeconds;
                    if (seconds <= 0) return null;
                    // The rate and channel count are fixed at 44100 Hz stereo whatever the file
                    // holds, whereas Unity reports the decoded clip's real values; only the
                    // duration comes from the file.
                    return new AudioClip { name = name, frequency = 44100, channels = 2, samples = (int)(seconds * 44100), length = (float)seconds };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static AudioClip FromWav(byte[] data, string name)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, pos, 4);
                int size = BitConverter.ToInt32(data, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(data, body);
                    channels = BitConverter.ToInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToInt16(data, body + 14);
                }
                else if (id == "data" && channels > 0 && rate > 0 && bits > 0)
                {
                    size = Math.Min(size, data.Length - body);
                    int frames = size / (channels * bits / 8);
                    var clip = new AudioClip { name = name, channels = channels, frequency = rate, samples = frames, length = frames / (float)rate };
                    if (format == 1 && bits == 16)
                    {
                        clip.pcm = new float[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            float sum = 0f;
                            for (int c = 0; c < channels; c++) sum += BitConverter.ToInt16(data, body + (f * channels + c) * 2) / 32768f;
                            clip.pcm[f] = sum / channels;
                        }
                    }
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            return null;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _time;
        private bool _paused;
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float time
        {
            get => _time;
            set => _time = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length);
        }

        public void Play()
        {
            if (clip == null) return;
            _time = 0f;
            _paused = false;
            isPlaying = true;
        }

        public void Stop() { isPlaying = false; _paused = false; _time = 0f; }
        public void Pause() { if (isPlaying) { isPlaying = false; _paused = true; } }
        public void UnPause() { if (_paused) { _paused = false; isPlaying = true; } }

        internal static void AdvanceAll(float dt)
        {
            foreach (Object o in Live.ToArray())
            {
                if (!(o is AudioSource s) || !s.isPlaying || s.clip == null) continue;
                s._time += dt;
                if (s._time < s.clip.length) continue;
                if (s.loop && s.clip.length > 0f) s._time %= s.clip.length;
                else s.Stop();
            }
        }

        /// <summary>Magnitudes of the clip's samples around the current time; silence for clips without samples.</summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            // Both channel and window are ignored: the mono mix is always read and every call
            // applies the four-term Blackman-Harris window, whatever FFTWindow is passed.
            Array.Clear(samples, 0, samples.Length);
            float[] pcm = clip?.pcm;
            if (pcm == null || !isPlaying) return;
            // Unity requires a power-of-two length from 64 to 8192 and reports an error otherwise;
            // there is no such check here, and the radix-2 transform below gives wrong bins for
            // other lengths.
            int n = samples.Length * 2;
            var re = new double[n];
            var im = new double[n];
            int start = (int)(_time * clip.frequency) - n / 2;
            for (int i = 0; i < n; i++)
            {
                int at = start + i;
                double w = 0.35875 - 0.48829 * Math.Cos(2 * Math.PI * i / (n - 1)) + 0.14128 * Math.Cos(4 * Math.PI * i / (n - 1)) - 0.01168 * Math.Cos(6 * Math.PI * i / (n - 1));
                re[i] = at >= 0 && at < pcm.Length ? pcm[at] * w : 0.0;
            }
            Fft(re, im);
            for (int k = 0; k < samples.Length; k++) samples[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / samples.Length);
        }

        private static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = -2 * Math.PI / len;
                for (int i = 0; i < n; i += len)
                {
                    for (int k = 0; k < len / 2; k++)
                    {
                        double wr = Math.Cos(ang * k), wi = Math.Sin(ang * k);
                        int a = i + k, b = i + k + len / 2;
                        double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - xr; im[b] = im[a] - xi;
                        re[a] += xr; im[a] += xi;
                    }
                }
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal virtual void Receive(string path) { }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private AudioClip _clip;
        internal override void Receive(string path) => _clip = AudioClip.FromFile(path);
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?._clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
        internal int readyFrame;
    }

    public class UnityWebRequest : IDisposable
    {
        private static readonly List<UnityWebRequestAsyncOperation> Pending = new List<UnityWebRequestAsyncOperation>();
        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isNetworkError { get; private set; }
        /// <summary>
        /// Always false, since only file URIs are served and no HTTP status exists.
        /// </summary>
        public bool isHttpError => false;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url) { this.url = url; }

        /// <summary>File URIs only; the request is done on the next frame.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { request = this, readyFrame = Time.frameCount + 1 };
            Pending.Add(op);
            return op;
        }

        internal static void CompletePending()
        {
            foreach (UnityWebRequestAsyncOperation op in Pending.ToArray())
            {
                if (op.readyFrame > Time.frameCount) continue;
                Pending.Remove(op);
                UnityWebRequest r = op.request;
                string path = Uri.TryCreate(r.url, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : null;
                if (path == null || !File.Exists(path))
                {
                    r.isNetworkError = true;
                    r.error = "Cannot open file: " + (path ?? r.url);
                }
                else r.downloadHandler?.Receive(path);
                r.isDone = true;
                op.isDone = true;
            }
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audioType argument is ignored; the file extension alone chooses between WAV parsing
        /// and a duration-only clip, whereas Unity uses the type to pick its decoder.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip() };
    }
}
