/*
 * Keeps the client's live game objects keyed by id: server create packets are turned into objects
 * through a per-type factory table, server physics updates are passed to each object's physics
 * corrector, and removals tear objects down and raise ObjectRemoved. Players are also kept in a
 * separate list that Add and Remove keep in step with the dictionary. Every id passed to Remove is
 * remembered, so later create or update packets for it are ignored. A create must arrive before
 * updates for an id, or those updates are dropped. The per-frame Update runs each object's own
 * update, then checks its position with the rectifier.
 */
using FinalDays.Client.Models.GameObjects;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Common;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.PhysicsCorrector;
using FinalDays.Common.Services.Physics;
using System;
using System.Collections;
using System.Collections.Generic;
using FinalDays.Common.Models;

namespace FinalDays.Client.Services.World
{
    internal class GameObjectManager : IEnumerable<GameObject>
    {
        public IReadOnlyList<ClientPlayer> Players => _players;

        public event EventHandler<GameObject> ObjectRemoved;

        public int Count => _gameObjects.Count;

        private readonly GameWorld _gameWorld;
        private readonly Dictionary<int, GameObject> _gameObjects;
        /// <summary>
        /// Nothing shown here clears this set, so a removed id stays blocked from Create and
        /// physics Update for the manager's lifetime. This includes ids that were never present.
        /// </summary>
        private readonly HashSet<int> _removedObjectIds;
        private readonly PositionRectifier _positionRectifier;
        /// <summary>
        /// Indexing this table with an ObjectType that has no entry throws KeyNotFoundException.
        /// Entries that cast the subpacket throw InvalidCastException if the type tag and the
        /// subpacket class disagree; the four entries without a cast pass the base subpacket
        /// through.
        /// </summary>
        private readonly Dictionary<ObjectType, Func<CreateObjectSubpacket, GameObject>>
            _gameObjectFactory;
        private readonly List<ClientPlayer> _players;

        /// <summary>
        /// One instance is reused for every physics update and refilled on each call, so its
        /// contents always reflect the latest update handled.
        /// </summary>
        private readonly PhysicsCorrectionData _physicsCorrectionData = new PhysicsCorrectionData();

