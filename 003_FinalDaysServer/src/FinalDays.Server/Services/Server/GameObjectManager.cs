using System;
using System.Collections;
using System.Collections.Generic;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Server.Services.Server.EventArgs;

namespace FinalDays.Server.Services.Server
{
    internal class GameObjectEventArgs : System.EventArgs
    {
        public GameObject GameObject { get; }

        public GameObjectEventArgs(GameObject gameObject)
        {
            GameObject = gameObject;
        }
    }

    /// <summary>
    /// The server's game objects by id; objects that are removed are disposed of at the end of the tick.
    /// </summary>
    internal class GameObjectManager : IEnumerable<GameObject>
    {
        private readonly List<GameObject> _gameObjects = new List<GameObject>();
        private readonly Dictionary<int, GameObject> _gameObjectsById = new Dictionary<int, GameObject>();
        private int _nextId = 1;

        public event EventHandler<GameObjectEventArgs> ObjectAdded;
        public event EventHandler<ObjectStateChangedEventArgs> ObjectStateChanged;
        public event EventHandler<ObjectEventOccurredEventArgs> ObjectEventOccurred;

        public int Count => _gameObjects.Count;

        public int GetNextId()
        {
            return _nextId++;
        }

        public int PeekNextId()
        {
            return _nextId;
        }

        public void Add(GameObject gameObject)
        {
            _gameObjects.Add(gameObject);
            _gameObjectsById[gameObject.Id] = gameObject;
            ObjectAdded?.Invoke(this, new GameObjectEventArgs(gameObject));
        }

        public GameObject Find(int id)
        {
            return _gameObjectsById.TryGetValue(id, out var gameObject) && !gameObject.IsRemoved ? gameObject : null;
        }

        public void NotifyOfStateChange(GameObject gameObject, ObjectState state)
        {
            ObjectStateChanged?.Invoke(this, new ObjectStateChangedEventArgs(gameObject, state));
        }

        public void NotifyOfEvent(GameObject gameObject, ReliableObjectEventType eventType)
        {
            ObjectEventOccurred?.Invoke(this, new ObjectEventOccurredEventArgs(gameObject, eventType));
        }

        /// <summary>
        /// Updates every object that was there at the start of the tick and is still there.
        /// </summary>
        public void Update()
        {
            int count = _gameObjects.Count;
            for (int i = 0; i < count; i++)
            {
                var gameObject = _gameObjects[i];
                if (!gameObject.IsRemoved)
                {
                    gameObject.Update();
                }
            }
        }

        /// <summary>
        /// Disposes of the objects that were removed; called once the clients have been told.
        /// </summary>
        public void DisposeRemoved()
        {
            _gameObjects.RemoveAll(gameObject =>
            {
                if (!gameObject.IsRemoved)
                {
                    return false;
                }

                _gameObjectsById.Remove(gameObject.Id);
                gameObject.Dispose();
                return true;
            });
        }

        public List<GameObject>.Enumerator GetEnumerator()
        {
            return _gameObjects.GetEnumerator();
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
