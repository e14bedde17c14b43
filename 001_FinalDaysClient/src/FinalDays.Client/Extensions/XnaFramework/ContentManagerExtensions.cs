using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FinalDays.Client.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace FinalDays.Client.Extensions.XnaFramework
{
    /// <summary>
    ///     Loads assets straight from their source files (PNG, WAV, OGG, SpriteFont xnb) under the content root.
    /// </summary>
    public static class ContentManagerExtensions
    {
        private static readonly string[] TextureExtensions = { ".png", ".jpg", ".bmp" };
        private static readonly string[] SoundExtensions = { ".wav" };
        private static readonly string[] SongExtensions = { ".ogg" };

        /// <summary>
        ///     Loads a texture (PNG), sound effect (WAV) or song (OGG); the asset name has no extension.
        /// </summary>
        public static T LoadRaw<T>(this ContentManager contentManager, string assetName) where T : class
        {
            if (typeof(T) == typeof(Texture2D))
            {
                using (Stream stream = File.OpenRead(FindFile(contentManager, assetName, TextureExtensions)))
                {
                    return Texture2D.FromStream(GetGraphicsDevice(contentManager), stream, DefaultColorProcessors.PremultiplyAlpha) as T;
                }
            }
            if (typeof(T) == typeof(SoundEffect))
            {
                using (Stream stream = File.OpenRead(FindFile(contentManager, assetName, SoundExtensions)))
                {
                    SoundEffect soundEffect = SoundEffect.FromStream(stream);
                    soundEffect.Name = assetName;
                    return soundEffect as T;
                }
            }
            if (typeof(T) == typeof(Song))
            {
                string path = FindFile(contentManager, assetName, SongExtensions);
                return Song.FromUri(assetName, new Uri(path, UriKind.Relative)) as T;
            }

            throw new NotSupportedException("Cannot load raw assets of type " + typeof(T).Name);
        }

        /// <summary>
        ///     Reads a SpriteFont xnb (uncompressed, Color texture) without making a GPU texture.
        /// </summary>
        public static RawSpriteFont ReadRawSpriteFont(this ContentManager contentManager, string assetName)
        {
            using (var reader = new BinaryReader(File.OpenRead(FindFile(contentManager, assetName, new[] { ".xnb" })), Encoding.UTF8))
            {
                if (new string(reader.ReadChars(3)) != "XNB")
                {
                    throw new ContentLoadException(assetName + " is not an XNB file.");
                }
                reader.ReadByte(); // target platform
                reader.ReadByte(); // version
                if ((reader.ReadByte() & 0xC0) != 0)
                {
                    throw new ContentLoadException(assetName + " is compressed; build it uncompressed.");
                }
                reader.ReadInt32(); // file size

                int readerCount = reader.Read7BitEncodedInt();
                for (int i = 0; i < readerCount; i++)
                {
                    reader.ReadString();
                    reader.ReadInt32();
                }
                reader.Read7BitEncodedInt(); // shared resources
                reader.Read7BitEncodedInt(); // SpriteFont type id

                reader.Read7BitEncodedInt(); // Texture2D type id
                var surfaceFormat = (SurfaceFormat)reader.ReadInt32();
                if (surfaceFormat != SurfaceFormat.Color)
                {
                    throw new ContentLoadException(assetName + " texture is " + surfaceFormat + "; build it with TextureFormat=Color.");
                }
                int width = reader.ReadInt32();
                int height = reader.ReadInt32();
                int levelCount = reader.ReadInt32();
                byte[] data = reader.ReadBytes(reader.ReadInt32());
                for (int i = 1; i < levelCount; i++)
                {
                    reader.ReadBytes(reader.ReadInt32());
                }

                var font = new RawSpriteFont
                {
                    Texture = new RawTexture(width, height, data),
                    GlyphBounds = ReadList(reader, ReadRectangle),
                    Cropping = ReadList(reader, ReadRectangle),
                    Characters = ReadList(reader, r => r.ReadChar()),
                    LineSpacing = reader.ReadInt32(),
                    Spacing = reader.ReadSingle(),
                    Kerning = ReadList(reader, r => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())),
                };
                if (reader.ReadBoolean())
                {
                    font.DefaultCharacter = reader.ReadChar();
                }

                return font;
            }
        }

        /// <summary>
        ///     Loads a tile sheet image cut into square tiles of the given size (row by row).
        /// </summary>
        public static TileSheet LoadTileSheet(this ContentManager contentManager, string assetName, int tileSize)
        {
            return new TileSheet(contentManager.LoadRaw<Texture2D>(assetName), tileSize);
        }

        /// <summary>
        ///     Gives the path of an asset's file: the content root, the name with '/' separators, and the first
        ///     of the extensions whose file exists (or the name as given, if it already ends with one).
        /// </summary>
        internal static string FindFile(ContentManager contentManager, string assetName, string[] extensions)
        {
            string path = Path.Combine(contentManager.RootDirectory, assetName.Replace('\\', '/'));
            foreach (string extension in extensions)
            {
                if (File.Exists(path + extension))
                {
                    return path + extension;
                }
            }
            if (File.Exists(path))
            {
                return path;
            }

            throw new ContentLoadException("Could not find asset \"" + path + "\" (" + string.Join(", ", extensions) + ")");
        }

        internal static GraphicsDevice GetGraphicsDevice(ContentManager contentManager)
        {
            var service = (IGraphicsDeviceService)contentManager.ServiceProvider.GetService(typeof(IGraphicsDeviceService));
            return service.GraphicsDevice;
        }

        private static List<T> ReadList<T>(BinaryReader reader, Func<BinaryReader, T> readItem)
        {
            reader.Read7BitEncodedInt(); // list type id
            int count = reader.ReadInt32();
            var list = new List<T>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(readItem(reader));
            }
            return list;
        }

        private static Rectangle ReadRectangle(BinaryReader reader)
        {
            return new Rectangle(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        }
    }
}
