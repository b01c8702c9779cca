/*
 * Drives the F5 jukebox menu end to end by feeding a TestGame scripted commands: scene loads, key
 * presses, clicks, text input, slider moves, drags and frame steps. It then checks the text dump
 * from game.Screen(), the values read back through game.Saved, the level's AudioSources and the
 * game's singletons. Each test builds its own TestGame inside a using block and disposes it at the
 * end, so files written into game.Music belong to that test's game only. Level is the shared
 * setup, and AssertPaused ties the menu being visible to every part of the pause it must impose.
 */
using System.IO;
using System.Linq;
using Jukebox.LimbusCompany;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Jukebox.Tests
{
    public class BgmMenuTests
    {
        /// <summary>
        /// Settings and songs go straight to the TestGame constructor, and callers pass settings as
        /// an anonymous object whose property names match the saved keys (cover_pos_x,
        /// bgm_key_next). open: false leaves the menu shut, so a test can write files or press
        /// hotkeys before it is opened.
        /// </summary>
        private static TestGame Level(object settings = null, bool open = true, params string[] songs)
        {
            var game = new TestGame(settings, songs);
            game.Run("scene Level 1-1", "frames 1");
            if (open) game.Run("key F5");
            return game;
        }

        /// <summary>
        /// Both sources are looked up by name on every read rather than cached.
        /// </summary>
        private static AudioSource Bgm => TestGame.Find<AudioSource>("LimbusCompanyBgmSource");
        private static AudioSource Clean => TestGame.Find<AudioSource>("CleanTheme");

        /// <summary>
        /// The open menu must hold all parts of the pause at once: movement, camera and gun input
        /// off, OptionsManager.paused set, the lccb_f5_menu state active, the MUSIC tab on screen
        /// and an EventSystem present. Passing false checks that closing undoes every one of them,
        /// including removing the EventSystem.
        /// </summary>
        private static void AssertPaused(TestGame game, bool paused)
        {
            Assert.Equal(!paused, MonoSingleton<NewMovement>.Instance.enabled);
            Assert.Equal(!paused, MonoSingleton<CameraController>.Instance.activated);
            Assert.Equal(!paused, MonoSingleton<GunControl>.Instance.activated);
            Assert.Equal(paused, MonoSingleton<OptionsManager>.Instance.paused);
            Assert.Equal(paused, MonoSingleton<GameStateManager>.Instance.IsStateActive("lccb_f5_menu"));
            Assert.Equal(paused, game.Screen().Contains("button \"MUSIC\""));
            Assert.Equal(paused, Object.FindObjectOfType<UnityEngine.EventSystems.EventSystem>() != null);
        }

        [Fact]
        public void F5OpensTheMenuPausingInputAndF5EscOrXCloseIt()
        {
            using var game = Level();
            AssertPaused(game, true);
            Assert.Contains("cursor None visible True", game.Screen());
            foreach (string close in new[] { "key F5", "key Escape", "click X" })
            {
                if (close != "key F5") game.Run("key F5");
                AssertPaused(game, true);
                game.Run(close);
                AssertPaused(game, false);
            }
        }

        [Fact]
        public void F5StaysShutInEndlessTheMainMenuAndOverThePauseMenuAndClearsALeftoverPause()
        {
            using var game = new TestGame();
            foreach (string scene in new[] { "Endless", "Main Menu" })
            {
                game.Run("scene " + scene, "key F5");
                Assert.DoesNotContain("button \"MUSIC\"", game.Screen());
            }
            game.Run("scene Level 1-1");
            MonoSingleton<OptionsManager>.Instance.paused = true;
            game.Run("key F5");
            Assert.DoesNotContain("button \"MUSIC\"", game.Screen());

            // A registered lccb_f5_menu state with no menu behind it stands for a leftover pause.
            // The first F5 only clears that state and shows nothing, and the second F5 then opens
            // the menu normally.
            MonoSingleton<OptionsManager>.Instance.paused = false;
            MonoSingleton<GameStateManager>.Instance.RegisterState(new GameState("lccb_f5_menu", new GameObject[0]));
            game.Run("key F5");
            Assert.False(MonoSingleton<GameStateManager>.Instance.IsStateActive("lccb_f5_menu"));
            Assert.DoesNotContain("button \"MUSIC\"", game.Screen());
            game.Run("key F5");
            Assert.Contains("button \"MUSIC\"", game.Screen());
        }

        /// <summary>
        /// The same bytes are used both as a sidecar cover beside t1.wav and as a picture embedded
        /// in the tagged file's tags. Each is expected to show as a 64x32 cover sprite.
        /// </summary>
        private static readonly byte[] Png64x32 = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 64, 0, 0, 0, 32, 8, 6, 0, 0, 0 };

        [Fact]
        public void MusicPageListsPagesSelectsAndPreviewsTracks()
        {
            using var game = new TestGame();
            for (int i = 1; i <= 9; i++) game.Song($"t{i}.wav", 1f);
            File.WriteAllBytes(Path.Combine(game.Music, "t1.png"), Png64x32);
            game.Song(Path.Combine("Rock", "Band - Tune.wav"), 1f);
            string tagged = game.Song(Path.Combine("Tagged", "x.wav"), 1f);
            using (TagLib.File file = TagLib.File.Create(tagged))
            {
                file.Tag.Title = "Tag Title";
                file.Tag.Performers = new[] { "Tag Artist" };
                file.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(Png64x32)) };
                file.Save();
            }
            foreach (string folder in new[] { "A", "B" }) Directory.CreateDirectory(Path.Combine(game.Music, folder));
            game.Run("scene Level 1-1", "key F5");

            string screen = game.Screen();
            Assert.Contains("button \"PERSONAL\"", screen);
            Assert.Contains("button \"t8.wav\"", screen);
            Assert.DoesNotContain("t9.wav", screen);
            Assert.Contains("text \"1 / 2\"", screen);
            Assert.Contains("image PreviewCover sprite 64x32", screen);
            Assert.Contains("button \"A\"", screen);
            Assert.DoesNotContain("\"Rock\"", screen);

            // Clicking a track both selects it, saved as bgm_track, and previews it. Choosing the
            // empty category A afterwards shows "-" and drops the cover image.
            game.Run("click PAGE >", "click t9.wav");
            Assert.Equal("t9.wav", game.Saved("bgm_track").Value<string>());
            Assert.Contains("text \"2 / 2\"", game.Screen());
            // The sprite is held so the test can prove it was destroyed, not just hidden. The
            // check relies on UnityEngine.Object's == treating a destroyed object as null, and the
            // frame step lets Unity's deferred destroy run.
            Sprite cover = TestGame.Find<UnityEngine.UI.Image>("PreviewCover").sprite;
            game.Run("click A", "frames 1");
            Assert.Contains("text \"-\"", game.Screen());
            Assert.DoesNotContain("image PreviewCover", game.Screen());
            Assert.True(cover == null && cover.texture == null, "the dropped cover is destroyed");
            game.Run("click PERSONAL");
            Assert.Contains("text \"t9\"", game.Screen());
            Assert.Contains("image PreviewCover sprite 64x32", game.Screen());

            // Rock's file has no tags, so its name "Band - Tune" gives artist Band and title Tune.
            // In Tagged, the title, performer and picture written through TagLib win over the file
            // name x.
            game.Run("click >", "click Rock");
            Assert.Contains("text \"Tune\"", game.Screen());
            Assert.Contains("text \"Band\"", game.Screen());
            game.Run("click >", "click Tagged");
            Assert.Contains("text \"Tag Title\"", game.Screen());
            Assert.Contains("text \"Tag Artist\"", game.Screen());
            Assert.Contains("image PreviewCover sprite 64x32", game.Screen());
        }

        [Fact]
        public void CategoriesAreAddedRefusedConfirmedAndDeleted()
        {
            using var game = new TestGame();
            game.Song("root.wav", 4f);
            string inRock = game.Song(Path.Combine("Rock", "r.wav"), 4f);
            game.Run("scene Level 1-1", "key F5", "click +", "click ADD");
            Assert.Contains("text \"Invalid or empty name.\"", game.Screen());
            game.Run("input 1 Rock", "click ADD");
            Assert.Contains("text \"Category exists or cannot be created.\"", game.Screen());
            game.Run("input 1 Jazz", "click ADD");
            Assert.True(Directory.Exists(Path.Combine(game.Music, "Jazz")));
            Assert.Contains("Category Jazz is empty.", game.Screen());

            // A track from Rock is started before the delete, so the check can show that removing
            // the category also stops a song playing from it. The delete needs a second
            // confirmation, CANCEL keeps the files, and once Rock is gone the root song list is
            // shown again.
            game.Run("click Rock", "click REPLACE LEVEL BGM", "frames 2", "click DEL");
            Assert.Contains("text \"Delete Rock and ALL its songs? Permanent.\"", game.Screen());
            game.Run("click CANCEL");
            Assert.True(File.Exists(inRock));
            game.Run("click DEL", "click DELETE");
            Assert.False(Directory.Exists(Path.Combine(game.Music, "Rock")));
            Assert.False(Bgm.isPlaying);
            Assert.Contains("button \"root.wav\"", game.Screen());
        }

        [Fact]
        public void ReplacementLoopsWithLyricsSeeksPausesAndRestoresTheLevelThemes()
        {
            using var game = Level(open: false);
            game.Song("song.wav", srt: TestGame.TwoLines);
            File.WriteAllText(Path.Combine(game.Music, "song.zh.srt"), "1\n00:00:01,000 --> 00:00:03,000\n第一行\n");
            // After 70 frames the clock reads 00:01 of an 8-second clip. Replacing must silence
            // the level's clean theme in every way checked (stopped, muted and at zero volume) and
            // switch MusicManager off.
            game.Run("key F5", "click REPLACE LEVEL BGM", "frames 70");
            Assert.True(Bgm.isPlaying && Bgm.loop);
            Assert.False(Clean.isPlaying);
            Assert.True(Clean.mute);
            Assert.Equal(0f, Clean.volume);
            Assert.True(MonoSingleton<MusicManager>.Instance.off);
            string screen = game.Screen();
            Assert.Contains("text \"First line\"", screen);
            Assert.Contains("text \"第一行\"", screen);
            Assert.Contains("text \"00:01 / 00:08\"", screen);

            // The first slider is the seek bar, so sliding it to 5 sets the replacement's playback
            // time. The comparison allows one decimal place.
            game.Run("slide 1 5");
            Assert.Equal(5f, Bgm.time, 1);
            game.Run("click PAUSE");
            Assert.False(Bgm.isPlaying);
            game.Run("click RESUME");
            Assert.True(Bgm.isPlaying);

            // Restore must undo each replacement step. The clean theme plays unmuted at full
            // volume, the battle theme stays at zero, MusicManager is back on and the replacement
            // clip is released.
            game.Run("click RESTORE BGM");
            Assert.True(Clean.isPlaying && !Clean.mute);
            Assert.Equal(1f, Clean.volume);
            Assert.Equal(0f, TestGame.Find<AudioSource>("BattleTheme").volume);
            Assert.False(MonoSingleton<MusicManager>.Instance.off);
            Assert.Null(Bgm.clip);

            // With the remembered file deleted, the next replace must report "file not found" for
            // song.wav once 31 frames have passed.
            File.Delete(Path.Combine(game.Music, "song.wav"));
            game.Run("click REPLACE LEVEL BGM", "frames 31");
            Assert.Contains("file not found: song.wav", game.Screen());
        }

        [Fact]
        public void DisplayPageSwitchesLanguageTogglesSlidersAndCyclesTheVisualizer()
        {
            using var game = Level();
            game.Run("click DISPLAY", "click 中文");
            Assert.Contains("button \"音乐\"", game.Screen());
            Assert.Equal("zh", game.Saved("language").Value<string>());
            // The buttons show the current state: clicking LYRICS: ON and NOW PLAYING: ON turns
            // both off, and clicking OFF turns glitch on. Sliders 1 to 3 are cover size, glitch
            // intensity and glitch speed, and the speed label shows the value 2.5.
            game.Run("click ENGLISH", "click LYRICS: ON", "click NOW PLAYING: ON", "click OFF", "slide 1 60", "slide 2 80", "slide 3 2.5");
            JObject saved = JObject.Parse(File.ReadAllText(game.ConfigFile));
            Assert.Equal("en", (string)saved["settings"]["language"]);
            Assert.False((bool)saved["settings"]["enabled"]);
            Assert.False((bool)saved["settings"]["now_playing_enabled"]);
            Assert.True((bool)saved["settings"]["glitch_enabled"]);
            Assert.Equal(60f, (float)saved["settings"]["cover_size"]);
            Assert.Equal(80f, (float)saved["settings"]["glitch_intensity"]);
            Assert.Equal(2.5f, (float)saved["settings"]["glitch_speed"]);
            Assert.Contains("text \"2.5\"", game.Screen());

            // RESET POSITION & SIZE puts cover_size back to 32.
            game.Run("click RESET POSITION & SIZE");
            Assert.Equal(32f, game.Saved("cover_size").Value<float>());
            // The visualizer button is found as the first button line whose label contains " / ",
            // and it is clicked by its current label. The expected labels give the cycle top,
            // left, right, edge, bottom, and ending on bottom is what gets saved.
            foreach (string next in new[] { "TOP / 顶部", "LEFT / 左侧", "RIGHT / 右侧", "EDGE / 四周暗角", "BOTTOM / 底部" })
            {
                string current = game.Screen().Split('\n').First(l => l.Contains(" / ") && l.Contains("button")).Split('"')[1];
                game.Run("click " + current);
                Assert.Contains($"button \"{next}\"", game.Screen());
            }
            Assert.Equal("bottom", game.Saved("visualizer_position").Value<string>());
        }

        [Fact]
        public void SettingsAndPresetsPagesWorkInsideTheMenu()
        {
            using var game = Level();
            game.Run("click SETTINGS");
            Assert.Contains("text \"LYRICS SETTINGS\"", game.Screen());
            game.Run("input 1 30");
            Assert.Equal(30f, game.Saved("pos_x_min").Value<float>());

            game.Run("click PRESETS", "click SAVE CURRENT");
            Assert.Contains("text \"Enter a preset name.\"", game.Screen());
            for (int i = 1; i <= 9; i++) game.Run($"input 1 P{i}", "click SAVE CURRENT");
            Assert.Contains("button \"P8\"", game.Screen());
            Assert.DoesNotContain("\"P9\"", game.Screen());
            game.Run("click PAGE >");
            Assert.Contains("button \"P9\"", game.Screen());

            // PosXMin is changed in memory after P9 captured 30, so applying P9 must write 30
            // back. Deleting P9 empties page two, and the list falls back to page one, where P1
            // shows.
            LimbusCompanyLyrics.Settings.PosXMin = 5f;
            game.Run("click P9");
            Assert.Equal(30f, game.Saved("pos_x_min").Value<float>());
            game.Run("click DEL");
            Assert.DoesNotContain("\"P9\"", game.Screen());
            Assert.Contains("button \"P1\"", game.Screen());
        }

        [Fact]
        public void CoverIsPlacedByDragScrollKeysAndTheAdjustHint()
        {
            using var game = Level(new { cover_pos_x = 40, cover_pos_y = 50 }, false, "song.wav");
            game.Run("key Enter", "frames 2");
            Assert.Equal("nothing to drag\n", game.Run("drag 10 10"));
            game.Run("key F5");
            string screen = game.Screen();
            // The now-playing title must appear after the menu's REPLACE LEVEL BGM in the screen
            // dump, at (857, 540).
            Assert.True(screen.IndexOf("REPLACE LEVEL BGM") < screen.IndexOf("text \"song\" at (857, 540)"), screen);

            void AssertSizeShown(int size)
            {
                Assert.Equal(size, game.Saved("cover_size").Value<float>());
                Assert.Contains($"slider 1 value {size} (10..120)", game.Screen());
                Assert.Contains($"text \"{size}\"", game.Screen());
            }
            game.Run("click DISPLAY", "slide 1 60");
            AssertSizeShown(60);
            game.Run("drag 192 -108", "scroll 1");
            Assert.Equal(50f, game.Saved("cover_pos_x").Value<float>(), 1);
            Assert.Equal(60f, game.Saved("cover_pos_y").Value<float>(), 1);
            AssertSizeShown(62);

            // P turns on key adjustment. RightArrow adds 1 to x (50 to 51), Shift+UpArrow takes
            // 0.25 from y (60 to 59.75), and each Minus or Equals changes the size by 2 (62 - 2 -
            // 2 + 2 = 60). Pressing P again turns it off, so the next arrow leaves x at 51.
            game.Run("key P", "key RightArrow", "key LeftShift UpArrow", "key Minus", "key Minus", "key Equals");
            Assert.Equal(51f, game.Saved("cover_pos_x").Value<float>(), 1);
            Assert.Equal(59.75f, game.Saved("cover_pos_y").Value<float>(), 1);
            AssertSizeShown(60);
            game.Run("key P", "key RightArrow");
            Assert.Equal(51f, game.Saved("cover_pos_x").Value<float>(), 1);

            // ADJUST COVER hides the whole menu and shows only the hint. A drag of -96 pixels
            // moves x by 5 percent, from 51 to 46, and DONE closes the menu completely.
            game.Run("click DISPLAY", "click ADJUST COVER");
            screen = game.Screen();
            Assert.DoesNotContain("REPLACE LEVEL BGM", screen);
            Assert.DoesNotContain("button \"DISPLAY\"", screen);
            Assert.Contains("Drag the cover row", screen);
            game.Run("drag -96 0", "click DONE");
            Assert.Equal(46f, game.Saved("cover_pos_x").Value<float>(), 1);
            Assert.False(MonoSingleton<GameStateManager>.Instance.IsStateActive("lccb_f5_menu"));
            Assert.DoesNotContain("Drag the cover row", game.Screen());
        }

        [Fact]
        public void HotkeysActWithTheMenuOpenOrNotAndRebindingTakesEffectAtOnce()
        {
            using var game = Level(new { bgm_key_next = "M" }, false, "a.wav", "b.wav");
            // M is the configured next-track key, so it moves the selection from a to b before
            // Enter plays it. Backspace then stops playback. L, N and G toggle lyrics, now playing
            // and language with the menu shut.
            game.Run("key M", "key Enter", "frames 2");
            Assert.Equal("LCCB_b", Bgm.clip.name);
            game.Run("key Backspace");
            Assert.False(Bgm.isPlaying);
            game.Run("key L", "key N", "key G");
            Assert.False(game.Saved("enabled").Value<bool>());
            Assert.False(game.Saved("now_playing_enabled").Value<bool>());
            Assert.Equal("zh", game.Saved("language").Value<string>());

            // With the menu open, K followed by Escape abandons a rebind, and L still works as the
            // lyrics toggle.
            game.Run("key F5", "key K", "key Escape", "key L");
            Assert.True(game.Saved("enabled").Value<bool>());
            // K opens the rebind prompt, in Chinese because G switched the language. 6 picks the
            // lyrics action and J becomes its key, saved as bgm_key_lyrics; from then on J toggles
            // lyrics and L no longer does.
            game.Run("key K");
            Assert.Contains("按 1-8", game.Screen());
            game.Run("key Digit6", "key J");
            Assert.Equal("J", game.Saved("bgm_key_lyrics").Value<string>());
            game.Run("key J");
            Assert.False(game.Saved("enabled").Value<bool>());
            game.Run("key L");
            Assert.False(game.Saved("enabled").Value<bool>());
        }
    }
}
