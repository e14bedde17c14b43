namespace FinalDays.Server.Services.Maps.Generation
{
    internal class EscapeMapGenerationOptions : MapGenerationOptions
    {
        /// <summary>
        /// The last floor of the mission ends at a different exit.
        /// </summary>
        public bool IsFinalStage { get; set; }

        public EscapeMapGenerationOptions(string mapName, int seed)
            : base(mapName, seed)
        {
        }
    }
}
