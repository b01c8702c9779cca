/*
 * Checks the subtitle parser, track lookup, song category folders and music player directly,
 * without the overlay. Parse sends text through a temporary file so that SubtitleParser reads real
 * bytes, with or without a UTF-8 byte order mark. The last two tests run a TestGame. One
 * subscribes to player events before Play and steps frames; the other drives the Endless scene's
 * own subtitle panel through commands.
 */
using System.IO;
using System.Linq;
using System.Text;
using Jukebox.Components;
using Jukebox.LimbusCompany;
using Jukebox.UI.Subtitles;
using JukeboxCore.Songs.Models;
using JukeboxCore.Subtitles;
using Xunit;
using Object = UnityEngine.Object;

namespace Jukebox.Tests
{
    public class OwnPiecesTests
    {
        /// <summary>
        /// The temp file is deleted in finally, so it is removed even when parsing throws.
        /// </summary>
        private static SubtitleTrack Parse(string text, bool bom = false)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text, new UTF8Encoding(bom));
            try { return SubtitleParser.FromFile(new FileInfo(path)); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void SrtReadsBothTimestampFormsMultiLineTextBomAndCrlf()
        {
            // Mixes comma and dot millisecond separators, CRLF endings and a BOM. The second start
            // is 3600 + 120 + 3.004 = 3723.004 s, checked to two places because a float can't hold
            // it exactly.
            SubtitleTrack track = Parse("1\r\n00:00:01,500 --> 00:00:02.250\r\nHello\r\nworld\r\n\r\n2\r\n01:02:03.004 --> 01:02:04,000\r\nBye\r\n", bom: true);
            Assert.Equal(2, track.Lines.Count);
            Assert.Equal("Hello\nworld", track.Lines[0].Text);
            Assert.Equal(1.5f, track.Lines[0].Start, 3);
            Assert.Equal(2.25f, track.Lines[0].End, 3);
            Assert.Equal(3723.004f, track.Lines[1].Start, 2);
        }

        [Fact]
        public void SrtSkipsAMalformedCueAndGivesAnEmptyTrackWithoutCues()
        {
            // Cue 2 has unreadable times and is dropped while the cues on both sides survive; text
            // with no timing line yields an empty list.
            SubtitleTrack track = Parse("1\n00:00:01,000 --> 00:00:02,000\nA\n\n2\n00:00:xx --> nope\nBroken\n\n3\n00:00:05,000 --> 00:00:06,000\nC\n");
            Assert.Equal(new[] { "A", "C" }, track.Lines.Select(l => l.Text));
            Assert.Empty(Parse("just some text\nno cues here\n").Lines);
        }

        [Fact]
        public void IndexAtIsMinusOneOutsideLinesAndTheHintOnlySpeedsTheSearch()
        {
            // In TwoLines, 0.5 s is before the first cue, 3.2 s falls in the gap and 6 s is past
            // the end. The second argument is a starting index, and a stale hint of 1 still finds
            // index 0 at 2 s.
            SubtitleTrack track = Parse(TestGame.TwoLines);
            Assert.Equal(-1, track.IndexAt(0.5f, -1));
            Assert.Equal(0, track.IndexAt(1f, -1));
            Assert.Equal(-1, track.IndexAt(3.2f, 0));
            Assert.Equal(1, track.IndexAt(4f, 0));
            Assert.Equal(1, track.IndexAt(4f, 1));
            Assert.Equal(0, track.IndexAt(2f, 1));
            Assert.Equal(-1, track.IndexAt(6f, 1));
            Assert.Equal(-1, SubtitleTrack.Empty.IndexAt(1f, -1));
        }

        [Fact]
        public void CategoriesAreAddedSanitisedListedByRelativePathAndRemovedWithTheirSongs()
        {
            using var game = new TestGame();
            // Surrounding spaces and the characters <, > and ? are stripped, leaving Rock; a
            // duplicate name, or one with nothing usable left, returns false.
            Assert.True(LimbusCompanySongCategories.Add("  Ro<ck>?  "));
            Assert.True(Directory.Exists(Path.Combine(game.Music, "Rock")));
            Assert.False(LimbusCompanySongCategories.Add("Rock"));
            Assert.False(LimbusCompanySongCategories.Add(" /?* "));
            game.Song(Path.Combine("Rock", "Inner", "a.wav"));
            Directory.CreateDirectory(Path.Combine(game.Music, "ambient"));

            LimbusCompanySongCategories.Refresh();
            // Nested folders are listed by relative path, and lower-case ambient comes before
            // Rock, so the order is not a plain ordinal sort.
            Assert.Equal(new[] { "ambient", "Rock", Path.Combine("Rock", "Inner") }, LimbusCompanySongCategories.Categories);

            // Removing with true deletes the folder and the song inside it, and the nested
            // category leaves the list too.
            Assert.True(LimbusCompanySongCategories.Remove("Rock", true));
            Assert.False(Directory.Exists(Path.Combine(game.Music, "Rock")));
            Assert.Equal(new[] { "ambient" }, LimbusCompanySongCategories.Categories);
        }

        [Fact]
        public void PlayerRaisesEachLineThenEmptyInTheGapAndStopRaisesOnStop()
        {
            using var game = new TestGame();
            string path = game.Song("song.wav", srt: TestGame.TwoLines);
            game.Run("scene Endless");
            var player = Object.FindObjectOfType<JukeboxMusicPlayer>();
            var seen = new System.Collections.Generic.List<string>();
            bool stopped = false;
            // Handlers are attached before Play so the first cue is caught; an empty string is
            // raised in the gap between the two cues.
            player.OnSubtitleChanged += seen.Add;
            player.OnStop += () => stopped = true;

            player.Play(new JukeboxSong(new JukeboxCustomSongMetadata(new FileInfo(path))));
            game.Run("frames 240");
            Assert.Equal(new[] { "First line", string.Empty, "Second line" }, seen);
            Assert.True(player.Source.isPlaying);

            // Stop raises OnStop before returning and clears the current song.
            player.Stop();
            Assert.True(stopped);
            Assert.Null(player.State.Song);
            Assert.False(player.Source.isPlaying);
        }

        [Fact]
        public void EndlessSubtitlePanelShowsEachLineInTurnAndStopStopsThePlayer()
        {
            using var game = new TestGame(new { replace_original = false });
            game.Song("song.wav", srt: TestGame.TwoLines);
            game.Run("scene Endless", "play song.wav", "frames 90");
            // When the overlay does not replace it, the stock panel shows each cue at (960, 120).
            Assert.Contains("text \"First line\" at (960, 120)", game.Screen());
            game.Run("frames 150");
            Assert.Contains("text \"Second line\" at (960, 120)", game.Screen());

            game.Run("stop", "frames 1");
            // After stop, the player's audio is gone from the dump and the panel is blank.
            Assert.DoesNotContain("audio JukeboxMusicPlayer", game.Screen());
            Assert.Equal(string.Empty, Object.FindObjectOfType<SubtitlesPanel>().text.text);
        }
    }
}
