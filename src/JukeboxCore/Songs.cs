/*
 * Describes songs by their metadata. The file-backed kind keeps its audio file and fills in title,
 * artist and cover from the file's tags through TagLib. It falls back to the file name, an empty
 * artist and no cover whenever a tag is missing or reading fails.
 */
using System;
using System.IO;
using JukeboxCore.Songs.Interfaces;
using UnityEngine;

namespace JukeboxCore.Songs.Interfaces
{
    public interface IJukeboxSongMetadata
    {
        string Title { get; }
        string Artist { get; }
        Sprite Icon { get; }
    }
}

namespace JukeboxCore.Songs.Models
{
    public class JukeboxSong
    {
        public JukeboxSong(IJukeboxSongMetadata metadata)
        {
            Metadata = metadata;
        }

        public IJukeboxSongMetadata Metadata { get; }
    }

    public sealed class JukeboxCustomSongFiles
    {
        public JukeboxCustomSongFiles(FileInfo main)
        {
            Main = main;
        }

        /// <summary>The song's audio file.</summary>
        public FileInfo Main { get; }
    }

    /// <summary>A song from a file: title and artist from its tags, else from its file name.</summary>
    public sealed class JukeboxCustomSongMetadata : IJukeboxSongMetadata
    {
        public JukeboxCustomSongMetadata(FileInfo main)
        {
            Files = new JukeboxCustomSongFiles(main);
            // Defaults are set first, so "Night Drive.mp3" with no tags is titled "Night Drive".
            // Non-empty tags then replace them, and any value set before an exception stays.
            Title = Path.GetFileNameWithoutExtension(main.Name);
            Artist = string.Empty;
            try
            {
                using (TagLib.File file = TagLib.File.Create(main.FullName))
                {
                    TagLib.Tag tag = file.Tag;
                    if (!string.IsNullOrEmpty(tag?.Title)) Title = tag.Title;
                    if (!string.IsNullOrEmpty(tag?.FirstPerformer)) Artist = tag.FirstPerformer;
                    TagLib.IPicture[] pictures = tag?.Pictures;
                    if (pictures != null && pictures.Length > 0)
                    {
                        // Starts at 2x2; LoadImage resizes it to the picture's own size. Only the
                        // first picture is used.
                        var texture = new Texture2D(2, 2);
                        // A texture that fails to decode is destroyed, leaving Icon null.
                        if (texture.LoadImage(pictures[0].Data.Data))
                            Icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                        else UnityEngine.Object.Destroy(texture);
                    }
                }
            }
            catch (Exception)
            {
                // Untagged or unreadable files keep the file-name title.
            }
        }

        public JukeboxCustomSongFiles Files { get; }
        public string Title { get; }
        public string Artist { get; }
        public Sprite Icon { get; }
    }
}
