/*
 * Describes one row of a connection list: a player plus preformatted network statistics, with
 * System.ComponentModel attributes supplying the column labels.
 */
using System.ComponentModel;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Gui
{
    interface IConnectionListItem
    {
        /// <summary>
        /// Browsable(false) keeps the Player object out of bound views, so only the string columns
        /// appear.
        /// </summary>
        [Browsable(false)]
        ServerPlayer Player { get; }

        string Name { get; }

        [DisplayName("Connection ID")]
        string ConnectionId { get; }

        string Address { get; }

        string Ping { get; }

        string Loss { get; }

        [DisplayName("Bandwidth (D/U)")]
        string Bandwidth { get; }

        [DisplayName("Packets (D/U)")]
        string PacketsSpeed { get; }

        [DisplayName("Updates (Avg/Tgt)")]
        string Updates { get; }

        string Resends { get; }

        [DisplayName("Connected For")]
        string ConnectionTime { get; }

        string InputsBuffer { get; }

        string PhysicsUpdatesBuffer { get; }

        void Refresh();
    }
}
