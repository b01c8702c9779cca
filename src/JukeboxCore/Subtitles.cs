using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JukeboxCore.Subtitles
{
    public sealed class SubtitleLine
    {
        public SubtitleLine(float start, float end, string text)
        {
            Start = start;
            End = end;
            Text = text;
        }

        /// <summary>Seconds from the start of the song.</summary>
        public float Start { get; }
        public float End { get; }
        public string Text { get; }
    }

    public sealed class SubtitleTrack
    {
        public static readonly SubtitleTrack Empty = new SubtitleTrack(new List<SubtitleLine>());

        public SubtitleTrack(List<SubtitleLine> lines)
        {
            // Sorted by start so the search below can bisect; equal starts keep file order.
            Lines = lines.OrderBy(l => l.Start).ToList();
        }

        public IReadOnlyList<SubtitleLine> Lines { get; }

        /// <summary>
        /// The line shown at <paramref name="seconds"/> (start inclusive, end exclusive), or -1
        /// before the first line, between lines and after the last. The hint is the index found
        /// last time; it is checked first, then the line after it, before a full search.
        /// </summary>
        public int IndexAt(float seconds, int hint)
        {
            if (hint >= 0 && hint < Lines.Count && Shows(hint, seconds) && !Shows(hint + 1, seconds)) return hint;
            if (hint + 1 >= 0 && Shows(hint + 1, seconds) && !Shows(hint + 2, seconds)) return hint + 1;
            int lo = 0, hi = Lines.Count - 1, last = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (Lines[mid].Start <= seconds) { last = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return last >= 0 && seconds < Lines[last].End ? last : -1;
        }

        private bool Shows(int index, float seconds) =>
            index >= 0 && index < Lines.Count && Lines[index].Start <= seconds && seconds < Lines[index].End;
    }

    public static class SubtitleParser
    {
        private static readonly Regex Timing = new Regex(
            @"^\s*(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})\s*-->\s*(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})");

        /// <summary>
        /// Reads an .srt file (UTF-8 with or without BOM, CRLF or LF). A cue without a valid
        /// timing line is skipped; a file with no cue gives an empty track.
        /// </summary>
        public static SubtitleTrack FromFile(FileInfo file)
        {
            string text = File.ReadAllText(file.FullName, Encoding.UTF8).TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = new List<SubtitleLine>();
            foreach (string block in Regex.Split(text, @"\n\s*\n"))
            {
                List<string> rows = block.Split('\n').ToList();
                int timingRow = rows.FindIndex(r => Timing.IsMatch(r));
                if (timingRow < 0 || timingRow > 1) continue;
                Match m = Timing.Match(rows[timingRow]);
                string body = string.Join("\n", rows.Skip(timingRow + 1)).Trim('\n');
                lines.Add(new SubtitleLine(Seconds(m, 1), Seconds(m, 5), body));
            }
            return lines.Count == 0 ? SubtitleTrack.Empty : new SubtitleTrack(lines);
        }

        private static float Seconds(Match m, int group)
        {
            int Part(int i) => int.Parse(m.Groups[group + i].Value, CultureInfo.InvariantCulture);
            string ms = m.Groups[group + 3].Value.PadRight(3, '0');
            return Part(0) * 3600 + Part(1) * 60 + Part(2) + int.Parse(ms, CultureInfo.InvariantCulture) / 1000f;
        }
    }

    public static class SubtitleFiles
    {
        /// <summary>The .srt of the same name beside the audio (a.mp3 → a.srt); callers check Exists.</summary>
        public static FileInfo MainSidecar(FileInfo audio) =>
            new FileInfo(Path.Combine(audio.DirectoryName ?? string.Empty, Path.GetFileNameWithoutExtension(audio.Name) + ".srt"));
    }
}
