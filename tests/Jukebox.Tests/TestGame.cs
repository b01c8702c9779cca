using System;
using System.IO;
using System.Linq;
using System.Text;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in is one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jukebox.Tests
{
    /// <summary>A game folder in a temp directory with the plug-in started on it through the host.</summary>
    public sealed class TestGame : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "jukebox-test-" + Guid.NewGuid().ToString("N"));
        public HostSession Host { get; private set; }

        public string Music => Path.Combine(Dir, "Cybergrind", "Music");
        public string ConfigFile => Path.Combine(Dir, "BepInEx", "config", "LimbusCompany", "lyric_config.json");

        /// <summary>Writes the given settings (config keys) and songs before the start, then starts the plug-in.</summary>
        public TestGame(object settings = null, params string[] songs)
        {
            Directory.CreateDirectory(Music);
            foreach (string song in songs) Song(song);
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllText(ConfigFile, new JObject { ["settings"] = JObject.FromObject(settings) }.ToString());
            }
            Start();
        }

        public void Start() => Host = new HostSession(Dir);

        public string Run(params string[] commands) => string.Concat(commands.Select(Host.Execute));

        public string Screen() => Host.Execute("screen");

        public JToken Saved(string key) => JObject.Parse(File.ReadAllText(ConfigFile))["settings"][key];

        /// <summary>A mono 16-bit WAV of a 440 Hz tone, and an .srt beside it when given.</summary>
        public string Song(string relativePath, float seconds = 8f, string srt = null)
        {
            string path = Path.Combine(Music, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            const int rate = 8000;
            int frames = (int)(seconds * rate);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 2);
                for (int i = 0; i < frames; i++) w.Write((short)(12000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
            }
            if (srt != null) File.WriteAllText(Path.ChangeExtension(path, ".srt"), srt);
            return path;
        }

        /// <summary>Two timed lines: 1-3 s and 3.5-6 s.</summary>
        public const string TwoLines = "1\n00:00:01,000 --> 00:00:03,000\nFirst line\n\n2\n00:00:03,500 --> 00:00:06,000\nSecond line\n";

        public static T Find<T>(string name) where T : Component => Object.FindObjectsOfType<T>().FirstOrDefault(c => c.name == name);

        /// <summary>Also fails the test when a behaviour or coroutine threw during it.</summary>
        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
            Assert.Empty(UnityEngine.Debug.Exceptions);
        }
    }
}
