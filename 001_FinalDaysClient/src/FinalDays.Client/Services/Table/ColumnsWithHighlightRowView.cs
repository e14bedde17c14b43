/*
 * Draws a translucent yellow band behind one row of a text-column table, then draws the columns on
 * top of it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class ColumnsWithHighlightRowView : TextColumnsCellView
    {
        private static readonly Color HighlightColor = new Color(255, 255, 80) * 0.4f;

        private readonly int _highlightRow;

        public ColumnsWithHighlightRowView(TextColumnView[] columns, int highlightRow) : base(columns)
        {
            _highlightRow = highlightRow;
        }

        public override void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1)
        {
            // A negative row index turns the highlight off.
            if (_highlightRow >= 0)
            {
                // The row is an index into the first column's lines, header and its spacer
                // included, so with a header the first data row is index 2. The band reaches 2
                // pixels past each side of the table and takes its height from that line's
                // measured text size.
                var linePosition = new Vector2(position.X - 2, position.Y + Columns[0].GetLinePosition(_highlightRow));
                var lineSize = new Vector2(Size.X + 4, Columns[0].GetLineSize(_highlightRow).Y);

                spriteBatch.Draw(ContentProvider.BlankTexture, new Rectangle((int)linePosition.X, (int)linePosition.Y, (int)lineSize.X, (int)lineSize.Y), HighlightColor * alpha);
            }

            // Called after the band so the text is drawn over it.
            base.Draw(spriteBatch, position, alpha);
        }
    }
}
