/*
 * Chooses the CreateObjectSubpacket subclass for an object type. It does this on the sending side
 * from a game object, and on the receiving side from an incoming message. Two tables map the same
 * six object types to constructors. Any other type falls back to the base class, which carries
 * only the common fields. The receiving path peeks at the type instead of reading it, because the
 * chosen constructor reads the message from the start of the base fields.
 */
using System.Collections.Generic;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets
{
    public static class CreateObjectSubpacketFactory
    {
        /// <summary>
        /// Each entry casts the object to the class for its ObjectType. An object whose class does
        /// not match its ObjectType makes the cast throw.
        /// </summary>
        private static readonly Dictionary<ObjectType, System.Func<GameObject, CreateObjectSubpacket>>
            _gameObjectStrategy =
            new Dictionary<ObjectType, System.Func<GameObject, CreateObjectSubpacket>>
            {
                {ObjectType.Player, gameObject => new CreatePlayerSubpacket((Player) gameObject)},
                {ObjectType.Npc, gameObject => new CreateNpcSubpacket((Npc) gameObject)},
                {ObjectType.PowerUp, gameObject => new CreatePowerUpSubpacket((PowerUp) gameObject)},
                {ObjectType.Door, gameObject => new CreateDoorSubpacket((Door) gameObject)},
                {ObjectType.Grenade, gameObject => new CreateGrenadeSubpacket((Grenade) gameObject)},
                {ObjectType.Box, gameObject => new CreateBoxSubpacket((Box) gameObject)}
            };

        /// <summary>
        /// Must list the same types as the table above. Otherwise a receiver would decode a
        /// different set of fields than the sender wrote.
        /// </summary>
        private static readonly Dictionary<ObjectType, System.Func<NetIncomingMessage, CreateObjectSubpacket>>
            _netMessageStrategy =
            new Dictionary<ObjectType, System.Func<NetIncomingMessage, CreateObjectSubpacket>>
            {   
                {ObjectType.Player, msg => new CreatePlayerSubpacket(msg)},
                {ObjectType.Npc, msg => new CreateNpcSubpacket(msg)},
                {ObjectType.PowerUp, msg => new CreatePowerUpSubpacket(msg)},
                {ObjectType.Door, msg => new CreateDoorSubpacket(msg)},
                {ObjectType.Grenade, msg => new CreateGrenadeSubpacket(msg)},
                {ObjectType.Box, msg => new CreateBoxSubpacket(msg)}
            };

        public static CreateObjectSubpacket Get(GameObject gameObject)
        {
            if (_gameObjectStrategy.ContainsKey(gameObject.ObjectType))
            {
                return _gameObjectStrategy[gameObject.ObjectType].Invoke(gameObject);
            }

            // Types without a table entry send only the common fields.
            return new CreateObjectSubpacket(gameObject);
        }

        public static CreateObjectSubpacket Get(NetIncomingMessage msg)
        {
            // Peek, not read: the chosen constructor reads the type again through the base
            // constructor.
            ObjectType objectType = CreateObjectSubpacket.PeekType(msg);

            if (_netMessageStrategy.ContainsKey(objectType))
            {
                return _netMessageStrategy[objectType].Invoke(msg);
            }

            return new CreateObjectSubpacket(msg);
        }
    }
}
