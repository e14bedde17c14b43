/*
 * Wall bit flags; as powers of two they combine, e.g. Vertical|Horizontal gives 3.
 */
using System;

namespace FinalDays.Server.Services.Maps.Generation
{
    [Flags]
    enum WallFlags
    {
        None = 0,
        Vertical = 1,
        Horizontal = 2,
        VerticalSeparator = 4,
        HorizontalSeparator = 8
    }
}
