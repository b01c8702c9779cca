/*
 * Drives a test game through console-style commands and frame steps to check the lyric overlay
 * controlled by the Limbus lyrics settings. Each test builds a TestGame from an anonymous settings
 * object, usually through Playing, which adds song.wav with a subtitle sidecar, enters the Endless
 * scene and starts playback. Assertions then read the overlay's text objects, found by name, along
 * with their CanvasGroup alpha, rect transforms and the text dump from Screen. Frame counts are
 * picked to land mid-fade, mid-cue or in the gap between cues.
 */
using System.IO;
using System.Linq;
using Jukebox.LimbusCompany;
using Jukebox.UI.Subtitles;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Jukebox.Tests
{
    public class LyricsOverlayTests
    {
        /// <summary>
        /// Looked up by name on every access, so each read sees whatever object the scene holds at
        /// that moment.
        /// </summary>
        private static TextMeshProUGUI Line => TestGame.Find<TextMeshProUGUI>("LimbusLyric");
        private static TextMeshProUGUI Translation => TestGame.Find<TextMeshProUGUI>("LimbusLyricTranslation");
        /// <summary>
        /// Fade state is read from the CanvasGroup on the same object as the text, not from the
        /// text colour.
        /// </summary>
        private static float Alpha(Component c) => c.GetComponent<CanvasGroup>().alpha;

        /// <summary>
        /// Shared setup for tests that vary only the settings; the caller owns the returned game
        /// and disposes it with using.
        /// </summary>
        private static TestGame Playing(object settings, string srt = TestGame.TwoLines)
        {
            var game = new TestGame(settings);
            game.Song("song.wav", srt: srt);
            game.Run("scene Endless", "play song.wav");
            return game;
        }

        [Fact]
        public void EachLineFadesInThePreviousFadesOutAndStopClearsIt()
        {
            // Sixty-three frames lands inside the first line's fade-in and 20 more reaches full
            // opacity. A further 104 lands in its fade-out, and 40 more shows the second line with
            // the first gone from the dump.
            using var game = Playing(new { replace_original = false });
            game.Run("frames 63");
            Assert.Equal("First line", Line.text);
            Assert.InRange(Alpha(Line), 0.01f, 0.9f);
            game.Run("frames 20");
            Assert.Contains("text \"First line\"", game.Screen());
            Assert.Equal(1f, Alpha(Line));

            game.Run("frames 104");
            Assert.InRange(Alpha(Line), 0.01f, 0.99f);
            game.Run("frames 40");
            Assert.Contains("text \"Second line\"", game.Screen());
            Assert.DoesNotContain("First line", game.Screen());

            // One frame after stop is enough for the overlay to blank its text.
            game.Run("stop", "frames 1");
            Assert.Equal(string.Empty, Line.text);
            Assert.DoesNotContain("Second line", game.Screen());
        }

        [Fact]
        public void NothingShowsWithLyricsDisabled()
        {
            // With enabled false the overlay keeps empty text and zero alpha, even though the song
            // and its subtitles play.
            using var game = Playing(new { enabled = false });
            game.Run("frames 120");
            Assert.Equal(string.Empty, Line.text);
            Assert.Equal(0f, Alpha(Line));
        }

        [Fact]
        public void PlacementFollowsAnchorAngleAndPerspective()
        {
            // Equal min and max angles pin the rotation at 7 degrees. Perspective strengths of 20
            // and 10 are expected as tilts of 4 degrees about y and -2 about x.
            using var game = Playing(new { position_anchor = "top-left", angle_min = 7, angle_max = 7, persp_x_strength = 20, persp_y_strength = 10 });
            game.Run("frames 75");
            RectTransform rect = Line.rectTransform;
            float halfWidth = Line.preferredWidth / 2f;
            // The canvas spans -960 to 960, so a top-left line's centre must sit within 60 px of
            // half its width from the left edge. It must also be above 440, near the top edge at
            // 540.
            Assert.True(rect.anchoredPosition.x < -960f + halfWidth + 60f, rect.anchoredPosition.ToString());
            Assert.True(rect.anchoredPosition.y > 440f, rect.anchoredPosition.ToString());
            Assert.Equal(7f, rect.localEulerAngles.z);
            Assert.Equal(4f, rect.localEulerAngles.y);
            Assert.Equal(-2f, rect.localEulerAngles.x);
        }

        [Fact]
        public void TypewriterRevealsCharactersAfterTheDelayAndShakeMovesThem()
        {
            // A delay of 500 means that 75 frames in, the first cue has begun but no character is
            // shown yet.
            using var game = Playing(new { typewriter_enabled = true, typewriter_speed = 10, delay = 500, shake_intensity = 3 });
            game.Run("frames 75");
            Assert.Equal(string.Empty, Line.text);
            game.Run("frames 30");
            Assert.Equal("First line", Line.text);
            Assert.InRange(Line.maxVisibleCharacters, 1, 9);
            game.Run("frames 60");
            // 99999 marks the reveal as finished, with every character visible.
            Assert.Equal(99999, Line.maxVisibleCharacters);
            // Vertices are captured after shake, then ForceMeshUpdate rebuilds the mesh from the
            // text alone, so any difference proves that shake moved the characters.
            Vector3[] shaken = Line.textInfo.meshInfo[0].vertices.ToArray();
            Line.ForceMeshUpdate();
            Assert.NotEqual(Line.textInfo.meshInfo[0].vertices, shaken);
        }

        [Fact]
        public void TranslationSidecarShowsASecondLinePlacedByTheAntiOverlapMode()
        {
            using var game = new TestGame(new { random_angle = false, random_position = false, pos_x_min = 70, pos_x_max = 70, pos_y_min = 50, pos_y_max = 50, custom_offset_x = 300, custom_offset_y = -200 });
            string song = game.Song("song.wav", srt: TestGame.TwoLines);
            // A sidecar named with a language part before .srt supplies the translation; its
            // single cue covers 1 to 3 s.
            File.WriteAllText(Path.Combine(game.Music, "song.zh.srt"), "1\n00:00:01,000 --> 00:00:03,000\n第一行\n");
            game.Run("scene Endless", "play song.wav", "frames 80");
            Assert.Equal("第一行", Translation.text);
            Assert.Equal(1f, Alpha(Translation));
            Vector2 main = Line.rectTransform.anchoredPosition, trans = Translation.rectTransform.anchoredPosition;
            float mainHalf = Line.preferredHeight / 2f, transHalf = Translation.preferredHeight / 2f;
            // Treats each line as a box centred on its anchored position; the two are apart when
            // the boxes clear each other on at least one axis. For example, centres 200 px apart
            // horizontally with widths 300 and 100 meet the 200 px needed.
            void AssertApart()
            {
                trans = Translation.rectTransform.anchoredPosition;
                bool apart = Mathf.Abs(main.x - trans.x) >= (Line.preferredWidth + Translation.preferredWidth) / 2f
                    || Mathf.Abs(main.y - trans.y) >= mainHalf + transHalf;
                Assert.True(apart, $"main {main} translation {trans}");
            }
            AssertApart();

            // Each mode click is followed by one frame so the translation is re-placed before it
            // is read; after STRICT the saved mode reads auto.
            game.Run("menu", "frames 2", "click SETTINGS", "click TRANS", "click STRICT", "frames 1");
            Assert.Equal("auto", game.Saved("anti_overlap_mode").Value<string>());
            AssertApart();
            game.Run("click AUTO", "frames 1");
            // Here AUTO puts the translation at the main line's position reflected through the
            // canvas centre.
            Assert.Equal(-main, Translation.rectTransform.anchoredPosition);
            game.Run("click MIRROR", "frames 1");
            trans = Translation.rectTransform.anchoredPosition;
            Assert.Equal(main.x, trans.x);
            // MIRROR keeps the x and puts the translation under the main line, with a 24 to 32 px
            // gap between the main line's bottom edge and the translation's top edge.
            Assert.InRange(main.y - mainHalf - (trans.y + transHalf), 24f, 32f);
            game.Run("click BELOW", "frames 1");
            // BELOW is the main position plus the custom offsets of 300 and -200.
            Assert.Equal(main + new Vector2(300f, -200f), Translation.rectTransform.anchoredPosition);

            // Auto with a 300 px gap finds no clear spot, so the fourth translation takes the spot
            // whose nearest recent line is farthest, not the third one's spot from 4 s before.
            static string Cues(params string[] lines) => string.Concat(lines.Select((l, i) => $"{i + 1}\n00:00:{1 + 4 * i:00},000 --> 00:00:{3 + 4 * i:00},000\n{l}\n\n"));
            using var crowded = new TestGame(new { anti_overlap_mode = "auto", random_angle = false, random_position = false, avoid_gap = 300, avoid_window = 30 });
            // Cues are 4 s apart and last 2 s each: the first runs from 00:00:01 to 00:00:03 and
            // the fourth from 00:00:13 to 00:00:15.
            crowded.Song("song.wav", 16f, Cues("One", "Two", "Three", "Four"));
            File.WriteAllText(Path.Combine(crowded.Music, "song.zh.srt"), Cues("第一行", "第二行", "第三行", "第四行"));
            // The first read lands while the third translation shows, and 240 more frames reach
            // the fourth cue.
            crowded.Run("scene Endless", "play song.wav", "frames 570");
            Vector2 third = Translation.rectTransform.anchoredPosition;
            crowded.Run("frames 240");
            Assert.Equal("第四行", Translation.text);
            Assert.NotEqual(third, Translation.rectTransform.anchoredPosition);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReplaceOriginalBlanksAndDisablesTheSubtitlePanel(bool replace)
        {
            // With replace on, the stock panel must be disabled and blank; otherwise it shows the
            // cue as usual.
            using var game = Playing(new { replace_original = replace });
            game.Run("frames 90");
            var panel = Object.FindObjectOfType<SubtitlesPanel>();
            Assert.Equal(!replace, panel.enabled);
            Assert.Equal(replace ? string.Empty : "First line", panel.text.text);
        }

        [Fact]
        public void NowPlayingStripShowsTheSongAtItsCoverPositionUntilStoppedOrTurnedOff()
        {
            using var game = Playing(new { cover_pos_x = 50, cover_pos_y = 50, cover_size = 40 });
            game.Run("frames 5");
            var title = TestGame.Find<TextMeshProUGUI>("NowPlayingTitle");
            Assert.Equal("song", title.text);
            Assert.Equal(40f, title.fontSize);
            var row = (RectTransform)title.transform.parent;
            Vector2 onScreen = row.ScreenPivot(out _);
            // With cover position 50,50 the row's pivot lands half its width right of centre, at
            // mid-height on a 1920 by 1080 screen.
            Assert.Equal(960f + row.sizeDelta.x / 2f, onScreen.x, 1);
            Assert.Equal(540f, onScreen.y, 1);

            game.Run("stop", "frames 1");
            Assert.DoesNotContain("\"song\"", game.Screen());
            game.Run("play song.wav", "frames 5");
            Assert.Contains("\"song\"", game.Screen());
            // Turning the strip off through the live settings object, not the file, takes effect
            // within one frame.
            LimbusCompanyLyrics.Settings.NowPlayingEnabled = false;
            game.Run("frames 1");
            Assert.DoesNotContain("\"song\"", game.Screen());
        }

        [Fact]
        public void AConfigFileEditRestylesTheLineWithinASecondAndASettingsPanelChangeAtOnce()
        {
            using var game = Playing(new { position_anchor = "top-left", random_angle = false, font_size = 40 });
            game.Run("frames 90");
            Assert.Equal(40f, Line.fontSize);
            string text = File.ReadAllText(game.ConfigFile).Replace("\"font_size\": 40", "\"font_size\": 64");
            File.WriteAllText(game.ConfigFile, text);
            // Moving the write time 5 s ahead makes the edited file's timestamp differ from the
            // one written at start.
            File.SetLastWriteTimeUtc(game.ConfigFile, System.DateTime.UtcNow.AddSeconds(5));
            game.Run("frames 70");
            Assert.Equal(64f, Line.fontSize);
            Vector2 anchor = new Vector2(-960f + Line.preferredWidth / 2f + 16f, 540f - Line.preferredHeight / 2f - 16f);
            Assert.Equal(anchor, Line.rectTransform.anchoredPosition);

            // The panel edit is asserted right after the input, with no frame step in between.
            game.Run("menu", "frames 61", "click SETTINGS", "click TEXT", "input 2 50");
            Assert.Equal(50f, Line.fontSize);
        }
    }
}
