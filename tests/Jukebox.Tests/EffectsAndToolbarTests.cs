/*
 * Checks the lyric overlay's visual effects and the game menu's toolbar and settings pages by
 * driving a TestGame, then reading the on-screen objects, the live LimbusCompanyLyrics.Settings
 * and the saved values. The visualizer and glitch tests play a song in Endless and step frames,
 * and the rest first open the game menu through MenuOpen.
 */
using System.Linq;
using Jukebox.LimbusCompany;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Jukebox.Tests
{
    public class EffectsAndToolbarTests
    {
        /// <summary>
        /// The bars are looked up again on every read instead of cached, so the checks after a
        /// position change read the current objects.
        /// </summary>
        private static Image[] Bars => Object.FindObjectsOfType<Image>().Where(i => i.name == "VisualizerBar").ToArray();

        [Fact]
        public void VisualizerBarsFollowTheSpectrumAlongEachEdgeAndHideInTheMainMenu()
        {
            // The setup asks for sixteen mirrored bars with a gradient range of zero. With the
            // default bottom edge, the first bar sits at y -540, the bottom of a 1080-high screen
            // measured from its centre.
            using var game = new TestGame(new { visualizer_enabled = true, visualizer_bars = 16, visualizer_mirror_x = true, visualizer_gradient_range = 0 });
            game.Song("song.wav");
            game.Run("scene Endless", "play song.wav", "frames 30");
            Assert.Contains("visualizer 16 bars", game.Screen());
            Image[] bars = Bars;
            float[] lengths = bars.Select(b => b.rectTransform.sizeDelta.y).ToArray();
            // The 440 Hz tone falls in the second band of 16; mirrored bars share it.
            Assert.Equal(lengths.Max(), lengths[1]);
            Assert.Equal(lengths[1], lengths[14]);
            Assert.True(lengths[1] > lengths[6] * 2f);
            Assert.Equal(-540f, bars[0].rectTransform.anchoredPosition.y);
            Assert.Equal(0.847f, bars[0].color.r, 2);

            // Changing the position in memory is enough. After one frame the bars move to the top
            // edge (y 540) or the left edge (x -960, half of 1920), and edge mode adds a vignette
            // image.
            LimbusCompanyLyrics.Settings.VisualizerPosition = "top";
            game.Run("frames 1");
            Assert.Equal(540f, Bars[0].rectTransform.anchoredPosition.y);
            LimbusCompanyLyrics.Settings.VisualizerPosition = "left";
            game.Run("frames 1");
            Assert.Equal(-960f, Bars[0].rectTransform.anchoredPosition.x);
            LimbusCompanyLyrics.Settings.VisualizerPosition = "edge";
            game.Run("frames 1");
            Assert.NotNull(TestGame.Find<Image>("VisualizerVignette"));

            // Loading the main menu removes every visualizer entry from the screen dump.
            game.Run("scene Main Menu", "frames 1");
            Assert.DoesNotContain("visualizer", game.Screen());
        }

        [Fact]
        public void GlitchGhostsBurstOnTheLineAndParryFiresTheReactiveGlitch()
        {
            using var game = new TestGame(new { glitch_enabled = true, glitch_intensity = 100, glitch_speed = 5, replace_original = false });
            game.Song("song.wav", srt: TestGame.TwoLines);
            game.Run("scene Endless", "play song.wav", "frames 80");
            var red = TestGame.Find<TextMeshProUGUI>("GlitchMainR");
            bool burst = false;
            for (int i = 0; i < 60 && !burst; i++)
            {
                game.Run("frames 1");
                burst = red.GetComponent<CanvasGroup>().alpha > 0f;
            }
            Assert.True(burst);
            Assert.Equal("First line", red.text);

            LimbusCompanyLyrics.Settings.GlitchEnabled = false;
            game.Run("frames 30");
            Assert.Equal(0f, red.GetComponent<CanvasGroup>().alpha);
            game.Run("parry", "frames 1");
            Assert.True(red.GetComponent<CanvasGroup>().alpha > 0f);
            game.Run("frames 30");
            Assert.Equal(0f, red.GetComponent<CanvasGroup>().alpha);
        }

        /// <summary>
        /// Every menu test starts from Endless with the game menu opened and 61 frames stepped.
        /// </summary>
        private static TestGame MenuOpen(object settings = null)
        {
            var game = new TestGame(settings);
            game.Run("scene Endless", "menu", "frames 61");
            return game;
        }

        [Fact]
        public void ToolbarShowsWithTheMenuWindowAndLanguageTogglesAndSaves()
        {
            using var game = MenuOpen();
            string screen = game.Screen();
            Assert.Contains("button \"LANGUAGE: ENGLISH\" at (1904, 1064)", screen);
            Assert.Contains("button \"SETTINGS\" at (1696, 1064)", screen);

            game.Run("click LANGUAGE: ENGLISH");
            Assert.Contains("button \"LANGUAGE: 中文\"", game.Screen());
            Assert.Equal("zh", game.Saved("language").Value<string>());
            Assert.Contains("button \"设置\"", game.Screen());

            game.Run("menu", "frames 1");
            Assert.DoesNotContain("LANGUAGE", game.Screen());
        }

        [Fact]
        public void NumberRowsApplyWhileTypingSaveOnEndEditAndABadNumberPutsBackTheStoredValue()
        {
            using var game = MenuOpen();
            game.Run("click SETTINGS");
            string screen = game.Screen();
            foreach (string tab in new[] { "LAYOUT", "TEXT", "MOTION", "TRANS", "VISUAL", "PRESET" }) Assert.Contains($"button \"{tab}\"", screen);
            Assert.Contains("input 1 \"0\"", screen);

            TMP_InputField xMin = Object.FindObjectsOfType<TMP_InputField>().First();
            xMin.text = "25";
            Assert.Equal(25f, LimbusCompanyLyrics.Settings.PosXMin);
            Assert.Equal(0f, game.Saved("pos_x_min").Value<float>());
            xMin.onEndEdit.Invoke("25");
            Assert.Equal(25f, game.Saved("pos_x_min").Value<float>());

            game.Run("input 1 abc", "frames 1");
            Assert.Contains("input 1 \"25\"", game.Screen());
            game.Run("input 1 150");
            Assert.Equal(100f, game.Saved("pos_x_min").Value<float>());
        }

        [Fact]
        public void ColourTogglesCyclesGlitchPageResetAndClose()
        {
            using var game = MenuOpen();
            game.Run("click SETTINGS", "click TEXT", "input 1 255, 128，0");
            Assert.Equal("#FF8000", game.Saved("text_color").Value<string>());

            // RANDOM and then ON leave a fixed top-left anchor with random_position false. RESET
            // PAGE returns both to random.
            game.Run("click LAYOUT", "click RANDOM", "click ON", "frames 1");
            Assert.Equal("top-left", game.Saved("position_anchor").Value<string>());
            Assert.False(game.Saved("random_position").Value<bool>());
            Assert.Contains("button \"TOP LEFT\"", game.Screen());
            game.Run("click RESET PAGE", "frames 1");
            Assert.Equal("random", game.Saved("position_anchor").Value<string>());
            Assert.True(game.Saved("random_position").Value<bool>());

            // TEST TRIGGER raises GlitchPreviewToken by exactly one. CLOSE then leaves the glitch
            // page, and the toolbar's SETTINGS button shows again.
            game.Run("click MOTION", "click GLITCH SETTINGS");
            Assert.Contains("button \"TEST TRIGGER\"", game.Screen());
            int token = LimbusCompanyLyrics.GlitchPreviewToken;
            game.Run("click TEST TRIGGER");
            Assert.Equal(token + 1, LimbusCompanyLyrics.GlitchPreviewToken);

            game.Run("click CLOSE", "frames 1");
            Assert.DoesNotContain("TEST TRIGGER", game.Screen());
            Assert.Contains("button \"SETTINGS\"", game.Screen());
        }

        [Fact]
        public void PresetTabSavesAppliesAndDeletesByName()
        {
            using var game = MenuOpen();
            game.Run("click SETTINGS", "click PRESET", "click SAVE CURRENT");
            Assert.Contains("text \"Enter a preset name.\"", game.Screen());

            LimbusCompanyLyrics.Settings.FontSize = 70f;
            game.Run("input 1 Big", "click SAVE CURRENT");
            Assert.Contains("button \"Big\"", game.Screen());
            LimbusCompanyLyrics.Settings.FontSize = 20f;
            game.Run("click Big");
            Assert.Equal(70f, game.Saved("font_size").Value<float>());

            game.Run("click DEL", "frames 1");
            Assert.DoesNotContain("\"Big\"", game.Screen());
            Assert.Contains("No presets yet", game.Screen());
        }
    }
}
