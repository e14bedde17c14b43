// Replacement for Farseer's ConvertUnits helper, written for Final Days from the game's calls:
// converts between display pixels and simulation units (32 pixels = 1 unit = 1 map tile).
using Microsoft.Xna.Framework;

namespace FarseerPhysics
{
    public static class ConvertUnits
    {
        private const float DisplayUnitsPerSimUnit = 32f;
        private const float SimUnitsPerDisplayUnit = 1f / DisplayUnitsPerSimUnit;

        public static float ToDisplayUnits(float simUnits) => simUnits * DisplayUnitsPerSimUnit;

        public static float ToDisplayUnits(int simUnits) => simUnits * DisplayUnitsPerSimUnit;

        public static Vector2 ToDisplayUnits(Vector2 simUnits) => simUnits * DisplayUnitsPerSimUnit;

        public static float ToSimUnits(float displayUnits) => displayUnits * SimUnitsPerDisplayUnit;

        public static float ToSimUnits(int displayUnits) => displayUnits * SimUnitsPerDisplayUnit;

        public static Vector2 ToSimUnits(Vector2 displayUnits) => displayUnits * SimUnitsPerDisplayUnit;
    }
}
