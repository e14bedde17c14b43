/*
 * Adds a door's wall position and hinge axis to the shared object-creation record. Both are
 * appended after the base fields, with scale factor 1: the wall as an absolute position and the
 * axis as a relative one.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets
{
    public class CreateDoorSubpacket : CreateObjectSubpacket
    {
        public Vector2 WallPosition { get; private set; }
        public Vector2 JointAxis { get; private set; }

        public CreateDoorSubpacket(Door door)
            : base(door)
        {
            WallPosition = door.Wall.Position;
            JointAxis = door.Joint.Axis;
        }

        public CreateDoorSubpacket(NetIncomingMessage msg)
            : base(msg)
        {
            // Must read in the same order Write emits them: wall position first, then joint axis.
            WallPosition = msg.ReadAbsolutePosition(1);
            JointAxis = msg.ReadRelativePosition(1);
        }

        public override void Write(NetOutgoingMessage msg)
        {
            base.Write(msg);
            msg.WriteAbsolutePosition(WallPosition, 1);
            msg.WriteRelativePosition(JointAxis, 1);
        }

        /// <summary>
        /// The estimate adds two bytes each for the wall position and the axis on top of the base
        /// size.
        /// </summary>
        public override int RequiredCapacity => base.RequiredCapacity + 2 + 2;
    }
}
