/*
 * Names four orientations: unrotated, then rotated by 90, 180 or 270 degrees.
 */
namespace FinalDays.Server.Services.Maps.Generation
{
    enum OrientationType
    {
        Default,
        Rotate90,
        Rotate180,
        Rotate270
    }
}
