/*
 * Holds one physics snapshot (a tick id, position, rotation and both velocities) alongside four
 * correction amounts that correctors fill in, drain and sum. The Set overloads overwrite only the
 * state fields they name. They leave the corrections untouched, and only the packet overload
 * changes the tick id.
 */
using FarseerPhysics.Dynamics;
using FinalDays.Common.Models.Packets.Common;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.PhysicsCorrector
{
	public class PhysicsCorrectionData
	{
		public ushort TickId { get; set; }

		public Vector2 Position { get; set; }
		public float Rotation { get; set; }

		public Vector2 LinearVelocity { get; set; }
		public float AngularVelocity { get; set; }

		public Vector2 PositionCorrection { get; set; }
		public float RotationCorrection { get; set; }

		public Vector2 LinearVelocityCorrection { get; set; }
		public float AngularVelocityCorrection { get; set; }

		public PhysicsCorrectionData()
		{
		}

		public PhysicsCorrectionData(Body body)
		{
			Set(body);
		}

		public void Set(Body body)
		{
			Position = body.Position;
			Rotation = body.Rotation;
			LinearVelocity = body.LinearVelocity;
			AngularVelocity = body.AngularVelocity;
		}

		public PhysicsCorrectionData(ushort tickId, PhysicsDetailSubpacket physicsDetail)
		{
			Set(tickId, physicsDetail);
		}

		public void Set(ushort tickId, PhysicsDetailSubpacket physicsDetail)
		{
			TickId = tickId;
			Position = physicsDetail.Position;
			Rotation = physicsDetail.Rotation;
			LinearVelocity = physicsDetail.LinearVelocity;
			AngularVelocity = physicsDetail.AngularVelocity;
		}

		public void Set(Vector2 position)
		{
			Position = position;
		}

		/// <summary>
		/// Zeroes the corrections only; the snapshot state is kept.
		/// </summary>
		public void ClearCorrections()
		{
			PositionCorrection = Vector2.Zero;
			RotationCorrection = 0;
			LinearVelocityCorrection = Vector2.Zero;
			AngularVelocityCorrection = 0;
		}

		/// <summary>
		/// Adds another object's corrections into this one, so clearing first and then calling this
		/// repeatedly totals the corrections of several frames.
		/// </summary>
		public void AddCorrectionsFrom(PhysicsCorrectionData otherCorrectionData)
		{
			PositionCorrection += otherCorrectionData.PositionCorrection;
			RotationCorrection += otherCorrectionData.RotationCorrection;
			LinearVelocityCorrection += otherCorrectionData.LinearVelocityCorrection;
			AngularVelocityCorrection += otherCorrectionData.AngularVelocityCorrection;
		}
	}
}
