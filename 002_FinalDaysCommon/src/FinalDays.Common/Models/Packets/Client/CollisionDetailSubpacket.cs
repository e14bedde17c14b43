/*
 * Describes one collision point inside an attack. When something was hit, it stores the target id,
 * the point relative to that target's position and an angle; otherwise it stores the absolute
 * world point. The id is written first and 0 marks the no-target case, so the reader picks the
 * same branch from the id alone. Fields of the unused branch stay at their defaults.
 */
using FinalDays.Common.Extensions;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Client
{
    public class CollisionDetailSubpacket
    {
        public int CasualtyId { get; }
        public bool HasCasualty => CasualtyId != 0;
        public Vector2 RelativeCollisionPoint { get; }
        public float Angle { get; }

        public Vector2 CollisionPoint { get; }

        public CollisionDetailSubpacket(CollisionDetail collisionDetail)
        {
            if (collisionDetail.CollidedWith != null)
            {
                CasualtyId = collisionDetail.CollidedWith.Id;
                // The offset from the target's body is sent instead of the world point, e.g. a hit
                // at (105, 40) on a body at (100, 40) sends (5, 0).
                RelativeCollisionPoint = collisionDetail.CollisionPoint - collisionDetail.CollidedWith.Body.Position;
                Angle = collisionDetail.Angle;
            }
            else
            {
                CasualtyId = 0;
                CollisionPoint = collisionDetail.CollisionPoint;
            }
        }

        public CollisionDetailSubpacket(NetIncomingMessage msg)
        {
            CasualtyId = (int) msg.ReadVariableUInt32();
            if (HasCasualty)
            {
                RelativeCollisionPoint = msg.ReadRelativePosition();
                // Angle uses 12 bits here and must keep the same width as in Write.
                Angle = msg.ReadAngle(12);
            }
            else
            {
                CollisionPoint = msg.ReadAbsolutePosition();
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint) CasualtyId);
            if (HasCasualty)
            {
                msg.WriteRelativePosition(RelativeCollisionPoint);
                msg.WriteAngle(Angle, 12);
            }
            else
            {
                msg.WriteAbsolutePosition(CollisionPoint);
            }
        }

        public int RequiredCapacity
        {
            get
            {
                if (HasCasualty)
                {
                    // Estimated 7 bytes for the hit case, 5 for the absolute-point case.
                    return 7;
                }
                return 5;
            }
        }
    }
}
