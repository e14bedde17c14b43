using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using FinalDays.Client.Extensions.XnaFramework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics.BMFont
{
    /// <summary>
    ///     Loads AngelCode BMFont fonts: an XML descriptor (.fnt) and its page image beside it.
    /// </summary>
    public static class BMFontLoader
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(BMFontFile));

        /// <summary>
        ///     Loads a BMFont as a sprite font.
        /// </summary>
        public static SpriteFont LoadBMFont(ContentManager contentManager, string assetName, float spacing, char defaultCharacter)
        {
            RawSpriteFont font = ReadRawBMFont(contentManager, assetName, spacing, defaultCharacter);
            var texture = new Texture2D(ContentManagerExtensions.GetGraphicsDevice(contentManager), font.Texture.Width, font.Texture.Height);
            texture.SetData(font.Texture.Data);
            return new SpriteFont(texture, font.GlyphBounds, font.Cropping, font.Characters, font.LineSpacing, font.Spacing,
                font.Kerning, font.DefaultCharacter);
        }

        /// <summary>
        ///     Reads a BMFont into memory (no GPU texture). Only the first page is used.
        /// </summary>
        public static RawSpriteFont ReadRawBMFont(ContentManager contentManager, string assetName, float spacing, char defaultCharacter)
        {
            string fontFile = ContentManagerExtensions.FindFile(contentManager, assetName, new[] { ".fnt" });
            BMFontFile file;
            using (Stream stream = File.OpenRead(fontFile))
            {
                file = (BMFontFile)Serializer.Deserialize(stream);
            }

            BMFontPage page = file.Pages.First(p => p.ID == 0);
            RawTexture texture;
            using (Stream stream = File.OpenRead(Path.Combine(Path.GetDirectoryName(fontFile), page.File)))
            {
                texture = RawTextureReader.ReadRawTexture(stream);
            }

            var font = new RawSpriteFont
            {
                Texture = texture,
                Characters = new List<char>(),
                GlyphBounds = new List<Rectangle>(),
                Cropping = new List<Rectangle>(),
                Kerning = new List<Vector3>(),
                LineSpacing = file.Common.LineHeight,
                Spacing = spacing,
                DefaultCharacter = defaultCharacter,
            };

            foreach (BMFontChar character in file.Chars.Where(c => c.Page == page.ID && c.ID <= char.MaxValue).OrderBy(c => c.ID))
            {
                font.Characters.Add((char)character.ID);
                font.GlyphBounds.Add(new Rectangle(character.X, character.Y, character.Width, character.Height));
                font.Cropping.Add(new Rectangle(character.XOffset, character.YOffset, character.Width, character.Height));
                font.Kerning.Add(new Vector3(0, character.XAdvance, 0));
            }

            return font;
        }
    }
}
