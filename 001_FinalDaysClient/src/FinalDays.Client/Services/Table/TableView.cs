/*
 * Builds a framed table: header, an 8-pixel gap, body and, when a footer is given, a 16-pixel gap
 * and the footer. These are centred in a CentredRowsView inside a FrameCellView with its default
 * padding and background. The string constructor renders the header in MediumTitleFont and the
 * footer in light gray LargeFont. A null footer adds neither the gap nor a footer cell.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class TableView
    {
        private static readonly SpacerCellView HeaderSpacing = new SpacerCellView(8);
        private static readonly SpacerCellView FooterSpacing = new SpacerCellView(16);

        private readonly FrameCellView _table;

        /// <summary>
        /// Applied only by DrawBelowScore; DrawCentred ignores it.
        /// </summary>
        public Vector2 Offset { get; set; }

        public TableView(string header, ICellView body, string footer = null)
            : this(new TextCellView(header, ContentProvider.MediumTitleFont), body, footer == null ? null : new TextCellView(footer, ContentProvider.LargeFont, Color.LightGray))
        {
        }

        public TableView(ICellView header, ICellView body, ICellView footer = null)
        {
            var cells = new List<ICellView> { header, HeaderSpacing, body };

            if (footer != null)
            {
                cells.Add(FooterSpacing);
                cells.Add(footer);
            }

            _table = new FrameCellView(new CentredRowsView(cells));
        }

        public void DrawCentred(SpriteBatch spriteBatch, GraphicsDevice graphicsDevice, float alpha = 1)
        {
            _table.Draw(spriteBatch, GetCentrePosition(graphicsDevice), alpha);
        }

        public void DrawBelowScore(SpriteBatch spriteBatch, GraphicsDevice graphicsDevice, float alpha = 1)
        {
            Vector2 position = GetCentrePosition(graphicsDevice);

            float bottomScoreSize = 66;

            // Moves the table up to Y 66 only when at least 66 pixels would remain below it. On a
            // 720-high viewport, a 400-high table sits at 66 (720 − 466 = 254). A 600-high table
            // stays centred at 60 (720 − 666 = 54).
            if (graphicsDevice.Viewport.Height - (_table.Size.Y + bottomScoreSize) >= bottomScoreSize)
            {
                position.Y = bottomScoreSize;
            }

            position += Offset;

            _table.Draw(spriteBatch, position, alpha);
        }

        private Vector2 GetCentrePosition(GraphicsDevice graphicsDevice)
        {
            // Splits the leftover space evenly on each axis, so the result can be fractional.
            return new Vector2((graphicsDevice.Viewport.Width - _table.Size.X) / 2, (graphicsDevice.Viewport.Height - _table.Size.Y) / 2);
        }
    }
}
