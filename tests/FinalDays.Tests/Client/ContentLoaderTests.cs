using System;
using System.IO;
using System.Linq;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Graphics;
using FinalDays.Client.Graphics.BMFont;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace FinalDays.Tests.Client
{
    /// <summary>
    /// The loaders' reading of the placeholder content copied beside the tests (what needs no graphics device),
    /// with asset names written as the game writes them.
    /// </summary>
    public class ContentLoaderTests
    {
        private readonly ContentManager _content =
            new ContentManager(new GameServiceContainer(), Path.Combine(AppContext.BaseDirectory, "Content"));

        [Fact]
        public void ReadRawBMFont_TakesGlyphsOffsetsAdvancesAndLineHeightFromTheFnt_AndItsPage()
        {
            RawSpriteFont font = BMFontLoader.ReadRawBMFont(_content, "Fonts\\SmallFont", 1.5f, '?');

            Assert.Equal(103, font.Characters.Count);
            Assert.Equal(font.Characters.OrderBy(c => c), font.Characters);
            int h = font.Characters.IndexOf('H');
            Assert.Equal(new Rectangle(27, 50, 8, 11), font.GlyphBounds[h]);
            Assert.Equal(new Rectangle(0, 2, 8, 11), font.Cropping[h]);
            Assert.Equal(new Vector3(0, 8, 0), font.Kerning[h]);
            Assert.Equal(18, font.LineSpacing);
            Assert.Equal(1.5f, font.Spacing);
            Assert.Equal('?', font.DefaultCharacter);
            Assert.Equal(128, font.Texture.Width);
            Assert.Equal(128 * 128 * 4, font.Texture.Data.Length);
        }

        [Fact]
        public void ReadRawSpriteFont_ReadsTheBuiltFontsGlyphTablesAndColourTexture()
        {
            RawSpriteFont font = _content.ReadRawSpriteFont("Fonts\\Normal_Medium");

            // Normal_Medium.spritefont: characters 32 to 126 and eight others, default '?', spacing 0.
            Assert.Equal(Enumerable.Range(32, 95).Select(c => (char)c).Concat("±µ»←↑→↓∞"), font.Characters);
            Assert.Equal(103, font.GlyphBounds.Count);
            Assert.Equal(103, font.Cropping.Count);
            Assert.Equal(103, font.Kerning.Count);
            Assert.Equal('?', font.DefaultCharacter);
            Assert.Equal(0f, font.Spacing);
            Assert.True(font.LineSpacing > 0);
            Assert.Equal(font.Texture.Width * font.Texture.Height * 4, font.Texture.Data.Length);
            Rectangle h = font.GlyphBounds[font.Characters.IndexOf('H')];
            Assert.True(h.Width > 0 && h.Right <= font.Texture.Width && h.Bottom <= font.Texture.Height);
        }

        [Fact]
        public void AMissingAsset_FailsWithContentLoadException_BeforeAnyGraphicsAreNeeded()
        {
            Assert.Throws<ContentLoadException>(() => _content.LoadRaw<Texture2D>("Textures\\missing"));
            Assert.Throws<ContentLoadException>(() => _content.LoadRaw<SoundEffect>("Sounds\\missing"));
            Assert.Throws<ContentLoadException>(() => _content.LoadTileSheet("Tiles\\missing", 32));
            Assert.Throws<ContentLoadException>(() => SpriteSheetLoader.LoadSpriteSheet(_content, "Sprites\\missing"));
            Assert.Throws<ContentLoadException>(() => BMFontLoader.ReadRawBMFont(_content, "Fonts\\missing", 0f, '?'));
            Assert.Throws<ContentLoadException>(() => _content.ReadRawSpriteFont("Fonts\\missing"));
        }

        [Fact]
        public void ReadRawSpriteFont_RefusesAFileThatIsNotXnb()
        {
            // A BMFont descriptor asked for by its full name is found, but it is no XNB.
            Assert.Throws<ContentLoadException>(() => _content.ReadRawSpriteFont("Fonts\\SmallFont.fnt"));
        }
    }
}
