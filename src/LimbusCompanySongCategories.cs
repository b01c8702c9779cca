/*
 * Keeps a sorted list of every folder under PathsUtils.MusicPath, nested ones included, and
 * creates or deletes such folders. Refresh rebuilds the list from disk, and Add and Remove call it
 * in finally, so the list matches the disk whatever they return. File errors are logged as
 * warnings and turned into false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JukeboxCore.Utils;

namespace Jukebox.LimbusCompany
{
    // 歌曲分类：Cybergrind/Music 下的每个子文件夹（任意深度）就是一个分类。
    public static class LimbusCompanySongCategories
    {
        /// <summary>
        /// On Unix the platform set holds only '\0' and '/', so the extra Windows-reserved
        /// characters keep the same names rejected on every platform.
        /// </summary>
        private static readonly char[] InvalidNameChars =
            Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();

        // 分类名：相对 MusicPath 的路径，按不区分大小写排序。
        public static readonly List<string> Categories = new List<string>();

        public static void Refresh()
        {
            Categories.Clear();
            try
            {
                string root = PathsUtils.MusicPath;
                if (!Directory.Exists(root)) return;
                // Nested folders keep the platform separator: root/Rock/Live gives "Rock" and
                // "Rock/Live"; the +1 assumes MusicPath has no trailing separator.
                foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                    Categories.Add(dir.Substring(root.Length + 1));
                Categories.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning("读取歌曲分类失败: " + ex.Message);
            }
        }

        // 名称清洗：去首尾空白并丢掉文件夹名里不允许的字符；什么都不剩时返回空串。
        public static string SanitizeName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            // Characters are filtered before trimming, so "  a/b?  " becomes "ab"; separators are
            // dropped, which means Add only makes top-level folders.
            return new string(raw.Where(c => Array.IndexOf(InvalidNameChars, c) < 0).ToArray()).Trim();
        }

        public static bool Add(string raw)
        {
            string name = SanitizeName(raw);
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                string path = Path.Combine(PathsUtils.MusicPath, name);
                if (Directory.Exists(path)) return false;
                Directory.CreateDirectory(path);
                LimbusCompanyLyrics.Log?.LogInfo("已创建分类: " + name);
                return true;
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning("创建分类失败: " + ex.Message);
                return false;
            }
            finally
            {
                Refresh();
            }
        }

        // deleteSongs 为 false 时只删除空文件夹。
        public static bool Remove(string category, bool deleteSongs)
        {
            if (string.IsNullOrEmpty(category)) return false;
            try
            {
                string path = Path.Combine(PathsUtils.MusicPath, category);
                if (!Directory.Exists(path)) return false;
                // Without deleteSongs, a non-empty folder throws IOException, which is caught
                // below and gives false and a warning.
                Directory.Delete(path, deleteSongs);
                LimbusCompanyLyrics.Log?.LogInfo("已删除分类: " + category);
                return true;
            }
            catch (Exception ex)
            {
                LimbusCompanyLyrics.Log?.LogWarning("删除分类失败: " + ex.Message);
                return false;
            }
            finally
            {
                Refresh();
            }
        }
    }
}
