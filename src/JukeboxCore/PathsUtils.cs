/*
 * Resolves the song folder on every read, so later changes to Paths.GameRootPath apply.
 */
using System.IO;
using BepInEx;

namespace JukeboxCore.Utils
{
    public static class PathsUtils
    {
        // 自定义音乐文件夹：游戏根目录下的 Cybergrind/Music。
        public static string MusicPath => Path.Combine(Paths.GameRootPath, "Cybergrind", "Music");
    }
}
