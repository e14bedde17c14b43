// Replacement for Farseer's BodyFactory, written for Final Days from the game's calls: bodies with one shape.
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Factories
{
    public static class BodyFactory
    {
        public static Body CreateRectangle(World world, float width, float height, float density, Vector2 position,
            float rotation = 0, BodyType bodyType = BodyType.Static, object userData = null)
        {
            var body = new Body(world, position, rotation, bodyType, userData);
            body.CreateFixture(new PolygonShape(PolygonTools.CreateRectangle(width / 2, height / 2), density), userData);
            return body;
        }

        public static Body CreateCircle(World world, float radius, float density, Vector2 position,
            BodyType bodyType = BodyType.Static, object userData = null)
        {
            var body = new Body(world, position, 0, bodyType, userData);
            body.CreateFixture(new CircleShape(radius, density), userData);
            return body;
        }
    }
}
