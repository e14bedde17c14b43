/*
 * Presents a server-side bot as a row of the connection list. Every network statistic is an empty
 * string, and only the name, an id built from the player id and the elapsed connection time carry
 * values.
 */
using System;
using FinalDays.Common.Extensions;
using FinalDays.Server.Models;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Gui
{
    internal class BotListItem : IConnectionListItem
    {
        private readonly DateTime _connectedAt;

        public ServerPlayer Player { get; }
        public string Name => Player.Name;
        public string ConnectionId { get; }
        public string Address => "";
        public string Ping => "";
        public string Loss => "";
        public string Bandwidth => "";
        public string PacketsSpeed => "";
        public string Updates => "";
        public string Resends => "";
        /// <summary>
        /// Recomputed on every read as UtcNow minus the construction time, passed through
        /// TruncateMilliseconds before being formatted as a TimeSpan string.
        /// </summary>
        public string ConnectionTime => (DateTime.UtcNow - _connectedAt).TruncateMilliseconds().ToString();
        public string InputsBuffer => "";
        public string PhysicsUpdatesBuffer => "";

        public BotListItem(BotPlayer player)
        {
            Player = player;
            ConnectionId = $"BOT_{Player.Id}";
            _connectedAt = DateTime.UtcNow;
        }

        public void Refresh()
        {
        }
    }
}
