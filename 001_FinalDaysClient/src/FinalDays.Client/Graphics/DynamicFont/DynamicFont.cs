/*
 * Grows a SpriteFont at runtime, starting from an existing font's texture and glyph tables.
 * AddGlyphsIfMissing queues unseen characters under a lock, so it can be called from other
 * threads. Each Update call does two things: it picks up a finished background import, and it
 * starts a new import for the queued batch. The import renders glyphs through the GDI+ importer,
 * packs them into the shared bitmap and builds a replacement SpriteFont. Update must be called
 * repeatedly, because only one import runs at a time and results appear on a later call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Graphics.DynamicFont.Import;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics.DynamicFont
{
    public class DynamicFont : IDisposable
    {
        private readonly GraphicsDevice _graphicsDevice;
        private readonly FontImportOptions _options;
        private readonly GdiPlusFontImporter _fontImporter;
        /// <summary>
        /// Holds characters already in the font or already handed to an import, so none is queued
        /// or rendered twice.
        /// </summary>
        private readonly HashSet<char> _processedCharacters;
        /// <summary>
        /// The running import, or null when idle.
        /// </summary>
        private Task<SpriteFont> _task;
        /// <summary>
        /// CPU-side atlas that each import packs into; the packer's result replaces it.
        /// </summary>
        private BitmapContent _bitmap;
        /// <summary>
        /// _characters, _glyphBounds, _cropping and _kerning are parallel lists that share indices.
        /// They are the existing font's own list objects, mutated in place. _characters must stay
        /// sorted, because insert positions are found by binary search.
        /// </summary>
        private readonly List<char> _characters;
        private readonly List<Rectangle> _glyphBounds;
        private readonly List<Rectangle> _cropping;
        private readonly List<Vector3> _kerning;
        private readonly List<Glyph> _glyphs;
        private readonly int _lineSpacing;
        private readonly float _spacing;
        private readonly char? _defaultCharacter;

        public SpriteFont SpriteFont { get; private set; }

        private string Description => string.Format("{0} {1}pt", _options.FontName, _options.Size);
        
        private readonly HashSet<char> _queuedCharacters = new HashSet<char>();
        private readonly object _queueLock = new object();

        public DynamicFont(GraphicsDevice graphicsDevice, FontImportOptions options, RawSpriteFont existingFont)
        {
            _graphicsDevice = graphicsDevice;
            _options = options;

            // With FileName null and FontName "Arial", the path is Content/Fonts/Arial.ttf.
            string fontPath = System.IO.Path.Combine("Content", "Fonts", (_options.FileName ?? _options.FontName) + ".ttf");
            if (!System.IO.File.Exists(fontPath))
            {
                throw new ContentLoadException("Cound not find \"" + fontPath + "\" font file!");
            }

            // Copies the existing atlas pixels so new glyphs can be packed around them.
            _bitmap = new PixelBitmapContent<Color>(existingFont.Texture.Width, existingFont.Texture.Height);
            _bitmap.SetPixelData(existingFont.Texture.Data);

            _characters = existingFont.Characters;
            _glyphBounds = existingFont.GlyphBounds;
            _cropping = existingFont.Cropping;
            _kerning = existingFont.Kerning;
            // Existing glyphs carry only their bounds, which tell the packer which atlas areas are
            // taken.
            _glyphs = new List<Glyph>(_characters.Count);
            for (var i = 0; i < _characters.Count; i++)
            {
                _glyphs.Add(new Glyph(_characters[i], null, _glyphBounds[i]));
            }
            _lineSpacing = existingFont.LineSpacing;
            _spacing = existingFont.Spacing;
            _defaultCharacter = existingFont.DefaultCharacter;

            var tex = new Texture2D(_graphicsDevice, existingFont.Texture.Width, existingFont.Texture.Height);
            tex.SetData(existingFont.Texture.Data);
            SpriteFont = new SpriteFont(tex, _glyphBounds, _cropping, _characters, _lineSpacing, _spacing, _kerning, _defaultCharacter);
            // Seeded with the existing characters so they are never re-imported.
            _processedCharacters = new HashSet<char>(_characters);

            _fontImporter = new GdiPlusFontImporter(_options, fontPath);
        }

        public void AddGlyphsIfMissing(string text)
        {
            lock (_queueLock)
            {
                for (var i = 0; i < text.Length; i++)
                {
                    var character = text[i];
                    // Control characters below space are skipped.
                    if (character < 32)
                    {
                        continue;
                    }
                    // Lone UTF-16 surrogate halves are skipped, so characters outside the BMP are
                    // never queued.
                    if ((character >= 0xD800) && (character <= 0xDFFF))
                    {
                        continue;
                    }

                    if (!_processedCharacters.Contains(character) && !_queuedCharacters.Contains(character))
                    {
                        _queuedCharacters.Add(character);
                    }
                }
            }
        }

        public void Update()
        {
            // Collects a finished import first; a null result means nothing was imported, so the
            // current font stays.
            if (_task != null)
            {
                if (!_task.IsCompleted)
                    return;

                // The task is complete, so this does not block, but an exception thrown in
                // AddToSpriteFont surfaces here.
                var tex = _task.Result;
                if (tex != null)
                {
                    SpriteFont = tex;
                }
                _task = null;
                Logger.Instance.Debug(Description + " dynamic font was updated");
            }
            List<char> toAdd;
            lock (_queueLock)
            {
                if (_queuedCharacters.Count == 0)
                    return;

                // Snapshots and clears the queue under the lock. Characters added meanwhile go
                // into the next batch, and marking them processed stops them being queued again.
                toAdd = _queuedCharacters.ToList();
                _queuedCharacters.Clear();
                foreach (var character in toAdd)
                {
                    _processedCharacters.Add(character);
                }
            }

            // Runs off the calling thread. The lists and _bitmap are touched by this task while it
            // runs, since Update starts no second task until it completes.
            _task = Task.Run(() => AddToSpriteFont(toAdd));
        }

        private SpriteFont AddToSpriteFont(ICollection<char> characters)
        {
            Logger.Instance.Debug(string.Format(
                "Adding {0} glyph(s) to {1} dynamic font: {2}",
                characters.Count,
                Description,
                string.Join("", characters)));

            var glyphs = _fontImporter.Import(characters);

            if (glyphs.Length == 0)
            {
                // Update then keeps the old font, and these characters stay marked processed, so
                // they are not retried.
                return null;
            }

            foreach (var t in glyphs)
            {
                GlyphCropper.Crop(t);
            }

            _bitmap = GlyphPacker.ArrangeGlyphs(glyphs, true, false, _bitmap, _glyphs);

            foreach (var glyph in glyphs)
            {
                // BinarySearch returns the complement of the insertion index when the character is
                // absent. With ['A','C'], inserting 'B' gives ~1 = -2, and ~(-2) = 1. A present
                // character yields an index of 0 or more, so ~ makes it negative.
                var idx = ~_characters.BinarySearch(glyph.Character);
                if (idx < 0)
                    throw new Exception(string.Format("Character U+{0:X4} already exists! This should not happen!",
                        (int) glyph.Character));

                _characters.Insert(idx, glyph.Character);
                _glyphBounds.Insert(idx, glyph.Subrect);
                // The top offset is measured from the importer's smallest YOffset. For example,
                // YOffset 3 and YOffsetMin -2 give 5.
                var y = unchecked((int) glyph.YOffset - _fontImporter.YOffsetMin);
                var crop = new Rectangle((int) glyph.XOffset, y, (int) glyph.XAdvance, y + glyph.Subrect.Height);
                _cropping.Insert(idx, crop);
                // With kerning on, the glyph's A, B and C widths are used. Otherwise there are
                // zero side bearings and the subrect width as the body.
                Vector3 kerning = _options.UseKerning
                    ? new Vector3(glyph.CharacterWidths.A, glyph.CharacterWidths.B, glyph.CharacterWidths.C)
                    : new Vector3(0f, glyph.Subrect.Width, 0f);
                _kerning.Insert(idx, kerning);
            }
            // The new texture holds the whole bitmap. The new SpriteFont is built from the same
            // mutated lists.
            var texture = new Texture2D(_graphicsDevice, _bitmap.Width, _bitmap.Height);
            texture.SetData(_bitmap.GetPixelData());
            return new SpriteFont(texture, _glyphBounds, _cropping, _characters, _lineSpacing, _spacing, _kerning, _defaultCharacter);
        }

        public void Dispose()
        {
            _fontImporter.Dispose();
        }
    }
}