        public GameObjectManager(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
            _gameObjects = new Dictionary<int, GameObject>();
            _players = new List<ClientPlayer>();
            _removedObjectIds = new HashSet<int>();
            // The map is read through a lambda, so the rectifier uses whatever map the world holds
            // at check time, not the map at construction.
            _positionRectifier = new PositionRectifier(() => _gameWorld.Map, "Client");
            _gameObjectFactory = new Dictionary<ObjectType, Func<CreateObjectSubpacket, GameObject>>
            {
                {
                    ObjectType.Player,
                    subpacket => new ClientPlayer((CreatePlayerSubpacket) subpacket, _gameWorld)
                },
                {
                    ObjectType.Box,
                    subpacket => new ClientBox((CreateBoxSubpacket) subpacket, _gameWorld)
                },
                {
                    ObjectType.Npc,
                    subpacket => new ClientNpc((CreateNpcSubpacket) subpacket, _gameWorld)
                },
                {
                    ObjectType.PowerUp,
                    subpacket => new ClientPowerUp((CreatePowerUpSubpacket) subpacket, _gameWorld)
                },
                {
                    ObjectType.Door,
                    subpacket => new ClientDoor((CreateDoorSubpacket) subpacket, _gameWorld)
                },
                {
                    ObjectType.Barrel,
                    subpacket => new ClientBarrel(subpacket, _gameWorld)
                },
                {
                    ObjectType.TrainingDummy,
                    subpacket => new ClientTrainingDummy(subpacket, _gameWorld)
                },
                {
                    ObjectType.Grenade,
                    subpacket => new ClientGrenade((CreateGrenadeSubpacket) subpacket, _gameWorld)
                },
                {
                    ObjectType.TankTrap,
                    subpacket => new ClientTankTrap(subpacket, _gameWorld)
                },
                {
                    ObjectType.BurningBarrel,
                    subpacket => new ClientBurningBarrel(subpacket, _gameWorld)
                }
            };
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate id. Create checks for duplicates
        /// first; direct callers must check themselves, and this method does not consult the
        /// removed-id set.
        /// </summary>
        public void Add(GameObject gameObject)
        {
            _gameObjects.Add(gameObject.Id, gameObject);
            if (gameObject is ClientPlayer player)
            {
                _players.Add(player);
            }
        }

        public void Create(CreateObjectSubpacket createObjectSubpacket)
        {
            // The removed check comes first because a removed id is absent from the dictionary and
            // would otherwise be recreated.
            if (WasObjectRemoved(createObjectSubpacket.ObjectId))
            {
                Logger.Instance.Warn(
                    $"Tried to create object that has already been removed! (ID #{createObjectSubpacket.ObjectId})");
                return;
            }
            if (_gameObjects.ContainsKey(createObjectSubpacket.ObjectId))
            {
                Logger.Instance.Warn(
                    $"Tried to create object that already exists! (ID #{createObjectSubpacket.ObjectId} - Existing: {_gameObjects[createObjectSubpacket.ObjectId].ObjectType}, New: {createObjectSubpacket.ObjectType})");
                return;
            }
            var gameObject = _gameObjectFactory[createObjectSubpacket.ObjectType].Invoke(createObjectSubpacket);
            Add(gameObject);
            var physicsDetail = createObjectSubpacket.PhysicsDetail;
            // Velocities are applied after construction and registration, straight from the
            // packet's physics detail.
            gameObject.Body.LinearVelocity = physicsDetail.LinearVelocity;
            gameObject.Body.AngularVelocity = physicsDetail.AngularVelocity;
            gameObject.IsEnabled = createObjectSubpacket.IsEnabled;
            (gameObject as IMotorised)?.SetMotorDirection(physicsDetail.HasFlag(PhysicsDetailFlags.IsMoving));

            if (gameObject is ClientPlayer clientPlayer)
            {
                _gameWorld.Map.AddFlashlightForPlayer(clientPlayer);
            }
        }

        public void Update(PhysicsUpdateSubpacket physicsUpdate)
        {
            if (WasObjectRemoved(physicsUpdate.ObjectId))
            {
                return;
            }
            if (!_gameObjects.TryGetValue(physicsUpdate.ObjectId, out var gameObject))
            {
                return;
            }
            // This hard cast throws InvalidCastException if the stored object does not implement
            // ICorrectablePhysics.
            var correctablePhysics = (ICorrectablePhysics) gameObject;
            var physicsDetail = physicsUpdate.PhysicsDetail;
            // The client tick id from the packet goes along with the physics detail to the
            // corrector.
            _physicsCorrectionData.Set(physicsUpdate.ClientTickId, physicsDetail);
            correctablePhysics.PhysicsCorrector.ReceiveUpdate(_physicsCorrectionData);
            (gameObject as IMotorised)?.SetMotorDirection(physicsDetail.HasFlag(PhysicsDetailFlags.IsMoving));
        }

        public bool WasObjectRemoved(int objectId)
        {
            return _removedObjectIds.Contains(objectId);
        }

        /// <summary>
        /// When the world manager reports the id as removed anywhere, sound effects are muted
        /// around Kill and Remove, so that teardown plays no sounds.
        /// </summary>
        public void Remove(int id, bool wasKilled = false)
        {
            if (_gameObjects.TryGetValue(id, out var gameObject))
            {
                var wasRemovedAnywhere = _gameWorld.WorldManager.WasObjectRemovedAnywhere(id);
                if (wasRemovedAnywhere)
                {
                    _gameWorld.SoundEffectManager.IsMuted = true;
                }
                if (wasKilled)
                {
                    gameObject.Kill();
                }
                gameObject.Remove();
                if (wasRemovedAnywhere)
                {
                    _gameWorld.SoundEffectManager.IsMuted = false;
                }
                // The object leaves the dictionary and the player list before ObjectRemoved fires,
                // so handlers no longer find it through Find. It is disposed only after the
                // handlers return.
                _gameObjects.Remove(id);
                if (gameObject is ClientPlayer player)
                {
                    _players.Remove(player);
                }
                ObjectRemoved?.Invoke(this, gameObject);
                gameObject.Dispose();
            }
            else
            {
                Logger.Instance.Warn($"Tried to remove object that doesn't exist! (ID #{id})");
            }
            // The id is recorded even when no object existed, so a create packet arriving late for
            // it is refused. A repeated Remove for the same id logs twice: once for the missing
            // object, once here.
            if (!_removedObjectIds.Contains(id))
            {
                _removedObjectIds.Add(id);
            }
            else
            {
                Logger.Instance.Warn($"Tried to remove object that was previously removed! (ID #{id})");
            }
        }

        public GameObject Find(int id)
        {
            // Returns null for an unknown or already removed id.
            _gameObjects.TryGetValue(id, out var gameObject);
            return gameObject;
        }

        public bool DoesExist(int id)
        {
            return _gameObjects.ContainsKey(id);
        }

        public void Update()
        {
            // Enumerating dictionary values throws InvalidOperationException if the dictionary
            // changes during the loop. An object's Update must therefore not add objects to, or
            // remove them from, this manager.
            foreach (var gameObject in _gameObjects.Values)
            {
                gameObject.Update();
                _positionRectifier.CheckAndRectifyPosition(gameObject);
            }
        }

        /// <summary>
        /// Returning the struct enumerator lets foreach over the manager avoid boxing. The two
        /// explicit interface versions below box it.
        /// </summary>
        public Dictionary<int, GameObject>.ValueCollection.Enumerator GetEnumerator()
        {
            return _gameObjects.Values.GetEnumerator();
        }

        IEnumerator<GameObject> IEnumerable<GameObject>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
