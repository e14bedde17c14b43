/*
 * Wraps a rectangular sensor body in the physics world, which reports overlaps without pushing
 * anything. Disposing removes the body from the world it was created in.
 */
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FinalDays.Common.Services.Map;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Server.Models
{
    internal class MapSensor : IDisposable
    {
        private readonly World _physicsWorld;

        public Body Body { get; }

        public MapSensor(World physicsWorld, SensorDetail sensorDetail) :
            this(physicsWorld, sensorDetail.Position, sensorDetail.Size)
        {
        }

        public MapSensor(World physicsWorld, Vector2 position, Vector2 size)
        {
            _physicsWorld = physicsWorld;
            // The sensor itself is passed as the body's user data, so contact handlers can get
            // back to this object from the body.
            Body = BodyFactory.CreateRectangle(physicsWorld, size.X, size.Y, 1f, position, 0f, BodyType.Dynamic, this);
            Body.IsSensor = true;
            // Only fixtures in Category.Cat5 register contacts with this sensor.
            Body.CollidesWith = Category.Cat5;
        }

        public void Dispose()
        {
            _physicsWorld.RemoveBody(Body);
        }
    }
}
