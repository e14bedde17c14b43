/*
 * Routes server-wide sound, splat, object state and object event notifications to players,
 * grouping their NetworkUpdateManagers by the player's NetworkGroupId. Register and Deregister
 * keep one NetworkGroup per id, creating it on first join and dropping it when its count reaches
 * zero. Each event handler walks every group. A single-member group is checked on its own. A group
 * with several members sends the update to at most one member, chosen as the best listener or the
 * nearest camera. Splats, state changes and object events are withheld from a whole group when any
 * member's player is the object involved.
 */
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Services.Physics;
using FinalDays.Server.Services.Server;
using FinalDays.Server.Services.Server.EventArgs;

namespace FinalDays.Server.Services.Network
{
    internal class SharedNetworkUpdateManager
    {
        private readonly GameServer _server;
        /// <summary>
        /// Keyed by NetworkGroupId; Deregister removes a group once it has no members, so under
        /// these two methods a stored group holds at least one member.
        /// </summary>
        private readonly Dictionary<long, NetworkGroup> _networkGroups;

        private readonly AudioPhysicsCalculator _audioPhysicsCalc;


        public SharedNetworkUpdateManager(GameServer server)
        {
            _server = server;
            _networkGroups = new Dictionary<long, NetworkGroup>();

            _audioPhysicsCalc = new AudioPhysicsCalculator(_server.PhysicsWorld);

            _server.SoundOccurred += SoundOccurred;
            _server.SplatOccurred += SplatOccurred;
            _server.GameObjects.ObjectStateChanged += ObjectStateChanged;
            _server.GameObjects.ObjectEventOccurred += ObjectEventOccurred;
        }


        /// <summary>
        /// Joins the manager to the group for its player's current NetworkGroupId, creating that
        /// group on first use, and returns the group so the caller shares it with the other
        /// members.
        /// </summary>
        public NetworkGroup Register(NetworkUpdateManager networkUpdateManager)
        {
            long id = GetNetworkGroupId(networkUpdateManager);

            NetworkGroup networkGroup = GetNetworkGroup(id);

            networkGroup.Add(networkUpdateManager);

            return networkGroup;
        }

        private long GetNetworkGroupId(NetworkUpdateManager networkUpdateManager)
        {
            return networkUpdateManager.Player.NetworkGroupId;
        }

        private NetworkGroup GetNetworkGroup(long groupId)
        {
            NetworkGroup networkGroup;

            if (_networkGroups.TryGetValue(groupId, out networkGroup))
            {
                return networkGroup;
            }

            networkGroup = new NetworkGroup();
            _networkGroups.Add(groupId, networkGroup);

            return networkGroup;
        }

        /// <summary>
        /// The id is read again from the player, so it must still equal the id used in Register; an
        /// id with no group makes the indexer throw KeyNotFoundException.
        /// </summary>
        public void Deregister(NetworkUpdateManager networkUpdateManager)
        {
            long id = GetNetworkGroupId(networkUpdateManager);

            NetworkGroup networkGroup = _networkGroups[id];

            networkGroup.Remove(networkUpdateManager);

            if (networkGroup.Count == 0)
            {
                _networkGroups.Remove(id);
            }
        }


        private void SoundOccurred(object sender, SoundOccurredEventArgs e)
        {
            // Ensure there's actually a sound to hear :)
            if (e.SoundSubpacket == null)
            {
                return;
            }

            foreach (NetworkGroup networkGroup in _networkGroups.Values)
            {
                // A lone member is its group's only possible listener, so it gets the sound
                // whenever CanHearSound is true, with no strength comparison.
                if (networkGroup.Count == 1)
                {
                    if (_audioPhysicsCalc.CanHearSound(networkGroup[0].Player.CameraPosition, e.Position))
                    {
                        networkGroup[0].AddSound(e.SoundSubpacket);
                    }
                }
                else
                {
                    NetworkUpdateManager bestListener = null;

                    // Starting at zero means a member must report a filtered strength above zero
                    // to be picked, and ties keep the earlier member; strengths 0.3, 0.7 and 0.7
                    // select the second member.
                    float maxFilteredSignalStrength = 0;
                    float filteredSignalStrength;

                    foreach (NetworkUpdateManager networkUpdateManager in networkGroup)
                    {
                        if (_audioPhysicsCalc.CanHearSound(networkUpdateManager.Player.CameraPosition, e.Position, out _, out filteredSignalStrength)
                            && filteredSignalStrength > maxFilteredSignalStrength)
                        {
                            bestListener = networkUpdateManager;
                            maxFilteredSignalStrength = filteredSignalStrength;
                        }
                    }

                    bestListener?.AddSound(e.SoundSubpacket);
                }
            }
        }

