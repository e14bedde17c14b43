/*
 * Holds the settings for one map generation, with its name, seed, size, floor theme and densities
 * for corridor content and lighting.
 */
namespace FinalDays.Server.Services.Maps.Generation
{
    internal abstract class MapGenerationOptions
    {
        public string MapName { get; }

        public int Seed { get; }

        public int CellWidth { get; set; }

        public int CellHeight { get; set; }

        public FloorTheme FloorTheme { get; set; }

        // 0 to 1.
        public float CorridorItemDensity { get; set; } = 0.15f;

        // 0 to 1.
        public float CorridorEnemyDensity { get; set; } = 0.2f;

        // 0 to 1.
        public float LightingChance { get; set; } = 0.85f;

        /// <summary>
        /// Only the name and seed are set here, so CellWidth and CellHeight stay 0 until they are
        /// assigned.
        /// </summary>
        protected MapGenerationOptions(string mapName, int seed)
        {
            MapName = mapName;
            Seed = seed;
        }
    }
}
