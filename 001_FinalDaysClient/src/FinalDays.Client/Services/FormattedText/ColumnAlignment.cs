/*
 * A two-valued horizontal alignment, Left or Right, for formatted text.
 */
namespace FinalDays.Client.Services.FormattedText
{
    enum ColumnAlignment
    {
        Left,
        Right
    }
}
