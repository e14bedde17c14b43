/*
 * Turns map object entries into live server objects. The constructor fills a table that maps three
 * object types to constructors bound to the server. Create looks up the entry's type, builds the
 * object at the entry's position and rotation, and adds it to the server's object collection.
 * Entry types without a table row are skipped without error.
 */
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace FinalDays.Server.Services.Maps
{
    internal class MapObjectFactory
    {
        private readonly GameServer _server;
        /// <summary>
        /// To support a new placeable map object, add its type here; Create needs no change.
        /// </summary>
        private readonly Dictionary<MapObjectType, Func<Vector2, float, GameObject>> _mapObjectStrategy;

        public MapObjectFactory(GameServer server)
        {
            _server = server;

            _mapObjectStrategy = new Dictionary<MapObjectType, Func<Vector2, float, GameObject>>
            {
                {
                    MapObjectType.TrainingDummy,
                    (position, rotation) => new ServerTrainingDummy(_server, position, rotation)
                },
                {
                    MapObjectType.TankTrap,
                    (position, rotation) => new ServerTankTrap(_server, position, rotation)
                },
                {
                    MapObjectType.BurningBarrel,
                    (position, rotation) => new ServerBurningBarrel(_server, position, rotation)
                }
            };
        }

        public void Create(ObjectDetail objectDetail)
        {
            if (!_mapObjectStrategy.TryGetValue(objectDetail.Type, out var createFunc))
                return;

            var gameObject = createFunc.Invoke(objectDetail.Position, objectDetail.Rotation);
            // The object is registered with the server at once, so it takes part in the next
            // server update.
            _server.GameObjects.Add(gameObject);
        }
    }
}
