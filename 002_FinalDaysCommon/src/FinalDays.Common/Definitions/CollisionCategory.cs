/*
 * Names the Farseer physics collision categories that game bodies are sorted into.
 */
using FarseerPhysics.Dynamics;

namespace FinalDays.Common.Definitions
{
    public static class CollisionCategory
    {
        /// <summary>
        /// Each value is one Farseer collision bit, so categories can be OR-ed together into
        /// collision masks; Cat9 to Cat29 are not assigned here.
        /// </summary>
        public const Category Default = Category.Cat1,
                              Items = Category.Cat2,
                              NPCs = Category.Cat3,
                              Doors = Category.Cat4,
                              Players = Category.Cat5,
                              Objects = Category.Cat6,
                              Splats = Category.Cat7,
                              Grenades = Category.Cat8,
                              MaskWalls = Category.Cat30,
                              Walls = Category.Cat31;
    }
}
