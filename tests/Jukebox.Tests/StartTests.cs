/*
 * Checks the config file life cycle: the first start writes default settings to the config path,
 * and a later Start reads an edited value back instead of overwriting it. Values sit under a
 * "settings" object in the file.
 */
using System.IO;
using Jukebox.LimbusCompany;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jukebox.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartWritesTheEmbeddedDefaultAndASecondStartKeepsAnEditedValue()
        {
            using var game = new TestGame();
            Assert.True(File.Exists(game.ConfigFile));
            Assert.Equal(game.ConfigFile, LimbusCompanyLyrics.Settings.FilePath);
            Assert.Equal(40f, game.Saved("font_size").Value<float>());
            Assert.Equal("F5", game.Saved("bgm_key_toggle").Value<string>());

            JObject root = JObject.Parse(File.ReadAllText(game.ConfigFile));
            root["settings"]["font_size"] = 55;
            File.WriteAllText(game.ConfigFile, root.ToString());
            game.Start();

            Assert.Equal(55f, LimbusCompanyLyrics.Settings.FontSize);
            Assert.Equal(55f, game.Saved("font_size").Value<float>());
        }
    }
}
