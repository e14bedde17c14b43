namespace FinalDays.Server.Services.Maps.Generation
{
    internal class EradicationMapGenerationOptions : MapGenerationOptions
    {
        public EradicationMapGenerationOptions(string mapName, int seed)
            : base(mapName, seed)
        {
        }
    }
}