        private void SplatOccurred(object sender, SplatOccurredEventArgs e)
        {
            foreach (NetworkGroup networkGroup in _networkGroups.Values)
            {
                if (networkGroup.Count == 1)
                {
                    if (e.Originator != networkGroup[0].Player)
                    {
                        networkGroup[0].AddSplat(e.SplatSubpacket);
                    }
                }
                else if (!networkGroup.Any(num => e.Originator == num.Player))
                {
                    // Only the member whose player is squared-nearest to the splat position
                    // receives it; OrderBy keeps input order on ties, so the earlier member wins.
                    networkGroup.OrderBy(num => num.Player.SquaredDistanceTo(e.SplatSubpacket.Position))
                        .First()
                        .AddSplat(e.SplatSubpacket);
                }
            }
        }

        private void ObjectStateChanged(object sender, ObjectStateChangedEventArgs e)
        {
            foreach (NetworkGroup networkGroup in _networkGroups.Values)
            {
                if (networkGroup.Count == 1)
                {
                    // 25 is the cut-off distance from the camera to the object's body; objects at
                    // 25 or more are not reported.
                    if (e.GameObject != networkGroup[0].Player
                        && networkGroup[0].Player.DistanceFromCamera(e.GameObject.Body.Position) < 25f)
                    {
                        networkGroup[0].NotifyOfStateChange(e.GameObject.Id, e.State);
                    }
                }
                else if (!networkGroup.Any(num => e.GameObject == num.Player))
                {
                    // Members are sorted by squared camera distance, then those 25 or farther are
                    // dropped, so the nearest member in range is told; cameras 10 and 30 away
                    // notify only the first, cameras 30 and 40 away notify no one.
                    networkGroup.OrderBy(num => Microsoft.Xna.Framework.Vector2.DistanceSquared(num.Player.CameraPosition, e.GameObject.Body.Position))
                        .Where(num => num.Player.DistanceFromCamera(e.GameObject.Body.Position) < 25f)
                        .FirstOrDefault()?.NotifyOfStateChange(e.GameObject.Id, e.State);
                }
            }
        }

        private void ObjectEventOccurred(object sender, ObjectEventOccurredEventArgs e)
        {
            foreach (NetworkGroup networkGroup in _networkGroups.Values)
            {
                if (networkGroup.Count == 1)
                {
                    NetworkUpdateManager networkUpdateManager = networkGroup[0];

                    // An event is only sent for an object this manager has already created on its
                    // side, regardless of distance.
                    if (e.GameObject != networkUpdateManager.Player && networkUpdateManager.HasObjectBeenCreated(e.GameObject))
                    {
                        networkUpdateManager.NotifyOfObjectEvent(e.GameObject, e.EventType);
                    }
                }
                else if (!networkGroup.Any(num => e.GameObject == num.Player))
                {
                    // Filtering comes before sorting here, so among members that have created the
                    // object the one with the nearest camera is notified; null when none have.
                    networkGroup.Where(num => num.HasObjectBeenCreated(e.GameObject))
                        .OrderBy(num => Microsoft.Xna.Framework.Vector2.DistanceSquared(num.Player.CameraPosition, e.GameObject.Body.Position))
                        .FirstOrDefault()?.NotifyOfObjectEvent(e.GameObject, e.EventType);
                }
            }
        }
    }
}
