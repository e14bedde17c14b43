/*
 * Extends the basic tile map with fog-of-war and ambient light settings, plus the light sources
 * and game objects linked to the map.
 */
using System.Collections.Generic;
using FinalDays.Common.Models.GameObjects;

namespace FinalDays.Common.Models
{
    public interface IMap : IBasicMap
    {
        bool HasFogOfWar { get; }
        float AmbientLightLevel { get; }
        IList<LightSource> Lights { get; }
        IList<GameObject> LinkedObjects { get; }
    }
}
